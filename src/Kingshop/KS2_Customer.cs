/*
 * Copies the customers a user may see into a new temp table.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Kingshop.Dal.KSCustomer
{
    /// <summary>
    /// 电商客户
    /// </summary>
    public class KS2_Customer
    {
        /// <summary>
        /// 用户可见的客户写入该连接上的临时表(Customer_ID列)，返回表名；'全部'表示全部客户
        /// </summary>
        public string GetRightCustomer(string userNo, DbConnection conn)
        {
            Database db = DatabaseService.NewDatabase();
            string tableName = DatabaseService.NewTempTableName();
            // SELECT INTO creates the table, so its name is always new. It lives on conn, and the
            // caller must use it on that same connection while it stays open.
            using (DbCommand cmd = db.GetSqlStringCommand("SELECT Customer_ID INTO [" + tableName + "] FROM UserCustomerRight WHERE UserNo = @UserNo"))
            {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "UserNo", DbType.AnsiString, userNo);
                cmd.ExecuteNonQuery();
            }
            return tableName;
        }
    }
}
