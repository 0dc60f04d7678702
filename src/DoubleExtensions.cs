using System;

namespace Power_Quality_Analyser
{
    /// <summary>
    /// 为 double 类型提供小数点位数截取扩展方法。
    /// </summary>
    public static class  DoubleExtensions
    {
        /// <summary>
        /// 使用 Truncate 方法将 double 数值转换为指定小数点位数的字符串，不进行进位。
        /// </summary>
        /// <param name="value">要进行小数点位数截取的 double 数值。</param>
        /// <param name="decimalPlaces">要截取后保留的小数点位数。</param>
        public static string ToStringTruncate(this double value, int decimalPlaces)
        {
            // Truncates toward zero. For example, 2.479 with 2 places gives "2.47" and -2.479
            // gives "-2.47".
            decimal multiplier = (decimal)Math.Pow(10, decimalPlaces);
            return (Math.Truncate((decimal)value * multiplier) / multiplier).ToString($"F{decimalPlaces}");
        }
    }
}
