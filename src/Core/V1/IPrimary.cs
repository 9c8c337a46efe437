namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// The indicates an output with a "Primary" Demand.
    /// </summary>
    public interface IPrimary
    {
        /// <summary>
        /// Gets/sets whether the output is enabled.
        /// </summary>
        bool Enable { get; set; }

        /// <summary>
        /// Gets/sets the primary demand value.
        /// </summary>
        float PrimaryDemand { get; set; }

        /// <summary>
        /// Gets the primary demand actual value.
        /// </summary>
        float PrimaryDemandActual { get; }

        /// <summary>
        /// Gets the positive limit value (150% value).
        /// </summary>
        float PrimaryDemandMaxPos { get; }

        /// <summary>
        /// Gets the negative limit value (150% value).
        /// </summary>
        float PrimaryDemandMaxNeg { get; }

        /// <summary>
        /// Gets/sets the primary direction (ramp) slew rate.
        /// </summary>
        float PrimarySlewRate { get; set; }

        /// <summary>
        /// Gets the primary monitor value.
        /// </summary>
        float PrimaryMonitor { get; }

        /// <summary>
        /// Gets the secondary monitor value.
        /// </summary>
        float SecondaryMonitor { get; }
    }
}
