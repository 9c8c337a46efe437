using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.XRG70.V1
{
    /// <summary>
    /// The interface used by the power output of the XRG70.
    /// </summary>
    public interface IOutput_XRG70 : IOutput, IPrimary, IMonitorsRaw
    {
        /// <summary>
        /// Gets the flags associated with the output.
        /// </summary>
        XRG70_OutputStatus OutputStatus { get; }
    }
}
