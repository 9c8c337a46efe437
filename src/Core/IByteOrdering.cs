/*
 * Reads 16- and 32-bit integers and a 32-bit float (widened to double) from a buffer at an offset,
 * and encodes 16-bit values, all under one byte order.
 */
using System;

namespace BriraDex.Power.Protocol.Core {
	interface IByteOrdering {
		UInt16 GetUInt16(byte[] buffer, int offset);

		UInt32 GetUInt32(byte[] buffer, int offset);

		Int16 GetInt16(byte[] buffer, int offset);

		Int32 GetInt32(byte[] buffer, int offset);

		double GetFloat32(byte[] buffer, int offset);

		byte[] PutUInt16(UInt16 value);
	}
}
