/*
 * Builds the AND clauses of a search from a condition table and collects the parameters they need.
 * Callers add their conditions first and then call GetConditionSQL, which returns the text and
 * moves the parameters into Parameters. A condition whose Data is empty or missing adds neither
 * text nor parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// Holds one value for a placeholder that FindHelper writes; Name is stored without the '@'.
    /// </summary>
    public class FindParameter
    {
        public string Name { get; set; }

        public DbType DbType { get; set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// 查询条件助手：条件为dsFindCondition.Tables[0]中的行(ID, Data)，
    /// Data非空的条件生成 " AND 字段 运算符 @参数"。
    /// 默认运算符为IN，Data为逗号分隔的值列表(如多个电商渠道)。
    /// 每次GetConditionSQL都把条件的参数加入Parameters，两条命令之间调用方须清除参数集合。
    /// </summary>
    public class FindHelper
    {
        private readonly DataTable conditions;
        private readonly StringBuilder conditionSQL = new StringBuilder();
        private readonly List<FindParameter> conditionParameters = new List<FindParameter>();

        public List<FindParameter> Parameters { get; private set; }

        public FindHelper(DataSet dsFindCondition)
        {
            conditions = dsFindCondition.Tables[0];
            Parameters = new List<FindParameter>();
        }

        public void AddCondition(string id, string field, DbType dbType)
        {
            AddCondition(id, field, dbType, "IN");
        }

        public void AddCondition(string id, string field, DbType dbType, string operatorSign)
        {
            string data = GetDataByID(id);
            if (string.IsNullOrEmpty(data)) return;

            // Example: id "Channel" with Data "A, B" gives " AND field IN
            // (@Find_Channel_0,@Find_Channel_1)" with the trimmed values "A" and "B".
            string name = "Find_" + id;
            // The upper-cased operator is only used for comparison; any operator other than IN is
            // written into the SQL exactly as the caller passed it.
            string op = operatorSign.Trim().ToUpperInvariant();
            if (op == "IN")
            {
                string[] values = data.Split(',');
                conditionSQL.Append(" AND " + field + " IN (" + string.Join(",", values.Select((v, i) => "@" + name + "_" + i)) + ")");
                for (int i = 0; i < values.Length; i++)
                {
                    conditionParameters.Add(new FindParameter { Name = name + "_" + i, DbType = dbType, Value = values[i].Trim() });
                }
                return;
            }
            // Example: ">=" with Data "5" gives " AND field >= @Find_X" and the value "5"; LIKE
            // with "ab" gives the value "%ab%", which matches text containing ab.
            conditionSQL.Append(" AND " + field + " " + operatorSign + " @" + name);
            conditionParameters.Add(new FindParameter { Name = name, DbType = dbType, Value = op == "LIKE" ? "%" + data + "%" : data });
        }

        public string GetConditionSQL()
        {
            Parameters.AddRange(conditionParameters);
            return conditionSQL.ToString();
        }

        public string GetDataByID(string id)
        {
            // Find.GetValue leaves the value unchanged when no row has this ID, so a missing
            // condition comes back as an empty string and AddCondition skips it.
            string data = string.Empty;
            Torvoza.Fgs.DAL.Find.GetValue(conditions, id, ref data);
            return data;
        }
    }
}
