using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.G703.V1
{
    /// <summary>
    /// Warnings, Faults and the trip masks share one flag type, so a given flag means the same
    /// condition in each. TripMask is the requested setting. TripMaskActual is what the supply
    /// evaluates, so compare the two to confirm a write took effect.
    /// </summary>
    public interface IOutput_G703 : IOutput, IPrimary, IWobble
    {
        /// <summary>
        /// Primary demand setpoint for current operating mode
        /// </summary>
        float PrimaryDemandSetpoint { get; }

        /// <summary>
        /// Gets current status of the output for the g703, differnt from all others where there are the same only two states but many combinations.
        /// </summary>
        G703_OutputStatus OutputStatus { get; }

        /// <summary>
        /// Gets all current warnings for the G703, these are displayed on the front panel and trigger cues.
        /// </summary>
        G703_FaultWarningFlags Warnings { get; }

        /// <summary>
        /// Gets all current faults for the G703, these are displayed on the front panel and trigger cues, also halt the power supply.
        /// </summary>
        G703_FaultWarningFlags Faults { get; }

        /// <summary>
        /// Gets or sets a trip mask to define a warning or fault as endury trip durring a glow mode.if true warning will not turn off power, but where glow will be disabled
        /// </summary>
        G703_FaultWarningFlags TripMask { get; set; }

        /// <summary>
        /// Gets actual state of the trip mask the G703 will use in evaluating
        /// </summary>
        G703_FaultWarningFlags TripMaskActual { get; }
    }
}
