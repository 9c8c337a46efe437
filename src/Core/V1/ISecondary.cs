namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// The indicates an output with a "Secondary" Demand.
    /// </summary>
    public interface ISecondary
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

        /// <summary>
        /// Gets/sets the secondary direction (ramp) slew rate.
        /// </summary>
        float SecondarySlewRate { get; set; }
    }
}
