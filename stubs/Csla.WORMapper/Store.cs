// Stands in for the WORMapper's database layer (Wilson ORMapper over SQL CE / SQL Server): the two SQLite stores,
// "ATR" (local) and "Base" (central), the class-to-table mapping and the {n} parameter binding.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Csla.WORMapper
{
    /// <summary>The table of a mapped class: its name, store, columns and key.</summary>
    internal sealed class EntityMap
    {
        private static readonly ConcurrentDictionary<Type, EntityMap> _maps = new ConcurrentDictionary<Type, EntityMap>();

        public Type Type;
        public string Table;
        public string StoreKey;
        public PropertyInfo[] Columns;
        public PropertyInfo Key;

        public bool HasAutoKey
        {
            get { return Key != null && IsInteger(Key.PropertyType); }
        }

        public string KeyColumn
        {
            get { return Key != null ? Key.Name : "rowid"; }
        }

        public static EntityMap Of(Type type)
        {
            return _maps.GetOrAdd(type, t =>
            {
                var map = new EntityMap { Type = t, Table = t.Name };
                map.Columns = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite && p.GetSetMethod() != null && p.GetGetMethod() != null
                        && p.GetIndexParameters().Length == 0 && IsSimple(p.PropertyType)
                        && !p.IsDefined(typeof(NotMappedAttribute), true))
                    .OrderBy(p => p.MetadataToken)
                    .ToArray();
                map.Key = map.Columns.FirstOrDefault(p => p.IsDefined(typeof(KeyAttribute), true));
                var instance = (IStoreObject)Activator.CreateInstance(t, true);
                map.StoreKey = instance.StoreKey;
                return map;
            });
        }

        /// <summary>A mapped class of the given table name on the given store (null: on any store), or null.</summary>
        public static EntityMap Find(string table, string storeKey)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types)
                {
                    if (type.IsAbstract || type.ContainsGenericParameters || !string.Equals(type.Name, table, StringComparison.OrdinalIgnoreCase)
                        || !typeof(IStoreObject).IsAssignableFrom(type))
                        continue;
                    EntityMap map = Of(type);
                    if (storeKey == null || map.StoreKey == storeKey)
                        return map;
                }
            }
            return null;
        }

        internal static string DefaultStoreKey(Type type)
        {
            return type.Namespace != null && type.Namespace.StartsWith("ValviVik.CribMaster") ? "Base" : "ATR";
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(Guid) || type == typeof(byte[]);
        }

        private static bool IsInteger(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type == typeof(int) || type == typeof(long) || type == typeof(short);
        }

        internal string CreateTableSql()
        {
            var columns = Columns.Select(p =>
            {
                string sql = "[" + p.Name + "] " + SqlType(p.PropertyType);
                if (p == Key)
                    sql = HasAutoKey ? "[" + p.Name + "] INTEGER PRIMARY KEY" : sql + " PRIMARY KEY";
                return sql;
            });
            return "CREATE TABLE IF NOT EXISTS [" + Table + "] (" + string.Join(", ", columns) + ")";
        }

        private static string SqlType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string))
                return "TEXT COLLATE NOCASE";
            if (type == typeof(DateTime) || type == typeof(Guid))
                return "TEXT";
            if (type == typeof(byte[]))
                return "BLOB";
            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float))
                return "REAL";
            return "INTEGER";
        }
    }

    /// <summary>What the store needs of a mapped or transactional object.</summary>
    internal interface IStoreObject
    {
        string StoreKey { get; }
    }

    internal static class Store
    {
        private static readonly ConcurrentDictionary<string, bool> _createdTables = new ConcurrentDictionary<string, bool>();
        /// <summary>A {n} placeholder: positional parameter n.</summary>
        internal static readonly Regex Placeholder = new Regex(@"\{(\d+)\}");
        private static readonly Regex _missingTable = new Regex(@"no such table: (?:main\.)?(\w+)", RegexOptions.IgnoreCase);
        internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        internal static string ConnectionString(string storeKey)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[storeKey];
            if (settings == null)
                throw new ConfigurationErrorsException(string.Format("No connection string \"{0}\" in the configuration", storeKey));
            return settings.ConnectionString;
        }

        internal static SqliteConnection Open(string storeKey)
        {
            var connection = new SqliteConnection(ConnectionString(storeKey));
            connection.Open();
            return connection;
        }

        /// <summary>Runs work on a fresh connection of the store; a table that the SQL names and a mapped class
        /// of that store describes is created when missing, and the work is run again.</summary>
        internal static TResult Run<TResult>(string storeKey, EntityMap map, Func<SqliteConnection, TResult> work)
        {
            using (SqliteConnection connection = Open(storeKey))
            {
                if (map != null)
                    EnsureTable(connection, map);
                return Retry(connection, storeKey, () => work(connection));
            }
        }

        internal static TResult Retry<TResult>(SqliteConnection connection, string storeKey, Func<TResult> work)
        {
            var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (true)
            {
                try
                {
                    return work();
                }
                catch (SqliteException ex)
                {
                    Match match = _missingTable.Match(ex.Message);
                    if (!match.Success || !tried.Add(match.Groups[1].Value))
                        throw;
                    EntityMap missing = EntityMap.Find(match.Groups[1].Value, storeKey);
                    if (missing == null)
                        throw;
                    EnsureTable(connection, missing, true);
                }
            }
        }

        internal static void EnsureTable(SqliteConnection connection, EntityMap map, bool force = false)
        {
            string key = connection.ConnectionString + "|" + map.Table;
            if (!force && _createdTables.ContainsKey(key))
                return;
            using (var command = new SqliteCommand(map.CreateTableSql(), connection))
                command.ExecuteNonQuery();
            _createdTables[key] = true;
        }

        /// <summary>A command whose {n} placeholders are bound parameters @pn with the values args[n].</summary>
        internal static SqliteCommand Command(SqliteConnection connection, string sql, object[] args)
        {
            var command = new SqliteCommand(connection);
            var bound = new HashSet<int>();
            command.CommandText = Placeholder.Replace(sql, m =>
            {
                int n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                if (bound.Add(n))
                    command.Parameters.Add(new SqliteParameter("@p" + n, ToDb(args != null && n < args.Length ? args[n] : null)));
                return "@p" + n;
            });
            return command;
        }

        internal static object ToDb(object value)
        {
            if (value == null || value is DBNull)
                return DBNull.Value;
            if (value is Enum)
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            if (value is bool)
                return (bool)value ? 1L : 0L;
            if (value is DateTime)
                return ((DateTime)value).ToString(DateFormat, CultureInfo.InvariantCulture);
            if (value is decimal || value is float)
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if (value is Guid)
                return value.ToString();
            if (value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint)
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            return value;
        }

        /// <summary>A database value (Int64, Double, String, byte[]; DBNull) as the given type; null for DBNull.</summary>
        internal static object FromDb(object value, Type type)
        {
            if (value == null || value is DBNull)
                return null;
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
                return value;
            if (target.IsEnum)
                return Enum.ToObject(target, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            if (target == typeof(DateTime))
                return value is string ? DateTime.Parse((string)value, CultureInfo.InvariantCulture) : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            if (target == typeof(Guid))
                return new Guid(value.ToString());
            if (target == typeof(bool) && value is string)
            {
                long number;
                return long.TryParse((string)value, out number) ? number != 0 : bool.Parse((string)value);
            }
            if (target == typeof(string))
                return value is DateTime ? ((DateTime)value).ToString(DateFormat, CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (target == typeof(object))
                return value;
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        internal static int ExecuteNonQuery(string storeKey, EntityMap map, string sql, object[] args)
        {
            return Run(storeKey, map, connection =>
            {
                using (SqliteCommand command = Command(connection, sql, args))
                    return command.ExecuteNonQuery();
            });
        }

        internal static object ExecuteScalar(string storeKey, EntityMap map, string sql, object[] args)
        {
            return Run(storeKey, map, connection =>
            {
                using (SqliteCommand command = Command(connection, sql, args))
                {
                    object value = command.ExecuteScalar();
                    return value is DBNull ? null : value;
                }
            });
        }

        /// <summary>Rows as arrays in SELECT-column order, DBNull as null.</summary>
        internal static List<object[]> ExecuteRows(string storeKey, EntityMap map, string sql, object[] args)
        {
            return Run(storeKey, map, connection =>
            {
                var rows = new List<object[]>();
                using (SqliteCommand command = Command(connection, sql, args))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                            row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        rows.Add(row);
                    }
                }
                return rows;
            });
        }

        internal static string Where(string where)
        {
            return string.IsNullOrWhiteSpace(where) ? string.Empty : " WHERE " + where;
        }

        internal static string OrderBy(string orderBy)
        {
            return string.IsNullOrWhiteSpace(orderBy) ? string.Empty : " ORDER BY " + orderBy;
        }
    }
}
