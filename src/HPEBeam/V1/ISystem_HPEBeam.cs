using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.HPEBeam.V1
{
    /// <summary>
    /// The interface used to perform specific system level tasks.
    /// </summary>
    public interface ISystem_HPEBeam : ISystem, IUserMessage
    {
        /// <summary>
        /// Gets the flags associated with the unit.
        /// </summary>
        HPEBeam_SystemStatus SystemStatus { get; }

        /// <summary>
        /// Gets the module's interface type.
        /// </summary>
        uint InterfaceType { get; }

        /// <summary>
        /// The supply current
        /// </summary>
        float SupplyCurrent { get; }

        /// <summary>
        /// V15 supply current.
        /// </summary>
        float V15 { get; }

        /// <summary>
        /// V24 Current
        /// </summary>
        float V24 { get; }

        /// <summary>
        /// Current runtime in hours.
        /// </summary>
        uint HoursRun { get; }

        /// <summary>
        /// Requests the Serial number from the instrument.
        /// </summary>
        void GetSerialNumber();

        /// <summary>
        /// Requests the service mode from the instrument.
        /// </summary>
        void GetServiceMode();

        /// <summary>
        /// Gets the current Software Version.
        /// </summary>
        string SoftwareVersion { get; }

        /// <summary>
        /// Gets the current Hardware Version.
        /// </summary>
        uint HWVersion { get; }

        /// <summary>
        /// Gets the Profibus unit Address.
        /// </summary>
        uint ProfibusAddress { get; }

        /// <summary>
        /// Plugin ID.
        /// </summary>
        uint PluginID { get; }

        /// <summary>
        /// Gets the board temperature.
        /// </summary>
        float Temperature { get; }
    }
}
