using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.XRG70.V1
{
    /// <summary>
    /// The interface used by the Filament of the XRG70.
    /// </summary>
    public interface IFilament_XRG70 : IOutput_XRG70, IPrimary, IMonitorsRaw
    {
        /// <summary>
        /// Gets/sets the primary standby demand value.
        /// </summary>
        float PrimaryDemandStandby { get; set; }

        /// <summary>
        /// Gets the primary standby demand actual value.
        /// </summary>
        float PrimaryDemandStandbyActual { get; }
    }
}
