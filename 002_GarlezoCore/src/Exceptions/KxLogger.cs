using Garlezo.Core.Data;

namespace Garlezo.Core.Exceptions
{
    /// <summary>
    /// Writes an activity or error to the CoreExceptions table under the sender's class name.
    /// Like KxData.LogException, which it writes through, it never throws.
    /// </summary>
    public static class KxLogger
    {
        public static void LogActivity(object sender, string method, string message, string extra)
        {
            string owner = sender == null ? string.Empty : sender.GetType().Name;
            new KxData().LogException(owner, method, message, extra);
        }
    }
}
