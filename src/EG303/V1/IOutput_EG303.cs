using BriraDex.Power.Protocol.Core.V1;
using System;

namespace BriraDex.Power.Protocol.EG303.V1
{
    /// <summary>
    /// The interface used by the power output of the EG303.
    /// </summary>
    public interface IOutput_EG303 : IOutput, IPrimary, IWobble
    {
        /// <summary>
        /// Gets the flags associated with the output.
        /// </summary>
        EG303_OutputStatus OutputStatus { get; }

        /// <summary>
        /// Gets the output fault flags.
        /// </summary>
        EG303_FaultFlags Faults { get; }

        /// <summary>
        /// Gets the inverter calibration parameters.
        /// </summary>
        new Single[] GetCalibration();

        /// <summary>
        /// Sets the output control with calibration parameters.
        /// <param name="CalParameters">The calibration parameters.</param>
        /// <param name="CommitToStorage">Commitment to storage (EEPROM) flag.</param>
        /// </summary>
        void SetCalibration_WithStoreOption(float[] CalParameters, bool CommitToStorage);

        /// <summary>
        /// Sets the output control to given constant calibration parameters.
        /// </summary>
        /// <param name="type">Constant parameter to use.</param>
        /// <param name="CommitToStorage">Commitment to storage (EEPROM) flag.</param>
        void SetCalToConstant(CalibrationConstants type, bool CommitToStorage);
    }
}
