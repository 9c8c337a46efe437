namespace BriraDex.Power.Protocol.Core.V1.Fvc
{
    /// <summary>
    /// Values for the FVC mode.
    /// </summary>
    public enum FvcMode
    {
        /// <summary>
        /// External Control mode.
        /// </summary>
        EXTERNAL = 0,

        /// <summary>
        /// FVC Controlled mode.
        /// </summary>
        MANUAL = 1,

        /// <summary>
        /// FVC in diagnostic Test Pattern mode.
        /// </summary>
        TESTPATTERN = 2
    }
}
