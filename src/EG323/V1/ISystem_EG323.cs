using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.EG323.V1
{
    /// <summary>
    /// The interface used to perform specific EG323 system level tasks.
    /// </summary>
    public interface ISystem_EG323 : ISystem, IUserMessage
    {
        /// <summary>
        /// Gets the flags associated with the unit.
        /// </summary>
        EG323_SystemStatus SystemStatus { get; }
    }
}
