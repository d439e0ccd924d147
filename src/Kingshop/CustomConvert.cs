/*
 * Turns a JSON array of objects into a named DataTable.
 */
using System.Data;
using Newtonsoft.Json;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 转换公用
    /// </summary>
    public static class CustomConvert
    {
        /// <summary>
        /// JSON对象数组转DataTable
        /// </summary>
        /// <param name="json">JSON数组</param>
        /// <param name="tableName">表名</param>
        public static DataTable JsonToDataTable(string json, string tableName)
        {
            // Null or blank JSON gives an empty table with no columns, which still gets the name.
            DataTable dt = string.IsNullOrWhiteSpace(json) ? new DataTable() : JsonConvert.DeserializeObject<DataTable>(json);
            dt.TableName = tableName;
            return dt;
        }
    }
}
