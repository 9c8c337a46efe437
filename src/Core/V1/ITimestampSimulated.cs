namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// Interface to allow for reading a simulated timestamp value.
    /// </summary>
    internal interface ITimestampSimulated
    {
        /// <summary>
        /// Gets the timestamp value.
        /// </summary>
        double GetTimestamp();
    }
}
