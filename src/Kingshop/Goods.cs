/*
 * Copies the goods chosen in a search into a temp table so queries can join on them.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Eip.DAL.Controls
{
    /// <summary>
    /// 货品查询条件
    /// </summary>
    public static class Goods
    {
        /// <summary>
        /// 查询条件中"Goods"表(Goods_No列)所选货品写入临时表，返回表名；没有选货品时返回空串
        /// </summary>
        /// <param name="isCreateIndex">是否在Goods_No上建索引</param>
        public static string GetGoodsTable(Database db, DbConnection conn, DataSet dsFindCondition, bool isCreateIndex)
        {
            if (!dsFindCondition.Tables.Contains("Goods") || dsFindCondition.Tables["Goods"].Rows.Count == 0)
            {
                return string.Empty;
            }
            // The temp table exists only on conn, so the caller must query it and later drop it on
            // that same connection.
            string tableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dsFindCondition.Tables["Goods"]);
            if (isCreateIndex)
            {
                // This expects the Goods table to have a Goods_No column, because the clustered
                // index is built on it.
                Tool.CreateClusteredIndex(db, conn, new StringBuilder(), tableName, "Goods_No");
            }
            return tableName;
        }
    }
}
