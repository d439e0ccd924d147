/*
 * Appends exception reports under a lock to a text file next to the program. It also writes an
 * operation log as one header row in LogData plus detail rows in LogDataDetail, all over one
 * connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// 日志：异常写入程序目录下的日志文件，操作日志写入LogData/LogDataDetail
    /// </summary>
    public class Log
    {
        /// <summary>
        /// SaveLog is reached through this shared instance, while WriteLogDetail is static.
        /// </summary>
        public static readonly Log Instance = new Log();

        /// <summary>
        /// The lock is static, so appends from every thread of this process are serialized; other
        /// processes are not covered.
        /// </summary>
        private static readonly object fileLock = new object();

        private static string LogFile
        {
            get { return Path.Combine(AppContext.BaseDirectory, "Torvoza.Kingshop.log"); }
        }

        public void SaveLog(string source, Exception ex, string sql)
        {
            lock (fileLock)
            {
                // Each entry holds the local time and source, the exception's full text including
                // its stack, and then the SQL.
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + source + Environment.NewLine
                    + ex + Environment.NewLine + sql + Environment.NewLine);
            }
        }

        /// <summary>
        /// 写操作日志：表头写LogData，明细写LogDataDetail，以LogID关联
        /// </summary>
        public static void WriteLogDetail(DataRow logData, DataTable logDataDetail)
        {
            // One new LogID per call is written into the header and every detail row. The caller's
            // rows are changed by this, and both tables need a LogID column.
            string logID = Guid.NewGuid().ToString("N");
            Database db = DatabaseService.NewDatabase();
            // Each row is inserted as its own statement without a transaction, so a failure part
            // way leaves the header and any earlier details stored.
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                logData["LogID"] = logID;
                InsertRow(db, conn, "LogData", logData);
                foreach (DataRow dr in logDataDetail.Rows)
                {
                    dr["LogID"] = logID;
                    InsertRow(db, conn, "LogDataDetail", dr);
                }
            }
        }

        private static void InsertRow(Database db, DbConnection conn, string tableName, DataRow row)
        {
            // Only columns that are not DBNull are inserted, so the table's defaults fill the
            // rest. Column names also serve as parameter names.
            DataColumn[] columns = row.Table.Columns.Cast<DataColumn>().Where(c => row[c] != DBNull.Value).ToArray();
            string sql = "INSERT INTO [" + tableName + "](" + string.Join(",", columns.Select(c => "[" + c.ColumnName + "]"))
                + ") VALUES (" + string.Join(",", columns.Select(c => "@" + c.ColumnName)) + ")";
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                cmd.Connection = conn;
                foreach (DataColumn c in columns)
                {
                    db.AddInParameter(cmd, c.ColumnName, DbType.AnsiString, row[c]);
                }
                cmd.ExecuteNonQuery();
            }
        }
    }
}
