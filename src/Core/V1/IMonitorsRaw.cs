namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// Interface providing interface to the raw monitor readings.
    /// </summary>
    public interface IMonitorsRaw
    {
        /// <summary>
        /// Gets a raw value representing the level of the primary monitor.
        /// </summary>
        float PrimaryMonitorRaw { get; }

        /// <summary>
        /// Gets a raw value representing the level of the secondary monitor.
        /// </summary>
        float SecondaryMonitorRaw { get; }
    }
}
