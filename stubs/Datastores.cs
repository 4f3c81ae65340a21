// Stand-in for the maker's ILVSLib.Datastores and for SQL Server (neither to be had here): SQLite, through
// Microsoft.Data.Sqlite, runs the project's T-SQL. The connection string is SQLite's ("Data Source=file.db").
// GUIDs are kept as the lower-case text of Guid.ToString(), the form the project's own SQL compares with.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ILVSLib.Datastores
{
    public enum ConnectionType { SQLSERVER }

    public static class Datastores
    {
        public static Datastore CreateDatastore(string conStr, ConnectionType type)
        {
            return new Datastore(conStr);
        }
    }

    public class Datastore
    {
        readonly SqliteConnection m_Connection;
        List<string> m_Tables;

        public Datastore(string conStr)
        {
            m_Connection = new SqliteConnection(conStr);
            m_Connection.Open();
            m_Connection.CreateFunction("NEWID", () => Guid.NewGuid().ToString());
        }

        public bool TableExists(string name)
        {
            if (m_Tables == null)
            {
                m_Tables = CreateAndLoadDatatable("Tables", "Select name From sqlite_master Where type = 'table'")
                    .Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
            }
            return m_Tables.Contains(name, StringComparer.OrdinalIgnoreCase);
        }

        public void ClearSchemaTables()
        {
            m_Tables = null;
        }

        // the script's batches are apart by a GO that ends a line
        public void ExecMultipleScripts(string script, object txn)
        {
            foreach (string batch in Regex.Split(script, @"\bGO[ \t]*(?:\r?\n|$)").Where(b => b.Trim() != ""))
            {
                Command(batch, txn).ExecuteNonQuery();
            }
        }

        public DataTable CreateAndLoadDatatable(string name, string sql, object txn = null)
        {
            DataTable table = new DataTable(name);
            List<object[]> rows = new List<object[]>();
            using (SqliteDataReader reader = Command(sql, txn).ExecuteReader())
            {
                DataTable schema = reader.GetSchemaTable();
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                foreach (DataRow col in schema.Rows)
                {
                    int i = table.Columns.Count;
                    DataColumn column = table.Columns.Add((string)col["ColumnName"],
                        ColumnType((string)col["DataTypeName"], rows.Select(r => r[i]).Where(v => v != DBNull.Value).ToList()));
                    // as SQL Server reads them, expression columns are read-only
                    column.ReadOnly = col["BaseTableName"] == DBNull.Value;
                }
            }
            foreach (object[] row in rows)
            {
                table.LoadDataRow(row, true);
            }
            return table;
        }

        // typed from all rows, where SQLite types an expression column by its first row's value alone
        static Type ColumnType(string declType, List<object> values)
        {
            if (declType.Equals("uniqueidentifier", StringComparison.OrdinalIgnoreCase)
                || values.Count > 0 && values.All(v => v is string s && s.Length == 36 && Guid.TryParse(s, out _)))
            {
                return typeof(Guid);
            }
            if (values.Count == 0)
            {
                return Regex.IsMatch(declType, "int", RegexOptions.IgnoreCase) ? typeof(long)
                    : Regex.IsMatch(declType, "real|floa|doub", RegexOptions.IgnoreCase) ? typeof(double) : typeof(string);
            }
            Type[] types = values.Select(v => v.GetType()).Distinct().ToArray();
            return types.Length == 1 ? types[0] : types.All(t => t == typeof(long) || t == typeof(double)) ? typeof(double) : typeof(string);
        }

        // the insert, update and delete of the table's rows, found by keyColumn; the framework's two strings
        // after it are empty in every call here
        public string[] GetCommands(DataTable table, string tableName, string keyColumn, string a, string b)
        {
            string[] cols = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            return new[]
            {
                string.Format("Insert Into {0} ({1}) Values (@{2})", tableName, string.Join(",", cols), string.Join(",@", cols)),
                string.Format("Update {0} Set {1} Where {2} = @{2}", tableName, string.Join(",", cols.Select(c => c + " = @" + c)), keyColumn),
                string.Format("Delete From {0} Where {1} = @{1}", tableName, keyColumn)
            };
        }

        // writes the table's added, changed and deleted rows, then accepts them; the framework's row events
        // are null in every call here
        public void UpdateDB(DataTable table, string tableName, string[] commands, object txn, object rowUpdating, object rowUpdated)
        {
            foreach (DataRow row in table.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Unchanged))
            {
                bool deleted = row.RowState == DataRowState.Deleted;
                SqliteCommand cmd = Command(commands[row.RowState == DataRowState.Added ? 0 : deleted ? 2 : 1], txn);
                foreach (DataColumn c in table.Columns)
                {
                    object value = row[c, deleted ? DataRowVersion.Original : DataRowVersion.Current];
                    cmd.Parameters.AddWithValue("@" + c.ColumnName, value is Guid ? value.ToString() : value);
                }
                cmd.ExecuteNonQuery();
            }
            table.AcceptChanges();
        }

        SqliteCommand Command(string sql, object txn)
        {
            SqliteCommand cmd = m_Connection.CreateCommand();
            cmd.Transaction = (SqliteTransaction)txn;
            // the T-SQL that the project sends and SQLite lacks (NEWID() is a function of the connection)
            sql = Regex.Replace(sql, @"\bIsNull\s*\(", "IfNull(", RegexOptions.IgnoreCase);
            cmd.CommandText = Regex.Replace(sql, @"cast\s*\(\s*cast\s*\(\s*0\s+as\s+binary\s*\)\s+as\s+uniqueidentifier\s*\)",
                "'" + Guid.Empty + "'", RegexOptions.IgnoreCase);
            return cmd;
        }
    }
}
