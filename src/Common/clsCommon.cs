/*
 * Static helpers for culture-independent number parsing with a fallback and for splitting a
 * sequence into fixed-size arrays.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace common
{
    public static class clsCommon
    {
        /// <summary>
        /// 文字列を数値に変換する(変換できない場合は既定値)
        /// </summary>
        /// <param name="_value">文字列</param>
        /// <param name="_default">既定値</param>
        /// <returns></returns>
        public static double StringToDouble(string _value, double _default)
        {
            // Float style allows a sign, a decimal point and an exponent, so "1.5e3" gives 1500,
            // but "1,000" returns the default.
            if (double.TryParse(_value, NumberStyles.Float, CultureInfo.InvariantCulture, out double dValue))
            {
                return dValue;
            }
            return _default;
        }

        /// <summary>
        /// リストを指定数ごとに分割する
        /// </summary>
        /// <param name="_list">リスト</param>
        /// <param name="_size">分割数</param>
        /// <returns></returns>
        public static IEnumerable<T[]> Chunks<T>(this IEnumerable<T> _list, int _size)
        {
            // The last array may be shorter, so 5 items in size 2 give 2, 2 and 1 items.
            return _list.Chunk(_size);
        }
    }
}
