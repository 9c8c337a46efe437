namespace BriraDex.Power.Protocol
{
    using System;

    /// <summary>
    /// Interface specification for a synchronous communications link with
    /// IPSU instruments over a two wire link.
    /// </summary>
    internal interface IDataStream
    {
        /// <summary>
        /// An event that is triggered when new
        /// bytes are available for reading from the read buffer.
        /// </summary>
        event Action ReadReadyEvent;

        /// <summary>
        /// An event that is triggered when the remote connection is
        /// disconnected.
        /// </summary>
        event Action DisconnectEvent;

        /// <summary>
        /// Whether the connection is connected or not.  Mostly useful with TCP
        /// connections to know when the remote connection is no longer open.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Close the communications
        /// </summary>
        void Close();

        /// <summary>
        /// Flushes the internal send and receive buffers.  Any unsent data is
        /// dropped.
        /// </summary>
        void Reset();

        /// <summary>
        /// Modem flow control signal interface.
        /// </summary>
        IModemControls ModemControls { get; }
    }
}
