namespace BriraDex.Power.Protocol
{
    /// <summary>
    /// Byte tests and conversions for the ASCII line protocols. Every method takes a single
    /// received byte.
    /// </summary>
    internal static class ASCII
    {
        /// <summary>
        /// A to Z or a to z.
        /// </summary>
        public static bool isLetter(byte c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
        }

        /// <summary>
        /// Space to tilde; control bytes and bytes above 0x7E are not printable.
        /// </summary>
        public static bool isPrintable(byte c)
        {
            return c >= 0x20 && c <= 0x7e;
        }

        /// <summary>
        /// 0 to 9, A to F or a to f.
        /// </summary>
        public static bool isHex(byte c)
        {
            return (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');
        }

        /// <summary>
        /// The value of one hex digit, for example 'B' gives 11. The byte must pass isHex.
        /// </summary>
        public static uint ByteToHex(byte c)
        {
            if (c <= '9')
                return (uint)(c - '0');
            return (uint)((c | 0x20) - 'a' + 10);
        }

        public static char toChar(byte c)
        {
            return (char)c;
        }
    }
}
