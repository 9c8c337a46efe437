using BriraDex.Power.Protocol.Core.V1;
using System;

namespace BriraDex.Power.Protocol.EG303.V1
{
    /// <summary>
    /// The interface used to perform specific system level tasks.
    /// </summary>
    public interface ISystem_EG303 : ISystem, IUserMessage
    {
        /// <summary>
        /// Gets the flags associated with the unit.
        /// </summary>
        EG303_SystemStatus SystemStatus { get; }

        /// <summary>
        /// Enables automatic periodic polling of the EG303. Polling the EG303 simplifies usage by eliminating
        /// the application requirements to call the FetchStatus() function. When polling is enabled, the EG303
        /// is polled periodically. When disabled, the application must call FetchStatus() at the desired polling
        /// rate to achieve the same results.
        /// </summary>
        void EnablePolling(Boolean poll_state);
    }
}
