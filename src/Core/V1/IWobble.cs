namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// Adds Wobble capability to an Output. All commands for getting and setting wobble attributes are on this interface.
    /// Members in the interface will replace the primary set until turned off.
    /// </summary>
    public interface IWobble
    {
        /// <summary>
        /// Gets or sets wobble frequency of an Output
        /// </summary>
        float WobblerFrequency { get; set; }

        /// <summary>
        ///  Gets or sets wobble amplitude modulation (depth) of Output
        /// </summary>
        float WobblerDepth { get; set; }

        /// <summary>
        /// Gets state of wobble, when on temporary values are used instead of primary Output values
        /// </summary>
        bool WobblerEnabled { get; }
    }
}
