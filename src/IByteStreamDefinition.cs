namespace BriraDex.Power.Protocol
{
    /// <summary>
    /// An interface which specifies two way communication with IPSU
    /// controllers.
    ///
    /// Three communication methods:
    ///   1. Serial port
    ///   2. TCP socket
    ///   3. Simulated
    /// </summary>
    internal interface IByteStreamDefinition
    {
        /// <summary>
        /// Open a synchronous stream of bytes.  The actual interface
        /// can be:
        ///   + Serial Port
        ///   + Network (TCP) socket.
        /// </summary>
        /// <returns>An open byte stream.</returns>
        IByteStream Open();

        /// <summary>
        /// A short description of the resource (for logging purposes).
        /// For a serial port this is the port name.  For a network
        /// socket this is the address and port number.
        /// </summary>
        /// <returns>A short string describing the byte stream.</returns>
        string Description();

        /// <summary>
        /// Encodes the parameters of this byte stream in a
        /// <code>string</code>.  This can then be used to
        /// recreate the stream by calling the platform dependant
        /// <code>
        /// IByteStreamDefinition ByteStreamDecoder.Decode(string encoded);
        /// </code>
        /// </summary>
        string Encode();
    }
}
