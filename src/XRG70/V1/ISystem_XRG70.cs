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
    }
}
