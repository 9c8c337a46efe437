using System;

namespace BriraDex.Power.Protocol.Keithley2000
{
    /// <summary>
    /// The interface used by the Keithley 2000 meter input.
    /// </summary>
    public interface IInput_Keithley2000
    {
        /// <summary>
        /// Gets the instantaneous measurment value.
        /// </summary>
        Double Measurment { get; }

        /// <summary>
        /// Gets/sets the Keithley mode.
        /// </summary>
        MeterMode Mode { get; set; }

        /// <summary>
        /// Gets/sets the Keithley range (voltage mode).
        /// </summary>
        Double RangeVolts { get; set; }

        /// <summary>
        /// Gets/sets the Keithley range (current mode).
        /// </summary>
        Double RangeAmps { get; set; }

        /// <summary>
        /// The noise level dB of the Keithley when extracting in -20dB Mode for volts.
        /// </summary>
        Double RangeNoise_dB { get; set; }

        /// <summary>
        /// Gets the instantaneous timestamp.
        /// </summary>
        Double Timestamp { get; }
    }
}
