namespace BriraDex.Power.Protocol
{
    /// <summary>
    /// Flow control interface that allows for writing of the two way
    /// communication flow control signals.
    /// </summary>
    internal interface IModemControls
    {
        /// <summary>
        /// This gets/sets the level of the DTR flow target
        /// control signal.  The defined values are <code>true</code>
        /// for a high level and <code>false</code> for a low level.
        /// </summary>
        bool DTR { get; set; }

        /// <summary>
        /// This gets/sets the level of the RTS flow target
        /// control signal. The defined values are <code>true</code>
        /// for a high level and <code>false</code> for a low level.
        /// </summary>
        bool RTS { get; set; }

        /// <summary>
        /// The baud rate to use when communicating with the remote end.
        /// </summary>
        uint BaudRate { get; set; }
    }
}
