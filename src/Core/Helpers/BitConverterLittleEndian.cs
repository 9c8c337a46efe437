using System;
using System.Buffers.Binary;

namespace BriraDex.Power.Protocol.Core.Helpers
{
    /// <summary>
    /// Reads little-endian values from a received frame, whatever the byte order of this machine.
    /// </summary>
    internal static class BitConverterLittleEndian
    {
        public static uint ToUInt32(byte[] buffer, int offset)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset));
        }

        public static float ToSingle(byte[] buffer, int offset)
        {
            return BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(offset));
        }

        public static byte ToUInt8(byte[] buffer, int offset)
        {
            return buffer[offset];
        }

        /// <summary>
        /// One byte: any value other than 0 is true.
        /// </summary>
        public static bool ToBool(byte[] buffer, int offset)
        {
            return buffer[offset] != 0;
        }
    }
}
