namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// Enumeration for accessing the current state of the COMM stream.
    /// </summary>
    public enum ConnectionStates
    {
        /// <summary>
        /// Not Connected.
        /// </summary>
        Disconnected = 0,

        /// <summary>
        /// Waiting for connecting.
        /// </summary>
        AwaitingConnection,

        /// <summary>
        /// Actively Connecting.
        /// </summary>
        Connecting,

        /// <summary>
        /// Connected
        /// </summary>
        Connected
    }
}
