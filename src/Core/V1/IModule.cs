namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// Starting with handshake identification string the modules and submodules are the only devices with fixed firmware versions
    /// and fixed variants by the factory for standardization, however the end user has the ability to custom set the name.
    /// </summary>
    public interface IModule
    {
        /// <summary>
        /// Gets software version for either module itself or one of the child submodules. Firmware authority on whether module or submodule.
        /// </summary>
        string SoftwareVersion { get; }

        /// <summary>
        /// Gets variant configuration number associated with module or child submodules.
        /// </summary>
        uint Variant { get; }

        /// <summary>
        /// String formatted for human readable
        /// </summary>
        string ToString();
        /// <summary>
        /// String foratted as CSV for data capture
        /// </summary>
        string ToCsv();
        /// <summary>
        /// String for the matching header of the values captured in ToCsv()
        /// </summary>
        string ToCsvHeader();
    }
}
