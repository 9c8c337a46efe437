using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.EG353.V1
{
    /// <summary>
    /// The interface used by the power output of the EG353.
    /// </summary>
    public interface IOutput_EG353 : IOutput, IPrimary, IWobble
    {
        /// <summary>
        /// Gets the flags associated with the output.
        /// </summary>
        EG353_OutputStatus OutputStatus { get; }

        /// <summary>
        /// Gets the output fault flags.
        /// </summary>
        EG353_FaultFlags Faults { get; }
    }
}
