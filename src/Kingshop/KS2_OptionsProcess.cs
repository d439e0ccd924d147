/*
 * Reads one option value for a channel and key.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Kingshop.Dal.KSCommon
{
    /// <summary>
    /// 电商渠道选项
    /// </summary>
    public class KS2_OptionsProcess
    {
        /// <summary>
        /// 取渠道的选项值(KS2_Options)，没有时返回空串
        /// </summary>
        public string GetOptionsData(string ksCustomer_ID, string key)
        {
            Database db = DatabaseService.NewDatabase();
            // TOP 1 has no ORDER BY, so when a channel has the same key twice, either row's value
            // may be returned.
            using (DbCommand cmd = db.GetSqlStringCommand("SELECT TOP 1 [Data] FROM KS2_Options WHERE KSCustomer_ID = @KSCustomer_ID AND [Key] = @Key"))
            {
                db.AddInParameter(cmd, "KSCustomer_ID", DbType.AnsiString, ksCustomer_ID);
                db.AddInParameter(cmd, "Key", DbType.AnsiString, key);
                // When no row matches, ExecuteScalar gives null, which converts to an empty
                // string.
                return ConvertService.ConvertToString(db.ExecuteScalar(cmd));
            }
        }
    }
}
