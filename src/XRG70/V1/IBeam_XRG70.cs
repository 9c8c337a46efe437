using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.XRG70.V1
{
    /// <summary>
    /// The interface used by the Beam of the XRG70.
    /// </summary>
    public interface IBeam_XRG70 : IOutput_XRG70, IPrimary, IMonitorsRaw
    {
        /// <summary>
        /// Gets/sets the secondary demand value.
        /// </summary>
        float SecondaryDemand { get; set; }

        /// <summary>
        /// Gets the current secondary demand value.
        /// </summary>
        float SecondaryDemandActual { get; }

        /// <summary>
        /// Gets the positive limit value (150% value).
        /// </summary>
        float SecondaryDemandMaxPos { get; }

        /// <summary>
        /// Gets the negative limit value (150% value).
        /// </summary>
        float SecondaryDemandMaxNeg { get; }
    }
}
