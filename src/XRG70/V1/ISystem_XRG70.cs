using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.XRG70.V1
{
    /// <summary>
    /// The interface used to perform specific system level tasks.
    /// </summary>
    public interface ISystem_XRG70 : ISystem
    {
        /// <summary>
        /// Gets the flags associated with the unit.
        /// </summary>
        XRG70_SystemStatus SystemStatus { get; }

        /// <summary>
        /// Gets the current software version.
        /// </summary>
        string SoftwareVersion { get; }

        /// <summary>
        /// Reads a raw parameter from the unit, bypassing the polled values.
        /// </summary>
        string UserProtocol_GetString(string command, int timeout);

        /// <summary>
        /// Writes a raw parameter to the unit, bypassing the polled values.
        /// </summary>
        void UserProtocol_SetString(string command, string value, int timeout);
    }
}
