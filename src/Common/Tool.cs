/*
 * Looks up tables and columns through INFORMATION_SCHEMA, creates indexes and runs logged commands
 * on a connection or command the caller supplies, and builds size-column lists for Stock queries.
 * The lookups make their own Database each time and run without the caller's connection. The
 * size-column count is read once and then reused by GetListSizeString.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 数据库工具：表、列是否存在，临时表索引，带日志的执行
    /// </summary>
    public static class Tool
    {
        public static bool ExistColumn(string tableName, string columnName)
        {
            // LOWER on both sides makes the match case-insensitive, so "goods" also finds a table
            // named Goods.
            return Count("SELECT COUNT(1) FROM INFORMATION_SCHEMA.COLUMNS WHERE LOWER(TABLE_NAME) = LOWER(@TableName) AND LOWER(COLUMN_NAME) = LOWER(@ColumnName)", tableName, columnName) > 0;
        }

        public static bool ExistsTable(string tableName)
        {
            // The ColumnName parameter is sent as null here because this SQL does not use it.
            return Count("SELECT COUNT(1) FROM INFORMATION_SCHEMA.TABLES WHERE LOWER(TABLE_NAME) = LOWER(@TableName)", tableName, null) > 0;
        }

        private static int Count(string sql, string tableName, string columnName)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                db.AddInParameter(cmd, "TableName", DbType.AnsiString, tableName);
                db.AddInParameter(cmd, "ColumnName", DbType.AnsiString, columnName);
                // A null scalar converts to 0, so a failed lookup reads as "does not exist".
                return ConvertService.ConvertToInt(db.ExecuteScalar(cmd));
            }
        }

        /// <summary>
        /// The index is clustered and named "IX_" plus the table name; for example, table "#tabc"
        /// gives "IX_#tabc".
        /// </summary>
        public static void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sb, string tableName, string columnName)
        {
            sb.Length = 0;
            DatabaseService.CreateIndex(db, conn, null, tableName, columnName, "IX_" + tableName, true);
        }

        public static int ExecuteNonQueryForLog(DbCommand cmd)
        {
            try
            {
                return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // The exception is saved with the command text under this source name, and then
                // the bare throw passes the original exception on with its stack trace.
                Log.Instance.SaveLog("Tool.ExecuteNonQueryForLog", ex, cmd.CommandText);
                throw;
            }
        }
    }

    /// <summary>
    /// 尺码公用：库存表的尺码列S1..Sn
    /// </summary>
    public static class Commons
    {
        /// <summary>
        /// This caches the count of Stock size columns; 0 means it has not been read yet, so a real
        /// count of 0 sends every call back to the database.
        /// </summary>
        private static int sizeCount;

        /// <summary>
        /// 尺码列数，按库存表Stock的S列计
        /// </summary>
        public static int GetSizeCount()
        {
            if (sizeCount == 0)
            {
                Database db = DatabaseService.NewDatabase();
                // This counts the Stock columns whose lower-cased name begins with s and takes
                // that as the number of size columns.
                using (DbCommand cmd = db.GetSqlStringCommand("SELECT COUNT(1) FROM INFORMATION_SCHEMA.COLUMNS WHERE LOWER(TABLE_NAME) = 'stock' AND LOWER(COLUMN_NAME) LIKE 's%'"))
                {
                    sizeCount = ConvertService.ConvertToInt(db.ExecuteScalar(cmd));
                }
            }
            return sizeCount;
        }

        /// <summary>
        /// 尺码列列表，如 "SUM(S1) AS S1,SUM(S2) AS S2"
        /// </summary>
        /// <param name="count">列数，0为全部</param>
        /// <param name="alias">表别名，空为不加</param>
        /// <param name="isSum">是否SUM</param>
        /// <param name="isAlias">是否加列别名</param>
        public static string GetListSizeString(int count, string alias, bool isSum, bool isAlias)
        {
            // A count of 0 or less means every size column, so the count comes from GetSizeCount.
            if (count <= 0) count = GetSizeCount();
            string prefix = string.IsNullOrEmpty(alias) ? "" : alias + ".";
            StringBuilder sb = new StringBuilder();
            // Example: count 2, alias "a", isSum true and isAlias true gives "SUM(a.S1) AS
            // S1,SUM(a.S2) AS S2".
            for (int i = 1; i <= count; i++)
            {
                if (i > 1) sb.Append(",");
                string col = prefix + "S" + i;
                sb.Append(isSum ? "SUM(" + col + ")" : col);
                if (isAlias) sb.Append(" AS S" + i);
            }
            return sb.ToString();
        }
    }
}
