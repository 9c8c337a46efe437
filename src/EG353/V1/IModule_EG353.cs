using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.EG353.V1
{
    /// <summary>
    /// The interface used by the EG353 module for non-standard tasks.
    /// </summary>
    public interface IModule_EG353 : IModule
    {
        /// <summary>
        /// Gets the temperature
        /// </summary>
        float Temperature { get; }

        /// <summary>
        /// Gets the 24 V supply reading.
        /// </summary>
        float V24 { get; }
    }
}
