/*
 * Forwards to DatabaseService.DataTableToSqlTmpTable, so the result is a temp table that lives
 * only on conn.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Kingshop.Dal.Tool
{
    /// <summary>
    /// 批量写入临时表
    /// </summary>
    public static class SqlBulk
    {
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dt)
        {
            return DatabaseService.DataTableToSqlTmpTable(db, conn, dt);
        }
    }
}
