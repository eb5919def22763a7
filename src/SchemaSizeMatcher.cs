using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Csla;
using Csla.WORMapper;
using ValviVik.CribMaster.Data.Util;

namespace ValviVik.ATR.BOL
{
    [Serializable]
    [ForceLocal]
    public class SchemaSizeMatcher : TransactionableObject<SchemaSizeMatcher>
    {
        private static PropertyInfo<string> TableNameProperty = RegisterProperty<string>(new PropertyInfo<string>("TableName"));
        public string TableName
        {
            get { return GetProperty(TableNameProperty); }
            set { SetProperty(TableNameProperty, value); }
        }


        private static PropertyInfo<string> ColumnNameProperty = RegisterProperty<string>(new PropertyInfo<string>("ColumnName"));
        public string ColumnName
        {
            get { return GetProperty(ColumnNameProperty); }
            set { SetProperty(ColumnNameProperty, value); }
        }


        private static PropertyInfo<int> ColumnSizeProperty = RegisterProperty<int>(new PropertyInfo<int>("ColumnSize"));
        public int ColumnSize
        {
            get { return GetProperty(ColumnSizeProperty); }
            set { SetProperty(ColumnSizeProperty, value); }
        }

        protected internal override string DatabaseKey
        {
            get { return "ATR"; }
        }

        /// <summary>
        /// The result is true on every path that reaches the end; this method never returns false.
        /// </summary>
        public static bool ChangeFieldSize(string tableName, string columnName, int columnSize)
        {
            SchemaSizeMatcher matcher = Create();
            matcher.TableName = tableName;
            matcher.ColumnName = columnName;
            matcher.ColumnSize = columnSize;

            matcher = matcher.Save();

            return true;
        }

        public override void Update(TransactionContext transaction)
        {
            string sql;

            // GetDataSet fills the {0} and {1} placeholders with the table and column. The query
            // returns every index or constraint name that includes this column.
            DataSet indexSet =
                transaction.GetDataSet(
                    "SELECT INDEX_NAME FROM INFORMATION_SCHEMA.indexes WHERE TABLE_NAME = {0} AND COLUMN_NAME = {1}",
                    TableName, ColumnName);

            // Each row's first column holds an index name, so the list has one entry per index on
            // the column.
            var indices = new List<string>(from DataRow o in indexSet.Tables[0].Rows
                                           select (string)o.ItemArray[0]);
            // the columns of each index in their order, to rebuild the index as it was
            var indexColumns = indices.ToDictionary(index => index, index => string.Join("], [",
                (from DataRow o in transaction.GetDataSet(
                     "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.indexes WHERE TABLE_NAME = {0} AND INDEX_NAME = {1} ORDER BY ORDINAL_POSITION",
                     TableName, index).Tables[0].Rows
                 select (string)o.ItemArray[0]).ToArray()));
            // The dependent indexes are dropped first so that the column can be altered. They are
            // recreated afterwards from the indexColumns lists captured above.
            if (indices.Count > 0)
            {
                bool isIndex = false;
                if (indices.Count > 0)
                {
                    foreach (string index in indices)
                    {
                        // Names with the Idx_ prefix are dropped as plain indexes. Every other
                        // name is dropped as a table constraint. A single Idx_ match is enough to
                        // set isIndex.
                        if (index.StartsWith("Idx_"))
                        {
                            sql = string.Format("DROP INDEX [{0}].[{1}]", TableName, index);
                            isIndex = true;
                        }
                        else
                        {
                            sql = string.Format("alter table [{0}] DROP CONSTRAINT [{1}]", TableName, index, ColumnName);    
                        }
                        transaction.ExecuteCommand(sql);
                    }
                }

                // If any Idx_ index was found, the column is altered without NOT NULL. If only
                // constraints were found, NOT NULL is added. For example, PK_Tool together with
                // Idx_Tool_Bin gives isIndex true, so the column is left nullable.
                if (isIndex)
                {
                    sql = string.Format("alter table [{0}] alter column [{1}] nvarchar({2})", TableName, ColumnName,
                                        ColumnSize);
                }
                else
                {
                    sql = string.Format("alter table [{0}] alter column [{1}] nvarchar({2}) NOT NULL", TableName, ColumnName,
                                        ColumnSize);
                }

                transaction.ExecuteCommand(sql);

                if (indices.Count > 0)
                {
                    foreach (string index in indices)
                    {
                        // The reset means a name matching none of the PK_, UQ_ or Idx_ prefixes
                        // builds no SQL. Such an index is dropped but not recreated.
                        sql = string.Empty;
                       
                        if (index.StartsWith("PK_"))
                        {
                            // indexColumns joins the column names with "], [", and the outer
                            // brackets complete the list. For example, columns A and B become
                            // "[A], [B]".
                            sql = string.Format("ALTER TABLE [{0}] ADD CONSTRAINT {1} PRIMARY KEY ([{2}])",
                                                TableName, index, indexColumns[index]);

                        }

                        if (index.StartsWith("UQ_"))
                        {
                            sql = string.Format("ALTER TABLE [{0}] ADD CONSTRAINT {1} UNIQUE ([{2}])", TableName,
                                                index, indexColumns[index]);
                        }


                        if (index.StartsWith("Idx_"))
                        {
                            sql = string.Format("CREATE INDEX [{0}] ON [{1}]([{2}])", index, TableName, indexColumns[index]);
                        }

                        if (!string.IsNullOrEmpty(sql))
                        {
                            transaction.ExecuteCommand(sql);
                        }
                        
                    }
                }
            }
            else
            {
                // With no index on the column, only the size changes and no NOT NULL is added.
                sql = string.Format("alter table [{0}] alter column [{1}] nvarchar({2})", TableName, ColumnName, ColumnSize);

                transaction.ExecuteCommand(sql);
            }
        }
    }
}
