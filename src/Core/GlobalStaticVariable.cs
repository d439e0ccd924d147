/*
 * Holds the process-wide log mode and an exception type that carries the SQL that failed.
 */
using System;

namespace Torvoza.Core
{
    public enum LogIdentityEnums
    {
        File,
        SQL
    }

    /// <summary>
    /// 全局变量；LogIdentity为SQL时，异常连同SQL文本抛给调用方而不写日志
    /// </summary>
    public static class GlobalStaticVariable
    {
        public static LogIdentityEnums LogIdentity = LogIdentityEnums.File;
    }

    public class SqlMsgException : Exception
    {
        /// <summary>
        /// The message is the inner message, a newline and then the SQL, and the original exception
        /// is kept as InnerException.
        /// </summary>
        public SqlMsgException(Exception ex, string sql) : base(ex.Message + Environment.NewLine + sql, ex)
        {
        }
    }
}
