namespace BriraDex.Power.Protocol.Keithley2000
{
    /// <summary>
    /// The interface used to perform specific system level tasks.
    /// </summary>
    public interface ISystem_Keithley2000
    {
        /// <summary>
        /// Gets the model string of the connected device.
        /// </summary>
        string SystemType { get; }

        /// <summary>
        /// Gets/sets the SCPI serial serialnumber.
        /// </summary>
        string SerialNumber { get; set; }

        /// <summary>
        /// Write a message on the Keithley screen when in -20dB mode.
        /// </summary>
        /// <param name="message">The message to write on the Keithley.</param>
        /// <param name="clear_after_ms">Time before the message is wipd from the screen.</param>
        void OnScreenMessage(string message, int clear_after_ms);

        /// <summary>
        /// Gets a string representation of the instrument.
        /// </summary>
        /// <returns>A string representation of the instrument.</returns>
        string ToString();
    }
}
