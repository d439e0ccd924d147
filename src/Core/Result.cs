/*
 * Carries a code and a message, with subclasses adding a DataSet or an object in their Result
 * property.
 */
using System.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// 信息载体：Code 0 成功，负数失败
    /// </summary>
    public class Result
    {
        public int Code { get; set; }

        public string Message { get; set; }
    }

    public class ResultDataSet : Result
    {
        public DataSet Result { get; set; }
    }

    public class ResultObject : Result
    {
        public object Result { get; set; }
    }
}
