/*
 * Lists platform numbers and reads the system's version setting.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Kingshop.NewDal
{
    /// <summary>
    /// 电商平台；得物的平台号为38
    /// </summary>
    public enum KSEnumPlatform
    {
        OS_AZEN = 45,
        OS_DEWU = 38
    }

    /// <summary>
    /// 电商公用
    /// </summary>
    public static class KS2_Commons
    {
        /// <summary>
        /// 系统是否为3.0版(系统设置Version)
        /// </summary>
        public static bool IsVersion30()
        {
            Database db = DatabaseService.NewDatabase();
            using (DbCommand cmd = db.GetSqlStringCommand("SELECT [Data] FROM KS2_SystemOptions WHERE [Key] = @Key"))
            {
                db.AddInParameter(cmd, "Key", DbType.AnsiString, "Version");
                // A missing key gives null and so false; the value is trimmed, so " 3.0 " is true
                // while "3.00" is false.
                return ConvertService.ConvertToString(db.ExecuteScalar(cmd)).Trim() == "3.0";
            }
        }
    }
}
