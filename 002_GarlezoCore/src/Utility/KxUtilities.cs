using System;

namespace Garlezo.Core.Utility
{
    public static class KxUtilities
    {
        /// <summary>
        /// Null, DBNull and values that cannot be converted give false.
        /// </summary>
        public static bool ToBoolean(object value)
        {
            try
            {
                return value != null && value != DBNull.Value && Convert.ToBoolean(value);
            }
            catch
            {
                return false;
            }
        }
    }
}
