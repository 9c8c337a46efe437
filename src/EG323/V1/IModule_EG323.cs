using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.EG323.V1
{
    /// <summary>
    /// The interface used by the EG323 Grounded and Floating modules for non-standard tasks.
    /// </summary>
    public interface IModule_EG323 : IModule
    {
        /// <summary>
        /// Gets the temperature in deg C
        /// </summary>
        float Temperature { get; }

        /// <summary>
        /// Gets the V24 measured on the module in Volt
        /// </summary>
        float V24 { get; }
    }
}
