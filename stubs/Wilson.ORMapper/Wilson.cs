// Stands in for Wilson ORMapper (WilsonORMapper.dll): its value conversion helper and its persistence exception.
using System;
using System.Globalization;
using Csla.WORMapper;

namespace Wilson.ORMapper
{
    public static class QueryHelper
    {
        /// <summary>A database value (SQLite gives Int64, Double, String, byte[]) as a boxed value of exactly conversionType.</summary>
        public static object ChangeType(object value, Type conversionType)
        {
            return Store.FromDb(value, conversionType);
        }
    }

    [Serializable]
    public class PersistenceException : Exception
    {
        public PersistenceException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
