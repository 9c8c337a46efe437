/*
 * Names a single-bit mask for each position of a 32-bit int, where bNN is 1 shifted left NN
 * places, for testing and setting flags with & and |.
 */
namespace BriraDex.Power.Protocol.Core {
	struct BitFields {
		/// <summary>
		/// For example, (flags &amp; b03) != 0 tests the bit worth 8, and flags | b03 sets it.
		/// </summary>
		internal const int b00 = 0x00000001;
		internal const int b01 = 0x00000002;
		internal const int b02 = 0x00000004;
		internal const int b03 = 0x00000008;
		internal const int b04 = 0x00000010;
		internal const int b05 = 0x00000020;
		internal const int b06 = 0x00000040;
		internal const int b07 = 0x00000080;
		internal const int b08 = 0x00000100;
		internal const int b09 = 0x00000200;
		internal const int b10 = 0x00000400;
		internal const int b11 = 0x00000800;
		internal const int b12 = 0x00001000;
		internal const int b13 = 0x00002000;
		internal const int b14 = 0x00004000;
		/// <summary>
		/// Only b31 needs an unchecked cast; it becomes int.MinValue, so it is negative when tested
		/// as a signed int.
		/// </summary>
		internal const int b15 = 0x00008000;
		/// <summary>
		/// From here on, the masks address the upper 16 bits, so they always test as zero against a
		/// value narrowed to 16 bits.
		/// </summary>
		internal const int b16 = 0x00010000;
		internal const int b17 = 0x00020000;
		internal const int b18 = 0x00040000;
		internal const int b19 = 0x00080000;
		internal const int b20 = 0x00100000;
		internal const int b21 = 0x00200000;
		internal const int b22 = 0x00400000;
		internal const int b23 = 0x00800000;
		internal const int b24 = 0x01000000;
		internal const int b25 = 0x02000000;
		internal const int b26 = 0x04000000;
		internal const int b27 = 0x08000000;
		internal const int b28 = 0x10000000;
		internal const int b29 = 0x20000000;
		internal const int b30 = 0x40000000;
		/// <summary>
		/// Equal to 1 &lt;&lt; 31 in int arithmetic; test it with != 0 rather than &gt; 0, since
		/// the mask itself is negative.
		/// </summary>
		internal const int b31 = unchecked((int)0x80000000);
	}
}
