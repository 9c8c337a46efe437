using BriraDex.Power.Protocol.Core.V1;
using System;

namespace BriraDex.Power.Protocol.EG353.V1
{
    /// <summary>
    /// The interface used to perform specific system level tasks.
    /// </summary>
    public interface ISystem_EG353 : ISystem, IUserMessage
    {
        /// <summary>
        /// Gets the flags associated with the unit.
        /// </summary>
        EG353_SystemStatus SystemStatus { get; }

        /// <summary>
        /// Enables automatic periodic polling of the EG353. When disabled, only queued settings and
        /// commands are sent, so the application can talk to the unit directly.
        /// </summary>
        void EnablePolling(Boolean poll_state);
    }
}
