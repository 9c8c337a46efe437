using System;
using System.Collections.Generic;

namespace BriraDex.Power.Protocol.Core.Helpers
{
    /// <summary>
    /// Interface that provides for checking the integrity of data.
    ///
    /// This interface implements an additive checksum. It is the user's
    /// responsibility to ensure that each new byte added is added to
    /// a unique location and  to ensure that each location added is only
    /// added once in a given calculation.
    ///
    /// This interface is tolerant of multiple Add and Calculate interleavings
    /// however the order of each addition to the checksum must be valid for
    /// the user to get expected results.
    /// </summary>
    internal interface IChecksum
    {
        /// <summary>
        /// Reset the checksum in preparation for a new checksum calculation.
        /// </summary>
        void Reset();

        /// <summary>
        /// Adds a single byte into the checksum calculation.
        /// </summary>
        /// <param name="ByteToAdd"></param>
        void Add(byte ByteToAdd);

        /// <summary>
        /// Adds a subset (fragment) of a array of bytes into the checksum
        /// calculation.
        /// </summary>
        /// <param name="BufferToAdd">
        /// An array of bytes of which a portion will be added to the
        /// checksum calculation.
        /// </param>
        /// <param name="Offset">
        /// An index into the array indicating the start of the portion in the
        /// array to added to the checksum calculation.
        /// </param>
        /// <param name="Count">
        /// The Index offset (Offset + Count) indicates the index into the
        /// array BufferToAdd of the end of the portion of the array to added
        /// to the checksum calculation.
        /// </param>
        void Add(byte[] BufferToAdd, int Offset, int Count);

        /// <summary>
        /// Adds an entire array of bytes into the checksum calculation.
        /// </summary>
        /// <param name="BufferToAdd">
        /// An array of bytes of which a portion will be added to the
        /// checksum calculation.
        /// </param>
        void Add(byte[] BufferToAdd);

        /// <summary>
        /// Adds a sequence array values into the checksum calculation.
        /// </summary>
        /// <param name="BytesToAdd">
        /// A sequence of bytes of which will be added to the
        /// checksum calculation.
        /// </param>
        void Add(IEnumerable<byte> BytesToAdd);

        /// <summary>
        /// Perform a checksum calculation on a array of bytes.
        /// </summary>
        /// <param name="BufferToAdd">
        /// An array of bytes of which a portion will be added to the
        /// checksum calculation.
        /// </param>
        /// <param name="Offset">
        /// An index into the array indicating the start of the portion in the
        /// array to added to the checksum calculation.
        /// </param>
        /// <param name="Count">
        /// The Index offset (Offset + Count) indicates the index into the
        /// array BufferToAdd of the end of the portion of the array to added
        /// to the checksum calculation.
        /// </param>
        /// <returns>The result of the checksum calculation.</returns>
        uint Calculate(byte[] BufferToAdd, int Offset, int Count);

        /// <summary>
        /// Perform a checksum calculation on a array of bytes.
        /// </summary>
        /// <param name="BufferToAdd">
        /// An array of bytes of which a portion will be added to the
        /// checksum calculation.
        /// </param>
        /// <returns>The result of the checksum calculation.</returns>
        uint Calculate(byte[] BufferToAdd);

        /// <summary>
        /// Perform a checksum calculation on a sequence array values.
        /// </summary>
        /// <param name="BytesToAdd">
        /// A sequence of bytes of which will be added to the
        /// checksum calculation.
        /// </param>
        /// <returns>The result of the checksum calculation.</returns>
        uint Calculate(IEnumerable<byte> BytesToAdd);

        /// <summary>
        /// Returns the current value of the checksum calculation.
        /// </summary>
        uint Result { get; }
    }
}
