using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.EGT303.V1
{
    public interface IOutput_EGT303 : IOutput, IPrimary, IWobble
    {
        /// <summary>
        /// Gets current status of the output for EGT303
        /// </summary>
        EGT303_OutputStatus OutputStatus { get; }

        /// <summary>
        /// Gets all faults triggered on EGT303, faults will halt output
        /// </summary>
        EGT303_FaultFlags Faults { get; }

        /// <summary>
        /// Returns the calibration parameters as a float array in the form
        /// SetCalibration_WithStoreOption accepts.
        /// </summary>
        float[] GetCalibration();

        void SetCalibration_WithStoreOption(float[] CalParameters, bool CommitToStorage);

        /// <summary>
        /// CommitToStorage has the same meaning as in SetCalibration_WithStoreOption.
        /// </summary>
        void SetCalToConstant(CalibrationConstants type, bool CommitToStorage);
    }
}
