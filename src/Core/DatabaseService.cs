/*
 * Creates Database objects from one connection string and provides the temp-table helpers. A temp
 * table exists only on the connection that created it, so DataTableToSqlTmpTable, DropTable and
 * CreateIndex all take the caller's open connection, and later queries must use that same
 * connection. ExecuteDataSetWithKey instead opens its own connection for a single fill that keeps
 * key information. After that fill it restores the column spelling.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// 数据库服务：连接、临时表与公用执行方法
    /// </summary>
    public static class DatabaseService
    {
        /// <summary>
        /// 连接设置，环境变量 KINGSHOP_DB，默认指向本机
        /// </summary>
        public static string ConnectionString
        {
            // The environment variable is read on every access, so a change takes effect for the
            // next Database created.
            get { return Environment.GetEnvironmentVariable("KINGSHOP_DB") ?? "Host=localhost;Port=5432;Database=kingshop;Username=kingshop;Password=kingshop"; }
        }

        public static Database NewDatabase()
        {
            // A command that has no connection of its own gets a new one from this Database each
            // time it runs.
            return new Database(ConnectionString);
        }

        /// <summary>
        /// 新的临时表名(#开头，连接关闭后消失)
        /// </summary>
        public static string NewTempTableName()
        {
            // The "N" format writes 32 hex digits with no dashes, so each name is "#t" followed by
            // 32 characters.
            return "#t" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 把DataTable写入该连接上的新临时表，返回表名
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dt)
        {
            string tableName = NewTempTableName();
            // The bracketed column list is built once and reused by the INSERT of every batch.
            string columns = string.Join(",", dt.Columns.Cast<DataColumn>().Select(c => "[" + c.ColumnName + "]"));
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("CREATE TABLE [" + tableName + "](");
            sb.AppendLine(string.Join(",", dt.Columns.Cast<DataColumn>().Select(c => "[" + c.ColumnName + "] " + SqlType(c.DataType))));
            sb.AppendLine(")");
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
            {
                // The connection must already be open, and the table is created on it so that the
                // insert batches and the caller's later queries can see it.
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }

            // 每批500行，一行一组参数
            for (int start = 0; start < dt.Rows.Count; start += 500)
            {
                List<DataRow> rows = dt.Rows.Cast<DataRow>().Skip(start).Take(500).ToList();
                sb.Length = 0;
                sb.AppendLine("INSERT INTO [" + tableName + "](" + columns + ") VALUES");
                // Example: the second row of a batch and the column with ordinal 2 get the
                // placeholder @P1_2. If the table has no rows, the loop never runs and the temp
                // table is left empty.
                sb.AppendLine(string.Join(",", rows.Select((r, i) => "(" + string.Join(",", dt.Columns.Cast<DataColumn>().Select(c => "@P" + i + "_" + c.Ordinal)) + ")")));
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                {
                    cmd.Connection = conn;
                    for (int i = 0; i < rows.Count; i++)
                    {
                        foreach (DataColumn c in dt.Columns)
                        {
                            // Each value is sent as AnsiString whatever the column's type, and the
                            // database converts it to the created column type.
                            db.AddInParameter(cmd, "P" + i + "_" + c.Ordinal, DbType.AnsiString, rows[i][c]);
                        }
                    }
                    cmd.ExecuteNonQuery();
                }
            }
            return tableName;
        }

        /// <summary>
        /// Any type not listed here, such as string or Guid, becomes VARCHAR(8000).
        /// </summary>
        private static string SqlType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return "BIT";
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32: return "INT";
                case TypeCode.Int64: return "BIGINT";
                case TypeCode.Decimal: return "DECIMAL(28,8)";
                case TypeCode.Single:
                case TypeCode.Double: return "FLOAT";
                case TypeCode.DateTime: return "DATETIME";
                default: return "VARCHAR(8000)";
            }
        }

        /// <summary>
        /// This must be the same connection that created a temp table, because other connections
        /// cannot see it.
        /// </summary>
        public static void DropTable(DbConnection conn, string tableName)
        {
            Database db = NewDatabase();
            using (DbCommand cmd = db.GetSqlStringCommand("DROP TABLE [" + tableName + "]"))
            {
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 在自己的连接上执行，返回带主键等架构信息的表
        /// </summary>
        public static DataSet ExecuteDataSetWithKey(DbCommand cmd)
        {
            // The command is rebound to this connection, which is disposed on return, so any
            // connection the caller had set on cmd is replaced.
            using (DbConnection conn = NewDatabase().CreateConnection())
            {
                conn.Open();
                cmd.Connection = conn;
                DbDataAdapter adapter = DbProviderFactories.GetFactory(conn).CreateDataAdapter();
                adapter.SelectCommand = cmd;
                // AddWithKey also loads the primary key, so rows in the result can be found by
                // key.
                adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                // The database returns lower-case column names, and this gives them back the
                // spelling used in the command's SQL.
                TSqlToPostgres.SpellColumns(cmd, ds);
                return ds;
            }
        }

        public static void CreateIndex(Database db, DbConnection conn, DbTransaction trans, string tableName, string columnName, string indexName, bool isClustered)
        {
            // Example: table "#t1", column "Goods_No", index "IX_#t1" and clustered give "CREATE
            // CLUSTERED INDEX [IX_#t1] ON [#t1]([Goods_No])"; trans may be null.
            string sql = "CREATE " + (isClustered ? "CLUSTERED" : "NONCLUSTERED") + " INDEX [" + indexName + "] ON [" + tableName + "]([" + columnName + "])";
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                cmd.Connection = conn;
                cmd.Transaction = trans;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
