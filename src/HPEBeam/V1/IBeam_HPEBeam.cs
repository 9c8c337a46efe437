using BriraDex.Power.Protocol.Core.V1;
using System;

namespace BriraDex.Power.Protocol.HPEBeam.V1
{
    /// <summary>
    /// The interface used by the Beam of the HPEBeam module.
    /// </summary>
    public interface IBeam_HPEBeam : IOutput, IPrimary, ISecondary
    {
        /// <summary>
        /// Gets the flags associated with the beam.
        /// </summary>
        HPEBeam_OutputStatus OutputStatus { get; }

        /// <summary>
        /// Gets the fault flags associated with the Beam.
        /// </summary>
        HPEBeam_BeamFault OutputFault { get; }

        /// <summary>
        /// Gets/sets the fault trip mask associated with the Beam.
        /// </summary>
        HPEBeam_BeamFault OutputTripMask { get; set; }

        /// <summary>
        /// Gets/sets the range for the Secondary demand.
        /// </summary>
        Boolean Range { get; set; }

        /// <summary>
        /// Gets the trip count value.
        /// </summary>
        uint TripCounter { get; }

        /// <summary>
        /// Gets the temperature.
        /// </summary>
        float Temperature { get; }

        /// <summary>
        /// Gets/sets the secondary limit value (150% value).
        /// </summary>
        float SecondaryDemandLimit { get; set; }

        /// <summary>
        /// Gets a value indicating whether the Open Loop Control is active.
        /// </summary>
        Boolean OpenLoopControl { get; }

        /// <summary>
        /// Gets/sets the Open-Loop Control Compensation values.
        /// </summary>
        uint Compensation { get; set; }

        /// <summary>
        /// Gets/sets the Arc Limit value, requires Reset()
        /// </summary>
        uint ArcLimit { get; set; }

        /// <summary>
        /// Gets the Arc Limit Value.
        /// </summary>
        uint GetArcLimit();

        /// <summary>
        /// Gets/sets the Arc Period value, requires Reset().
        /// </summary>
        float ArcPeriod { get; set; }

        /// <summary>
        /// Gets the Arc Period value.
        /// </summary>
        float GetArcPeriod();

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
