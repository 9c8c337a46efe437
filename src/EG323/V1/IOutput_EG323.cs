using System;
using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.EG323.V1
{
    /// <summary>
    /// The interface used by the power outputs of the EG323.
    /// </summary>
    public interface IOutput_EG323 : IOutput, IPrimary, IWobble
    {
        /// <summary>
        /// Gets the flags associated with the output.
        /// </summary>
        EG323_OutputStatus OutputStatus { get; }

        /// <summary>
        /// Gets the output fault flags.
        /// </summary>
        EG323_FaultFlags Faults { get; }

        /// <summary>
        /// Gets the twelve calibration parameters; entries not read stay NaN.
        /// </summary>
        Single[] GetCalibration();

        /// <summary>
        /// Sets the calibration parameters and commits them to storage (EEPROM).
        /// </summary>
        /// <param name="calparams">The calibration parameters (NaN entries are left as they are).</param>
        void SetCalibration(float[] calparams);

        /// <summary>
        /// Sets the calibration parameters.
        /// </summary>
        /// <param name="calparams">The calibration parameters (NaN entries are left as they are).</param>
        /// <param name="CommitToStorage">Commitment to storage (EEPROM) flag.</param>
        void SetCalibration_WithStoreOption(float[] calparams, bool CommitToStorage);

        /// <summary>
        /// Sets the calibration to the new build defaults of the unit.
        /// </summary>
        void SetCalibrationNewBuildDefault();

        /// <summary>
        /// Reloads the calibration last committed to storage (flash).
        /// </summary>
        void SetCalibrationLoadFromFlash();
    }
}
