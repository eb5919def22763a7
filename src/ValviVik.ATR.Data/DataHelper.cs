using System;
using Csla.WORMapper;

namespace ValviVik.ATR.Data
{
    /// <summary>
    /// Helpers the local entities share.
    /// </summary>
    internal static class DataHelper
    {
        /// <summary>The value cut to the size of the mapped column, null-safe.</summary>
        internal static string Trim(Type type, string propertyName, string value)
        {
            if (value == null)
            {
                return null;
            }
            int size = DatabaseHelper.GetColumnSize(type, propertyName);
            return size > 0 && value.Length > size ? value.Substring(0, size) : value;
        }
    }
}
