/*
 * Converts a loosely typed value to int, giving 0 instead of throwing.
 */
using System;
using System.Globalization;

namespace Torvoza.Core
{
    /// <summary>
    /// 数据类型转换
    /// </summary>
    public static class ConvertService
    {
        /// <summary>
        /// 转为int; null, DBNull 或非数字传回 0
        /// </summary>
        public static int ConvertToInt(object value)
        {
            int result;
            // NumberStyles.Integer rejects a decimal point, so 12.5m or "12.5" also give 0.
            if (value == null || value == DBNull.Value
                || !int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
                return 0;
            return result;
        }
    }
}
