namespace BriraDex.Power.Protocol.Keithley2000
{
    /// <summary>
    /// Values for the Keithley mode.
    /// </summary>
    public enum MeterMode
    {
        /// <summary>
        /// Mode is not yet set.
        /// </summary>
        Unset,

        /// <summary>
        /// Voltage meter mode.
        /// </summary>
        Volts,

        /// <summary>
        /// Current meter mode.
        /// </summary>
        Amps,

        /// <summary>
        /// -20dB meter mode.
        /// </summary>
        Noise_dB
    }
}
