/*
 * Converts database values loosely, with every number parsed through decimal using invariant
 * culture.
 */
using System;
using System.Globalization;

namespace Torvoza.Core
{
    /// <summary>
    /// 类型转换：null、DBNull或无法转换时返回该类型的默认值(字符串为空串)
    /// </summary>
    public static class ConvertService
    {
        public static string ConvertToString(object value)
        {
            if (value == null || value == DBNull.Value) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool ConvertToBool(object value)
        {
            string s = ConvertToString(value).Trim();
            bool b;
            if (bool.TryParse(s, out b)) return b;
            // bool.TryParse accepts "true" or "false" in any case; any other text is read as a
            // number, so "2" gives true and "abc" gives false.
            return ConvertToDecimal(s) != 0;
        }

        public static int ConvertToInt(object value)
        {
            // The cast truncates, so "3.9" gives 3; a value outside the int range makes the cast
            // throw OverflowException.
            return (int)ConvertToDecimal(value);
        }

        public static decimal ConvertToDecimal(object value)
        {
            decimal d;
            // NumberStyles.Any also accepts thousands separators and signs, so "1,234.5" parses as
            // 1234.5.
            return decimal.TryParse(ConvertToString(value).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }
    }
}
