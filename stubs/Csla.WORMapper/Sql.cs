// Stands in for the Csla.WORMapper SQL helpers: SQLFilterBuilder (SQL text with {n} parameters, renumbered as
// fragments are appended; ToString() writes the values in), raw SQL on the central "Base" store, and DatabaseHelper.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Wilson.ORMapper;

namespace Csla.WORMapper
{
    [Serializable]
    public class SQLFilterBuilder
    {
        private readonly StringBuilder _text = new StringBuilder();
        private readonly List<object> _parameters = new List<object>();

        public SQLFilterBuilder()
        {
        }

        public SQLFilterBuilder(string format, params object[] args)
        {
            AppendFormat(format, args);
        }

        public SQLFilterBuilder(SQLFilterBuilder other)
        {
            _text.Append(other._text);
            _parameters.AddRange(other._parameters);
        }

        public object[] Parameters
        {
            get { return _parameters.ToArray(); }
        }

        public int Length
        {
            get { return _text.Length; }
        }

        public void Append(string text)
        {
            _text.Append(text);
        }

        public void Append(char c)
        {
            _text.Append(c);
        }

        /// <summary>Appends format with each {k} renumbered to {k + Parameters.Length}, then appends args to Parameters.</summary>
        public void AppendFormat(string format, params object[] args)
        {
            int offset = _parameters.Count;
            _text.Append(Store.Placeholder.Replace(format, m => "{" + (int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + offset) + "}"));
            if (args != null)
                _parameters.AddRange(args);
        }

        public void AppendWhereSQL(string conjunction, string clause, params object[] args)
        {
            if (_text.Length > 0)
                _text.Append(" " + conjunction + " ");
            AppendFormat(clause, args);
        }

        public void Remove(int startIndex, int length)
        {
            _text.Remove(startIndex, length);
        }

        public string GetFilterString()
        {
            return _text.ToString();
        }

        /// <summary>The filter with each {n} written in as the SQL literal of parameter n, for callers that pass the text alone.</summary>
        public override string ToString()
        {
            return Store.Placeholder.Replace(GetFilterString(), m =>
            {
                int n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                object value = Store.ToDb(n < _parameters.Count ? _parameters[n] : null);
                if (value is DBNull)
                    return "NULL";
                if (value is string)
                    return "'" + ((string)value).Replace("'", "''") + "'";
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            });
        }

        public override bool Equals(object obj)
        {
            var other = obj as SQLFilterBuilder;
            return other != null && GetFilterString() == other.GetFilterString() && _parameters.SequenceEqual(other._parameters);
        }

        public override int GetHashCode()
        {
            return GetFilterString().GetHashCode();
        }
    }

    /// <summary>Runs SQL on the central ("Base") store; one object[] per row in SELECT-column order, DBNull as null.</summary>
    public static class SQLDataListParams
    {
        public static List<object[]> Execute(SQLFilterBuilder query)
        {
            return Execute(query.GetFilterString(), query.Parameters);
        }

        public static List<object[]> Execute(string sql, params object[] args)
        {
            return Store.ExecuteRows("Base", null, sql, args);
        }
    }

    /// <summary>Runs SQL on the central ("Base") store and returns the first column of the first row as T.</summary>
    public static class SQLCommandScalarParamsEx<T>
    {
        public static T ExecuteScalar(string sql, params object[] args)
        {
            object value = Store.ExecuteScalar("Base", null, sql, args);
            return value == null ? default(T) : (T)QueryHelper.ChangeType(value, typeof(T));
        }
    }

    public class DatabaseProvider
    {
        internal DatabaseProvider(string storeKey)
        {
            Store.ConnectionString(storeKey);
        }

        /// <summary>The stores are SQLite, never Oracle.</summary>
        public bool IsOracleProvider
        {
            get { return false; }
        }
    }

    public static class DatabaseHelper
    {
        private const int DefaultColumnSize = 50;

        public static string LikeCharacter
        {
            get { return "%"; }
        }

        public static DatabaseProvider GetProvider(string storeKey)
        {
            return new DatabaseProvider(storeKey);
        }

        /// <summary>The column's name as the table has it, or null when the table has no such column.</summary>
        public static string ResolveProperty(string table, string column)
        {
            EntityMap map = EntityMap.Find(table, "Base") ?? EntityMap.Find(table, null);
            string storeKey = map != null ? map.StoreKey : "Base";
            // table_info's rows: cid, name, type, notnull, dflt_value, pk
            return Store.ExecuteRows(storeKey, map, "PRAGMA table_info([" + table.Replace("]", "") + "])", null)
                .Select(r => (string)r[1]).FirstOrDefault(n => string.Equals(n, column, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The maximum length of the property's column ([StringLength]/[MaxLength] on the property, else 50).</summary>
        public static int GetColumnSize(Type boType, string propertyName)
        {
            PropertyInfo property = boType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property != null)
            {
                var stringLength = (StringLengthAttribute)Attribute.GetCustomAttribute(property, typeof(StringLengthAttribute));
                if (stringLength != null)
                    return stringLength.MaximumLength;
                var maxLength = (MaxLengthAttribute)Attribute.GetCustomAttribute(property, typeof(MaxLengthAttribute));
                if (maxLength != null)
                    return maxLength.Length;
            }
            return DefaultColumnSize;
        }
    }

    /// <summary>Data-portal work for the class always runs in this process.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ForceLocalAttribute : Attribute
    {
    }

    /// <summary>The data portal refused access (the kiosk is not registered with the server).</summary>
    [Serializable]
    public class DataPortalAccessException : Exception
    {
        public DataPortalAccessException(string message)
            : base(message)
        {
        }
    }
}
