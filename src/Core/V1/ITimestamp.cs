namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// Interface to allow for injecting a timestamp value.
    /// </summary>
    public interface ITimestamp
    {
        /// <summary>
        /// Sets the timestamp value to the given timestamp.
        /// </summary>
        void SetTimestamp(double timestamp);
    }
}
