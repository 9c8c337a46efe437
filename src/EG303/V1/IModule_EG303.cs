using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.EG303.V1
{
    /// <summary>
    /// The interface used by the EG303 module for non-standard tasks.
    /// </summary>
    public interface IModule_EG303 : IModule
    {
        /// <summary>
        /// Gets the temperature
        /// </summary>
        float Temperature { get; }

        /// <summary>
        /// Read-only value named V24; the same name appears on ISystem_HPEBeam.
        /// </summary>
        float V24 { get; }
    }
}
