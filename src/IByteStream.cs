namespace BriraDex.Power.Protocol
{
    /// <summary>
    /// Interface specification for a bidirectional byte stream and control
    /// signals.
    /// </summary>
    internal interface IByteStream : IDataStream
    {
        /// <summary>
        /// Reads a number of bytes from the byte stream and advances the read
        /// position by the number of bytes read.
        /// </summary>
        /// <param name="buffer">
        /// An array of bytes. When this method returns, the buffer contains the
        /// specified array of bytes with the values between offset and
        /// (offset + size-1) replaced by the bytes read from the byte stream.
        /// </param>
        /// <param name="offset">
        /// The zero-based byte offset in buffer at which to begin storing the
        /// data read from the byte stream.
        /// </param>
        /// <param name="size">The maximum number of bytes to be read.</param>
        /// <returns>
        /// The total number of bytes read into the buffer.  This might be less
        /// than the number of bytes requested if that number of bytes are not
        /// currently available, or zero if the end of the byte stream is
        /// reached.
        /// </returns>
        int Read(byte[] buffer, int offset, int size);

        /// <summary>
        /// Reads a number of bytes from the byte stream and advances the read
        /// position by the number of bytes read.
        /// </summary>
        /// <param name="buffer">
        /// An array of bytes. When this method returns, the buffer contains the
        /// specified array of bytes with the values between offset and
        /// (offset + size-1) replaced by the bytes read from the byte stream.
        /// </param>
        /// <returns>
        /// The total number of bytes read into the buffer.  This might be less
        /// than the number of bytes requested if that number of bytes are not
        /// currently available, or zero if the end of the byte stream is
        /// reached.
        /// </returns>
        int Read(byte[] buffer);

        /// <summary>
        /// Writes a block of bytes to this byte stream using data from a
        /// buffer.
        /// </summary>
        /// <param name="buffer">The buffer to write data from.</param>
        /// <param name="offset">The zero-based byte offset in buffer at
        /// which to begin copying bytes to the current byte stream.
        /// </param>
        /// <param name="size">
        /// The maximum number of bytes to write.
        /// </param>
        void Write(byte[] buffer, int offset, int size);

        /// <summary>
        /// Writes a block of bytes to this byte stream using data from a
        /// buffer.
        /// </summary>
        /// <param name="buffer">The buffer to write data from.</param>
        void Write(byte[] buffer);
    }
}
