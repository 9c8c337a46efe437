using System;
using System.Buffers.Binary;

namespace BriraDex.Power.Protocol.Core.Helpers
{
    /// <summary>
    /// Reads big-endian (network order) values from a received frame, whatever the byte order of
    /// this machine.
    /// </summary>
    internal static class BitConverterEndian
    {
        public static ushort ToUInt16(byte[] buffer, int offset)
        {
            return BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(offset));
        }

        public static float ToSingle(byte[] buffer, int offset)
        {
            return BinaryPrimitives.ReadSingleBigEndian(buffer.AsSpan(offset));
        }
    }
}
