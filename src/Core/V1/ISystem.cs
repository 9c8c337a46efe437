namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// The interface used to perform specific system level tasks.
    /// </summary>
    public interface ISystem
    {
        /// <summary>
        /// Gets the model string of the connected device.
        /// </summary>
        string SystemType { get; }

        /// <summary>
        /// Gets/sets the serial serialnumber.
        /// </summary>
        string SerialNumber { get; set; }

        /// <summary>
        /// Gets/sets the service mode value (aka Maintenance mode).
        /// </summary>
        string ServiceMode { get; set; }

        /// <summary>
        /// Clears any faults flags in the output.
        /// </summary>
        void ClearAllOutputFaultFlags();

        /// <summary>
        /// Resets both system and output controller (ASIC).
        /// </summary>
        void ResetOutputs();

        /// <summary>
        /// Resets the device and restarts any applications.
        /// </summary>
        void Reboot();

        /// <summary>
        /// Gets a string representation of the unit.
        /// </summary>
        /// <returns>A string representation of the unit.</returns>
        string ToString();
    }
}
