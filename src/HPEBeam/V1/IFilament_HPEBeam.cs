using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.HPEBeam.V1
{
    /// <summary>
    /// The interface used by the Filament of the HPEBeam module.
    /// </summary>
    public interface IFilament_HPEBeam : IOutput, IPrimary
    {
        /// <summary>
        /// Gets the flags associated with the filament.
        /// </summary>
        HPEBeam_OutputStatus OutputStatus { get; }

        /// <summary>
        /// Gets the fault flags associated with the filament.
        /// </summary>
        HPEBeam_FilamentFault OutputFault { get; }

        /// <summary>
        /// Gets/sets the fault trip mask associated with the filament.
        /// </summary>
        HPEBeam_FilamentFault OutputTripMask { get; set; }

        /// <summary>
        /// Gets the temperature.
        /// </summary>
        float Temperature { get; }
    }
}
