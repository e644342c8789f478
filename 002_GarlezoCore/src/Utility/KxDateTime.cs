using System;
using System.Data.SqlTypes;

namespace Garlezo.Core.Utility
{
    public static class KxDateTime
    {
        /// <summary>
        /// The date written for a date that has no value: 1 January 1900, which a SQL Server
        /// datetime column accepts.
        /// </summary>
        public static readonly DateTime KxNullDate = new DateTime(1900, 1, 1);

        /// <summary>
        /// Converts the value to a date that a SQL Server datetime column accepts; a date outside
        /// that range, such as DateTime.MinValue, becomes KxNullDate.
        /// </summary>
        public static object KxSqlCompliantDate(object value)
        {
            DateTime date = Convert.ToDateTime(value);
            if (date < SqlDateTime.MinValue.Value || date > SqlDateTime.MaxValue.Value)
            {
                return KxNullDate;
            }
            return date;
        }

        public static DateTime Parse(string value)
        {
            return DateTime.Parse(value);
        }
    }
}
