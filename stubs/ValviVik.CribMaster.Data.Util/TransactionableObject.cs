// Stands in for CribMaster's TransactionableObject<T> (ValviVik.CribMaster.Data.Util): a business object whose Save()
// runs its Update(TransactionContext) in one transaction on the SQLite store its DatabaseKey names.
using System;
using System.Data;
using Csla;
using Csla.Validation;
using Csla.WORMapper;
using Mono.Data.Sqlite;

namespace ValviVik.CribMaster.Data.Util
{
    [Serializable]
    public abstract class TransactionableObject<T> : BusinessBase<T> where T : TransactionableObject<T>
    {
        protected internal virtual string DatabaseKey
        {
            get { return "Base"; }
        }

        public static T Create()
        {
            return DataPortal.Create<T>();
        }

        public virtual void Update(TransactionContext transaction)
        {
        }

        public override T Save()
        {
            if (!IsValid)
                throw new ValidationException(ValidationMessage());
            if (!IsDirty)
                return (T)this;
            using (var transaction = new TransactionContext(DatabaseKey))
            {
                Update(transaction);
                transaction.Commit();
            }
            MarkOld();
            return (T)this;
        }
    }

    public class TransactionContext : IDisposable
    {
        private readonly string _storeKey;
        private readonly SqliteConnection _connection;
        private readonly SqliteTransaction _transaction;

        internal TransactionContext(string storeKey)
        {
            _storeKey = storeKey;
            _connection = Store.Open(storeKey);
            _transaction = _connection.BeginTransaction();
        }

        public DataSet GetDataSet(string sql, params object[] args)
        {
            return Store.Retry(_connection, _storeKey, () =>
            {
                var table = new DataTable();
                using (SqliteCommand command = Command(sql, args))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                        table.Columns.Add(reader.GetName(i), typeof(object));
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        table.Rows.Add(values);
                    }
                }
                var dataSet = new DataSet();
                dataSet.Tables.Add(table);
                return dataSet;
            });
        }

        public int ExecuteCommand(string sql, params object[] args)
        {
            return Store.Retry(_connection, _storeKey, () =>
            {
                using (SqliteCommand command = Command(sql, args))
                    return command.ExecuteNonQuery();
            });
        }

        private SqliteCommand Command(string sql, object[] args)
        {
            SqliteCommand command = Store.Command(_connection, sql, args);
            command.Transaction = _transaction;
            return command;
        }

        internal void Commit()
        {
            _transaction.Commit();
        }

        public void Dispose()
        {
            _transaction.Dispose();
            _connection.Dispose();
        }
    }
}
