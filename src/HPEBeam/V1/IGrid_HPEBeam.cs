using BriraDex.Power.Protocol.Core.V1;
using System;

namespace BriraDex.Power.Protocol.HPEBeam.V1
{
    /// <summary>
    /// The interface used by the Grids of the HPEBeam module.
    /// </summary>
    public interface IGrid_HPEBeam : IOutput
    {
        /// <summary>
        /// Gets the flags associated with the grid.
        /// </summary>
        HPEBeam_OutputStatus OutputStatus { get; }

        /// <summary>
        /// Gets the fault flags associated with the grid.
        /// </summary>
        HPEBeam_GridFault OutputFault { get; }

        /// <summary>
        /// Gets/sets the fault trip mask associated with the grid.
        /// </summary>
        HPEBeam_GridFault OutputTripMask { get; set; }

        /// <summary>
        /// Gets/sets whether the output is enabled.
        /// </summary>
        Boolean Enable { get; set; }

        /// <summary>
        /// Gets the temperature.
        /// </summary>
        float Temperature { get; }

        /// <summary>
        /// Gets the primary monitor value.
        /// </summary>
        float PrimaryMonitor { get; }

        /// <summary>
        /// Gets/sets the Blank Time value.
        /// </summary>
        float BlankTime { get; set; }

        /// <summary>
        /// Gets the Blank Time value.
        /// </summary>
        float GetBlankTime();
    }
}
