using System;

namespace BriraDex.Power.Protocol.Core.V1.ArcCapture
{
    /// <summary>
    /// Arc detection for an output. Limit is unsigned while Count is a signed Int32, so comparisons
    /// between them need a cast. ArcDetected passes an ArcRecord for each detected arc.
    /// </summary>
    public interface IArcDetect
    {
        /// <summary>
        /// Get/Set the arc limit value.
        /// </summary>
        uint Limit { get; set; }

        /// <summary>
        /// Get the number of arcs
        /// </summary>
        Int32 Count { get; }

        /// <summary>
        /// Set the arc counter to 0.
        /// </summary>
        void ClearCount();

        /// <summary>
        /// Set the current level threshold above which an arc can occur.
        /// </summary>
        float Threshold { get; set; }

        /// <summary>
        /// Event Fired when an arc is detected with an ArcRecord returned.
        /// </summary>
        event Action<ArcRecord> ArcDetected;
    }
}
