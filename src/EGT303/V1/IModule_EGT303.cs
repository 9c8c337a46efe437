using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.EGT303.V1
{
    /// <summary>
    /// Adds ambient temperature and the 24 V rail reading to the common module information.
    /// </summary>
    public interface IModule_EGT303 : IModule
    {
        /// <summary>
        /// CAmbient temperature of the power supply
        /// </summary>
        float Temperature { get; }

        /// <summary>
        /// V (nominal 24.0)
        /// </summary>
        float V24 { get; }
    }
}
