namespace Garlezo.Core.Utility
{
    public static class KxStringUtils
    {
        /// <summary>
        /// "true" or "false" in any case; anything else gives the default.
        /// </summary>
        public static bool ConvertToBool(string value, bool defaultValue)
        {
            bool result;
            return bool.TryParse(value == null ? null : value.Trim(), out result) ? result : defaultValue;
        }

        /// <summary>
        /// A whole number; anything else gives the default.
        /// </summary>
        public static int ConvertToInt(string value, int defaultValue)
        {
            int result;
            return int.TryParse(value, out result) ? result : defaultValue;
        }
    }
}
