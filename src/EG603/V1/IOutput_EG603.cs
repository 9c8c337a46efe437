using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.EG603.V1
{
    /// <summary>
    /// The interface used by the power output of the EG603.
    /// </summary>
    public interface IOutput_EG603 : IOutput, IPrimary, IWobble
    {
        /// <summary>
        /// Gets the flags associated with the output.
        /// </summary>
        EG603_OutputStatus OutputStatus { get; }

        /// <summary>
        /// Gets the output fault flags.
        /// </summary>
        EG603_FaultWarningFlags Faults { get; }
    }
}
