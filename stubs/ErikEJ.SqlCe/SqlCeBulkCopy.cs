// Stands in for ErikEJ.SqlCe's SqlCeBulkCopy: bulk INSERT of objects into a table of the local SQLite store, each public
// property into the column of its name (an identity key is generated, not copied).
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Csla.WORMapper;
using Mono.Data.Sqlite;

namespace ErikEJ.SqlCe
{
    public class SqlCeBulkCopy : IDisposable
    {
        private readonly string _connectionString;

        public SqlCeBulkCopy(string connectionString)
        {
            _connectionString = connectionString;
        }

        public string DestinationTableName { get; set; }

        public void WriteToServer(IEnumerable rows)
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                EntityMap map = EntityMap.Find(DestinationTableName, "ATR") ?? EntityMap.Find(DestinationTableName, null);
                if (map != null)
                    Store.EnsureTable(connection, map);
                using (SqliteTransaction transaction = connection.BeginTransaction())
                {
                    // The rows are of one type: the columns and the INSERT are made from the first.
                    PropertyInfo[] columns = null;
                    string sql = null;
                    foreach (object row in rows)
                    {
                        if (columns == null)
                        {
                            columns = map != null ? map.Columns.Where(p => !(p == map.Key && map.HasAutoKey)).ToArray() : row.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0).ToArray();
                            sql = "INSERT INTO [" + DestinationTableName + "] (" + string.Join(", ", columns.Select(p => "[" + p.Name + "]"))
                                + ") VALUES (" + string.Join(", ", columns.Select((p, i) => "{" + i + "}")) + ")";
                        }
                        using (SqliteCommand command = Store.Command(connection, sql, columns.Select(p => p.GetValue(row, null)).ToArray()))
                        {
                            command.Transaction = transaction;
                            command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
