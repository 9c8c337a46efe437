/*
 * Integer codes that pick a calibration source or preset type.
 */
namespace BriraDex.Power.Protocol.Core.V1
{
    public enum CalibrationConstants : int
    {
        RESTORE_FROM_FLASH = 0,
        NEW_BUILD_DEFAULTS = 1,
        UNITY = 16,
        VOLTS = 32,
        PERCENT = 48,
    }
}
