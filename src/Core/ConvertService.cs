/*
 * Converts a value with Convert.ToInt32 and gives 0 wherever that throws, an out-of-range number
 * such as 3000000000 included.
 */
using System;

namespace Torvoza.Core
{
    public static class ConvertService
    {
        /// <summary>
        /// 转换为整数，null、DBNull 及非数字返回 0
        /// </summary>
        public static int ConvertToInt(object value)
        {
            try
            {
                return Convert.ToInt32(value);
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
