using System;
using System.Globalization;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// Parsing helpers.
    /// </summary>
    public static class ParseAssistant
    {
        /// <summary>
        /// Parses a decimal integer (invariant culture).
        /// </summary>
        public static int ParseIntegerValue(string s)
        {
            // NumberStyles.Integer allows surrounding whitespace and a leading sign. Text that is
            // not an integer throws FormatException, and values outside the int range throw
            // OverflowException.
            return int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Byte array helpers.
    /// </summary>
    public static class BitAssistant
    {
        /// <summary>
        /// Sets length bytes from offset to the value.
        /// </summary>
        public static void Set(byte[] array, int offset, int length, byte value)
        {
            // A range outside the array throws ArgumentOutOfRangeException. A length of 0 changes
            // nothing.
            Array.Fill(array, value, offset, length);
        }
    }

    /// <summary>
    /// Numeric helpers.
    /// </summary>
    public static class MathAssistant
    {
        /// <summary>
        /// The larger of two values.
        /// </summary>
        public static int Max(int a, int b)
        {
            return System.Math.Max(a, b);
        }

        /// <summary>
        /// The smaller of two values.
        /// </summary>
        public static int Min(int a, int b)
        {
            return System.Math.Min(a, b);
        }

        /// <summary>
        /// The absolute value.
        /// </summary>
        public static double Abs(double value)
        {
            return System.Math.Abs(value);
        }
    }
}
