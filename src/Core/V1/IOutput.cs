namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// Common outputlogging interface.
    /// </summary>
    public interface IOutput
    {
        /// <summary>
        /// Gets the output name.
        /// </summary>
        string OutputName { get; }

        /// <summary>
        /// Gets the output classification.
        /// </summary>
        string Classification { get; }

        /// <summary>
        /// Gets the unit timestamp.
        /// </summary>
        double Timestamp { get; }

        /// <summary>
        /// Gets the Primary Units.
        /// </summary>
        string PrimaryUnits { get; }

        /// <summary>
        /// Gets the Secondary Units.
        /// </summary>
        string SecondaryUnits { get; }

        /// <summary>
        /// Gets the instance as a platform string.
        /// </summary>
        string ToString();

        /// <summary>
        /// Gets the comma separated value header suitable for
        /// writing to a file.
        /// </summary>
        /// <returns>Output CSV as string.</returns>
        string ToCsvHeader();

        /// <summary>
        /// Gets the comma separated value suitable for writing to a file.
        /// </summary>
        /// <returns>Output CSV as string.</returns>
        string ToCsv();
    }
}
