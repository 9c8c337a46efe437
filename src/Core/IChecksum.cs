/*
 * Accumulates a 32-bit checksum over bytes fed through the Add overloads, with the value read from
 * Result and Reset starting it over. The Calculate overloads return a value for a given array,
 * range or sequence in a single call.
 */
using System;
using System.Collections.Generic;

namespace BriraDex.Power.Protocol.Core {
	interface IChecksum {
		void Reset();

		void Add(byte ByteToAdd);

		void Add(byte[] BufferToAdd, int Offset, int Count);

		void Add(byte[] BufferToAdd);

		void Add(IEnumerable<byte> BytesToAdd);

		UInt32 Calculate(byte[] BufferToAdd, int Offset, int Count);

		UInt32 Calculate(byte[] BufferToAdd);

		UInt32 Calculate(IEnumerable<byte> BytesToAdd);

		UInt32 Result { get; }
	}
}
