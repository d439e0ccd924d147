/*
 * Generic passes schema checks on to Tool and counts table rows. Find reads one value by ID from a
 * condition table of (ID, Data) rows. Table.FirstRow is the DataTable.Select helper that Find
 * uses.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 通用数据库查询
    /// </summary>
    public static class Generic
    {
        public static bool ExistColumn(string tableName, string columnName)
        {
            return Tool.ExistColumn(tableName, columnName);
        }

        public static bool ExistsTable(string tableName)
        {
            return Tool.ExistsTable(tableName);
        }

        /// <summary>
        /// 表的行数，where为附加条件(可空)
        /// </summary>
        public static int GetRowCount(string tableName, string where)
        {
            Database db = DatabaseService.NewDatabase();
            // where is appended as raw SQL, so GetRowCount("Goods", "ShutOut = 0") runs SELECT
            // COUNT(1) FROM [Goods] WHERE ShutOut = 0.
            string sql = "SELECT COUNT(1) FROM [" + tableName + "]" + (string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where);
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                return ConvertService.ConvertToInt(db.ExecuteScalar(cmd));
            }
        }
    }

    /// <summary>
    /// 查询条件取值：条件表的行为(ID, Data)，没有该条件时值不变
    /// </summary>
    public static class Find
    {
        public static void GetValue(DataTable dtCondition, string id, ref string value)
        {
            // Single quotes in id are doubled for the filter expression; for example, O'Neil
            // becomes 'O''Neil'.
            DataRow dr = Torvoza.DataTableEx.Table.FirstRow(dtCondition, "ID='" + id.Replace("'", "''") + "'");
            if (dr != null)
            {
                // When the row exists but its Data is DBNull, value becomes an empty string rather
                // than staying unchanged.
                value = ConvertService.ConvertToString(dr["Data"]);
            }
        }

        public static void GetValue(DataTable dtCondition, string id, ref int value)
        {
            // Starting from null shows whether the row exists; a row whose Data is not numeric
            // sets value to 0.
            string data = null;
            GetValue(dtCondition, id, ref data);
            if (data != null)
            {
                value = ConvertService.ConvertToInt(data);
            }
        }
    }
}

namespace Torvoza.DataTableEx
{
    public static class Table
    {
        /// <summary>
        /// 按筛选条件取第一行，没有时返回null
        /// </summary>
        public static DataRow FirstRow(DataTable dt, string filter)
        {
            // Select returns the matching rows in table order, so the first match wins when IDs
            // repeat.
            DataRow[] rows = dt.Select(filter);
            return rows.Length > 0 ? rows[0] : null;
        }
    }
}
