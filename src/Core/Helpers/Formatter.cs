using System;
using System.Globalization;

namespace BriraDex.Power.Protocol.Core.Helpers
{
    /// <summary>
    /// Number formats for display and logs.
    /// </summary>
    internal static class Formatter
    {
        private const string prefixes = "yzafpnum kMGTPEZY";   // 10^-24 .. 10^24 in steps of 1000; ' ' is none

        /// <summary>
        /// The value with an SI prefix and the given significant digits, for example 1500 with 5
        /// digits gives "1.5000k" and 0.0012 with 4 digits gives "1.200m". Zero, NaN and infinity
        /// have no prefix.
        /// </summary>
        public static string ToString_SI(float value, int significant_digits)
        {
            if (significant_digits < 1)
                significant_digits = 1;
            double v = value;
            if (v == 0 || double.IsNaN(v) || double.IsInfinity(v))
                return v.ToString(CultureInfo.InvariantCulture);

            int exponent = (int)Math.Floor(Math.Log10(Math.Abs(v)));
            // Rounding to the digits asked for may carry into the next decade, e.g. 999.96 to 1000.0.
            double rounded = Math.Round(v / Math.Pow(10, exponent), significant_digits - 1) * Math.Pow(10, exponent);
            exponent = (int)Math.Floor(Math.Log10(Math.Abs(rounded)));

            int group = (int)Math.Floor(exponent / 3.0);
            group = Math.Max(-8, Math.Min(8, group));
            double mantissa = rounded / Math.Pow(10, group * 3);
            int decimals = Math.Max(0, significant_digits - 1 - (exponent - group * 3));
            string text = mantissa.ToString("F" + decimals, CultureInfo.InvariantCulture);
            char prefix = prefixes[group + 8];
            return prefix == ' ' ? text : text + prefix;
        }
    }
}
