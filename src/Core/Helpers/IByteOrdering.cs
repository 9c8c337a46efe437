/*
 * Declares readers that pull unsigned and signed integers and a 32-bit float out of a byte array
 * at a given offset, plus one 16-bit writer.
 */
namespace BriraDex.Power.Protocol.Core.Helpers
{
    interface IByteOrdering
    {
        ushort GetUInt16(byte[] buffer, int offset);
        uint GetUInt24(byte[] buffer, int offset);
        uint GetUInt32(byte[] buffer, int offset);

        short GetInt16(byte[] buffer, int offset);
        int GetInt32(byte[] buffer, int offset);
        float GetFloat32(byte[] buffer, int offset);

        byte[] PutUInt16(ushort value);
    }
}
