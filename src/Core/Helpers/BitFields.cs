/*
 * Gives each of the 32 bit positions of an Int32 a named single-bit mask, where bNN equals 1
 * shifted left by NN. Masks can be ORed to build a flag word or ANDed to test one. For example,
 * (flags & b05) != 0 checks bit 5 (0x20).
 */
using BriraDex.Power.Protocol.Core;
using System;

namespace BriraDex.Power.Protocol.Core.Helpers
{
    internal struct BitFields
    {
        internal const Int32 b00 = 0x00000001;
        internal const Int32 b01 = 0x00000002;
        internal const Int32 b02 = 0x00000004;
        internal const Int32 b03 = 0x00000008;
        internal const Int32 b04 = 0x00000010;
        internal const Int32 b05 = 0x00000020;
        internal const Int32 b06 = 0x00000040;
        internal const Int32 b07 = 0x00000080;
        internal const Int32 b08 = 0x00000100;
        internal const Int32 b09 = 0x00000200;
        internal const Int32 b10 = 0x00000400;
        internal const Int32 b11 = 0x00000800;
        internal const Int32 b12 = 0x00001000;
        internal const Int32 b13 = 0x00002000;
        internal const Int32 b14 = 0x00004000;
        internal const Int32 b15 = 0x00008000;
        internal const Int32 b16 = 0x00010000;
        internal const Int32 b17 = 0x00020000;
        internal const Int32 b18 = 0x00040000;
        internal const Int32 b19 = 0x00080000;
        internal const Int32 b20 = 0x00100000;
        internal const Int32 b21 = 0x00200000;
        internal const Int32 b22 = 0x00400000;
        internal const Int32 b23 = 0x00800000;
        internal const Int32 b24 = 0x01000000;
        internal const Int32 b25 = 0x02000000;
        internal const Int32 b26 = 0x04000000;
        internal const Int32 b27 = 0x08000000;
        internal const Int32 b28 = 0x10000000;
        internal const Int32 b29 = 0x20000000;
        internal const Int32 b30 = 0x40000000;
        /// <summary>
        /// Bit 31 is the sign bit, so 0x80000000 is larger than Int32.MaxValue. The unchecked cast
        /// turns it into the negative value -2147483648 so the constant compiles.
        /// </summary>
        internal const Int32 b31 = unchecked((Int32)0x80000000);
    }
}
