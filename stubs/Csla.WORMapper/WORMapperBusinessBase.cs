// Stands in for Csla.WORMapper (the CSLA + Wilson ORMapper business base of CribMaster): a class maps to the table of its
// name in the "ATR" or "Base" SQLite store; statics find, count and delete rows, Save() writes one object.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Csla.Validation;
using Mono.Data.Sqlite;
using Wilson.ORMapper;

namespace Csla.WORMapper
{
    public interface IChild
    {
        bool IsChild { get; }
    }

    [Serializable]
    public abstract class WORMapperBusinessBase<T> : BusinessBase<T>, IChild, IStoreObject where T : WORMapperBusinessBase<T>
    {
        private object[] _snapshot;
        private object[] _checkedValues;
        private long _rowId;
        private object _parent;

        protected internal virtual string DatabaseKey
        {
            get { return EntityMap.DefaultStoreKey(GetType()); }
        }

        string IStoreObject.StoreKey
        {
            get { return DatabaseKey; }
        }

        private static EntityMap Map
        {
            get { return EntityMap.Of(typeof(T)); }
        }

        /// <summary>
        /// CSLA's IsChild reports a flag set by MarkAsChild; here it is true only while the parent
        /// set through SetParent is a WORMapperBusinessListBase of the same type, so an object held
        /// by an editable root list or by no list is not a child.
        /// </summary>
        public bool IsChild
        {
            get { return _parent is WORMapperBusinessListBase<T>; }
        }

        /// <summary>
        /// Unlike CSLA, where a property change raises a dirty flag, dirtiness here comes from
        /// comparing every mapped column with the snapshot taken at the last fetch or save, so a
        /// value changed and then set back reads as clean; a new or deleted object always counts as
        /// dirty.
        /// </summary>
        public override bool IsDirty
        {
            get { return IsNew || IsDeleted || !SameValues(_snapshot, CurrentValues()); }
        }

        public override bool IsValid
        {
            get
            {
                CheckRulesOnChange();
                return base.IsValid;
            }
        }

        public override BrokenRulesCollection BrokenRulesCollection
        {
            get
            {
                CheckRulesOnChange();
                return base.BrokenRulesCollection;
            }
        }

        /// <summary>The properties are plain auto-properties: the rules run again when a value changed since they last ran.</summary>
        private void CheckRulesOnChange()
        {
            object[] values = CurrentValues();
            if (_checkedValues != null && SameValues(_checkedValues, values))
                return;
            _checkedValues = values;
            ValidationRules.CheckRules();
        }

        /// <summary>
        /// CSLA's Delete throws NotSupportedException on a child object; this stub marks any object
        /// deleted, and its row goes only when the object is saved.
        /// </summary>
        public void Delete()
        {
            MarkDeleted();
        }

        /// <summary>
        /// CSLA's Save throws NotSupportedException for a child and passes through the data portal;
        /// this stub does neither, writing straight to the store and returning the same instance.
        /// </summary>
        public override T Save()
        {
            SaveSelf();
            return (T)this;
        }

        /// <summary>Writes this object; a store locked by another writer gives Wilson's PersistenceException (callers retry).</summary>
        internal void SaveSelf()
        {
            try
            {
                Write();
            }
            catch (SqliteException ex) when (ex.ErrorCode == SQLiteErrorCode.Busy || ex.ErrorCode == SQLiteErrorCode.Locked)
            {
                throw new PersistenceException(ex.Message, ex);
            }
        }

        private void Write()
        {
            if (IsDeleted)
            {
                if (!IsNew)
                    Store.ExecuteNonQuery(Map.StoreKey, Map, "DELETE FROM [" + Map.Table + "] WHERE [" + Map.KeyColumn + "] = {0}", new[] { GetPrimaryKeyValue() });
                MarkNew();
                MarkDeleted();
                return;
            }
            if (!IsValid)
                throw new ValidationException(ValidationMessage());
            if (IsNew)
                Insert();
            else if (IsDirty)
                Update();
            MarkOld();
            _snapshot = CurrentValues();
        }

        private void Insert()
        {
            EntityMap map = Map;
            List<PropertyInfo> columns = map.Columns.Where(p => !(p == map.Key && map.HasAutoKey && IsZero(p.GetValue(this, null)))).ToList();
            string sql = columns.Count == 0
                ? "INSERT INTO [" + map.Table + "] DEFAULT VALUES"
                : "INSERT INTO [" + map.Table + "] (" + string.Join(", ", columns.Select(p => "[" + p.Name + "]")) + ") VALUES ("
                  + string.Join(", ", columns.Select((p, i) => "{" + i + "}")) + ")";
            object[] args = columns.Select(p => p.GetValue(this, null)).ToArray();
            long rowId = Store.Run(map.StoreKey, map, connection =>
            {
                using (SqliteCommand command = Store.Command(connection, sql, args))
                    command.ExecuteNonQuery();
                using (var command = new SqliteCommand("SELECT last_insert_rowid()", connection))
                    return (long)command.ExecuteScalar();
            });
            _rowId = rowId;
            if (map.HasAutoKey && IsZero(map.Key.GetValue(this, null)))
                map.Key.SetValue(this, Store.FromDb(rowId, map.Key.PropertyType), null);
        }

        private void Update()
        {
            EntityMap map = Map;
            List<PropertyInfo> columns = map.Columns.Where(p => p != map.Key).ToList();
            if (columns.Count == 0)
                return;
            object key = map.Key == null ? _rowId : _snapshot != null ? _snapshot[Array.IndexOf(map.Columns, map.Key)] : map.Key.GetValue(this, null);
            string sql = "UPDATE [" + map.Table + "] SET " + string.Join(", ", columns.Select((p, i) => "[" + p.Name + "] = {" + i + "}"))
                + (map.Key != null ? ", [" + map.Key.Name + "] = {" + columns.Count + "}" : string.Empty)
                + " WHERE [" + map.KeyColumn + "] = {" + (columns.Count + 1) + "}";
            var args = columns.Select(p => p.GetValue(this, null)).ToList();
            args.Add(map.Key != null ? map.Key.GetValue(this, null) : null);
            args.Add(key);
            Store.ExecuteNonQuery(map.StoreKey, map, sql, args.ToArray());
        }

        private static bool IsZero(object value)
        {
            return value == null || Convert.ToInt64(value) == 0;
        }

        public object GetPrimaryKeyValue()
        {
            return Map.Key == null ? _rowId : Map.Key.GetValue(this, null);
        }

        /// <summary>A fresh root copy of this object from its table (by primary key), or null.</summary>
        public T Refresh()
        {
            return Get(GetPrimaryKeyValue());
        }

        /// <summary>The list that owns this object (editable root list or business list), or null.</summary>
        public object GetRootObject()
        {
            return _parent;
        }

        internal void SetParent(object parent)
        {
            _parent = parent;
        }

        public override string ToString()
        {
            return Map.Key == null ? GetType().Name : GetType().Name + " " + GetPrimaryKeyValue();
        }

        private object[] CurrentValues()
        {
            return Map.Columns.Select(p => p.GetValue(this, null)).ToArray();
        }

        private static bool SameValues(object[] left, object[] right)
        {
            if (left == null || right == null)
                return left == right;
            for (int i = 0; i < left.Length; i++)
            {
                var leftBytes = left[i] as byte[];
                var rightBytes = right[i] as byte[];
                if (leftBytes != null && rightBytes != null ? !leftBytes.SequenceEqual(rightBytes) : !Equals(left[i], right[i]))
                    return false;
            }
            return true;
        }

        // ---- reading ----

        /// <summary>The mapped property of each of the reader's fields (null for __rowid or an unmapped field).</summary>
        private static PropertyInfo[] FieldColumns(SqliteDataReader reader)
        {
            var columns = new PropertyInfo[reader.FieldCount];
            for (int i = 0; i < columns.Length; i++)
            {
                string name = reader.GetName(i);
                if (name != "__rowid")
                    columns[i] = Map.Columns.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            return columns;
        }

        private static T FromRow(SqliteDataReader reader, PropertyInfo[] columns)
        {
            WORMapperBusinessBase<T> obj = (T)Activator.CreateInstance(typeof(T), true);
            for (int i = 0; i < columns.Length; i++)
            {
                PropertyInfo column = columns[i];
                if (column != null)
                    column.SetValue(obj, Store.FromDb(reader.IsDBNull(i) ? null : reader.GetValue(i), column.PropertyType), null);
                else if (reader.GetName(i) == "__rowid")
                    obj._rowId = reader.GetInt64(i);
            }
            obj.MarkOld();
            obj._snapshot = obj.CurrentValues();
            return (T)obj;
        }

        internal static List<T> Fetch(string where, string orderBy, object[] args, int limit = 0)
        {
            EntityMap map = Map;
            string sql = "SELECT " + (map.Key == null ? "rowid AS __rowid, " : string.Empty) + "* FROM [" + map.Table + "]"
                + Store.Where(where) + Store.OrderBy(orderBy) + (limit > 0 ? " LIMIT " + limit : string.Empty);
            return Store.Run(map.StoreKey, map, connection =>
            {
                var list = new List<T>();
                using (SqliteCommand command = Store.Command(connection, sql, args))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    PropertyInfo[] columns = FieldColumns(reader);
                    while (reader.Read())
                        list.Add(FromRow(reader, columns));
                }
                return list;
            });
        }

        /// <summary>Rows whose keyColumn (default: the primary key) is one of keys, in keyColumn order.</summary>
        internal static List<T> FetchByKeys<K>(IEnumerable<K> keys, string keyColumn)
        {
            keyColumn = string.IsNullOrEmpty(keyColumn) ? "[" + Map.KeyColumn + "]" : keyColumn;
            var all = keys.Cast<object>().ToList();
            var list = new List<T>();
            for (int start = 0; start < all.Count; start += 500)
            {
                object[] chunk = all.Skip(start).Take(500).ToArray();
                string where = keyColumn + " IN (" + string.Join(",", chunk.Select((k, i) => "{" + i + "}")) + ")";
                list.AddRange(Fetch(where, keyColumn, chunk));
            }
            return list;
        }

        // ---- statics ----

        public static T Create()
        {
            WORMapperBusinessBase<T> obj = (T)Activator.CreateInstance(typeof(T), true);
            obj.DataPortal_Create();
            return (T)obj;
        }

        public static T Get(object key)
        {
            return Fetch("[" + Map.KeyColumn + "] = {0}", string.Empty, new[] { key }, 1).FirstOrDefault();
        }

        public static bool Exists(object key)
        {
            return Count("[" + Map.KeyColumn + "] = {0}", key) > 0;
        }

        public static T GetFirst(string where, string orderBy, params object[] args)
        {
            return Fetch(where, orderBy, args, 1).FirstOrDefault();
        }

        public static WORMapperReadOnlyListBase<T> GetReadOnlyList(string where, string orderBy = "", params object[] args)
        {
            return new WORMapperReadOnlyListBase<T>(Fetch(where, orderBy, args));
        }

        public static WORMapperReadOnlyListBase<T> GetReadOnlyList<K>(IEnumerable<K> keys, string keyColumn = null)
        {
            return new WORMapperReadOnlyListBase<T>(FetchByKeys(keys, keyColumn));
        }

        public static WORMapperEditableRootList<T> GetEditableRootList(string where, string orderBy = "", params object[] args)
        {
            return new WORMapperEditableRootList<T>(Fetch(where, orderBy, args));
        }

        public static WORMapperBusinessListBase<T> GetList(string criteria, string sorting = "", params object[] parameters)
        {
            return new WORMapperBusinessListBase<T>(Fetch(criteria, sorting, parameters));
        }

        public static WORMapperBusinessListBase<T> GetAll()
        {
            return GetList(string.Empty);
        }

        public static int Count(string where, params object[] args)
        {
            return Convert.ToInt32(Store.ExecuteScalar(Map.StoreKey, Map, "SELECT COUNT(*) FROM [" + Map.Table + "]" + Store.Where(where), args));
        }

        public static TF GetField<TF>(string fieldName, object key)
        {
            return GetField<TF>(fieldName, new[] { Map.KeyColumn }, key);
        }

        public static TF GetField<TF>(string fieldName, string[] keyFields, params object[] keyValues)
        {
            string where = string.Join(" AND ", keyFields.Select((f, i) => "[" + f + "] = {" + i + "}"));
            object value = Store.ExecuteScalar(Map.StoreKey, Map, "SELECT [" + fieldName + "] FROM [" + Map.Table + "]" + Store.Where(where) + " LIMIT 1", keyValues);
            return value == null ? default(TF) : (TF)Store.FromDb(value, typeof(TF));
        }

        public static void DeleteAllDirect(string where, params object[] args)
        {
            Store.ExecuteNonQuery(Map.StoreKey, Map, "DELETE FROM [" + Map.Table + "]" + Store.Where(where), args);
        }

        public static void DeleteByKey(object key)
        {
            DeleteAllDirect("[" + Map.KeyColumn + "] = {0}", key);
        }
    }
}
