using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.EGT303.V1
{
    /// <summary>
    /// Combines the common system members with user messaging. EnablePolling turns the readback
    /// polling on or off.
    /// </summary>
    public interface ISystem_EGT303 : ISystem, IUserMessage
    {
        /// <summary>
        /// Gets current system status
        /// </summary>
        EGT303_SystemStatus SystemStatus { get; }

        /// <summary>
        /// Specifically for the milPS on/off (true/false) state, primarily momentary for initial lower level testing, can be used in testmode for overall system speed checking and overhead.
        /// </summary>
        /// <param name="poll_state"></param>
        void EnablePolling(bool poll_state);
    }
}
