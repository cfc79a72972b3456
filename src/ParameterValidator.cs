using System;

namespace AldeVia.Diagnostics
{
    /// <summary>
    /// 引数の検証を行います
    /// </summary>
    public static class ParameterValidator
    {
        /// <summary>
        /// 値が null の場合は ArgumentNullException を投げます
        /// </summary>
        /// <param name="name">引数名</param>
        /// <param name="value">検証する値</param>
        public static void ValidateNull(string name, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        /// <summary>
        /// 値が範囲外の場合は ArgumentOutOfRangeException を投げます
        /// </summary>
        /// <param name="name">引数名</param>
        /// <param name="value">検証する値</param>
        /// <param name="min">最小値</param>
        /// <param name="max">最大値</param>
        /// <param name="includeMin">最小値そのものを許す場合は true</param>
        /// <param name="includeMax">最大値そのものを許す場合は true</param>
        public static void ValidateRange(string name, int value, int min, int max, bool includeMin, bool includeMax)
        {
            bool belowMin = includeMin ? value < min : value <= min;
            bool aboveMax = includeMax ? value > max : value >= max;
            if (belowMin || aboveMax)
            {
                throw new ArgumentOutOfRangeException(name, value,
                    "Value must be between " + min + " and " + max + ".");
            }
        }
    }
}
