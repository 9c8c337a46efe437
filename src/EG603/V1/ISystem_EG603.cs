using BriraDex.Power.Protocol.Core.V1;
using System.Collections.Generic;

namespace BriraDex.Power.Protocol.EG603.V1
{
    /// <summary>
    /// The interface used to perform specific system level tasks.
    /// </summary>
    public interface ISystem_EG603 : ISystem
    {
        /// <summary>
        /// Gets the flags associated with the unit.
        /// </summary>
        EG603_SystemStatus SystemStatus { get; }

        /// <summary>
        /// Gets the modules versions.
        /// </summary>
        IEnumerable<ModuleVersion> ModuleVersions { get; }

        /// <summary>
        /// Gets the internal sensors list.
        /// </summary>
        IEnumerable<SensorReading> InternalSensors { get; }
    }
}
