using BriraDex.Power.Protocol.Core.V1;
using System.Collections.Generic;

namespace BriraDex.Power.Protocol.G703.V1
{
    /// <summary>
    /// Watchdog takes 0.05 to 6553.5 seconds and has effect only while FAULT_WATCHDOG is enabled.
    /// DemandFan is a percentage from 0 to 100.
    /// </summary>
    public interface ISystem_G703 : ISystem
    {
        /// <summary>
        /// Gets system status for the G703 power supply
        /// </summary>
        G703_SystemStatus SystemStatus { get; }

        /// <summary>
        /// Gets module version information for child modules of System
        /// </summary>
        IReadOnlyList<ModuleVersion> ModuleVersions { get; }

        /// <summary>
        /// Gets sensors values for the the system
        /// </summary>
        IReadOnlyList<SensorReading> InternalSensors { get; }

        /// <summary>
        /// Gets or sets G703 system watchdog. FAULT_WATCHDOG must be enabled for this feature to function. Timeout Range: 0.05 to 6553.5 sec. Resolution 0.1 mSec
        /// </summary>
        float Watchdog { get; set; }

        /// <summary>
        /// Gets or sets manual fan setting percentage. Value ranges from 0% to 100%
        /// </summary>
        float DemandFan { get; set; }

    }
}
