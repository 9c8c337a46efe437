/// <summary>
/// Beta Functions, subject to change
/// </summary>
namespace BriraDex.Power.Protocol.Core.V1.Fvc
{
    /// <summary>
    /// Fvc Interface for both primaary and the balance of the primary fvc telemtry readback that seperate but run in tandem.
    /// </summary>
    public interface IFvc
    {
        /// <summary>
        /// True or False if Fvc is on.
        /// </summary>
        /// <param name="on_off_state"></param>
        void Enable(bool on_off_state);

        /// <summary>
        /// Sets FVC mode controls algorithm used to adjust demand
        /// </summary>
        /// <param name="mode">
        /// MANUAL: Fixed FVC I_POWER Demand<br/>
        /// CLOSED_LOOP: Regulate V_MONITOR to track FVC_DEMAND<br/>
        /// CLOSED_LOOP_BALANCING: Adjust FVC_DEMAND to balance outputs<br/>
        /// TEST_FIXED: USER READY TEST PATTERN<br/>
        /// TEST_STEP: Sequencer runs factory test pattern<br/>
        /// TEST_RAMP: Slow increases to max FVC_DEMAND<br/>
        /// TEST_SINE: Sine test pattern<br/>
        /// </param>
        void SetFvcMode(Power.Protocol.Core.V1.Fvc.FvcMode mode);

        /// <summary>
        /// Gets current status of the FVC
        /// </summary>
        Power.Protocol.Core.V1.Fvc.FvcStatus FvcOutputStatus { get; }

        /// <summary>
        /// Loads specific test parameters into the machines buffer, before the changing the mode.
        /// </summary>
        /// <param name="userpattern"></param>
        void SetUserTestPattern(float[] userpattern);

        /// <summary>
        /// Demand per mode:<br/>
        /// MANUAL: I_POWER (mA)<br/>
        /// CLOSED_LOOP: V_MONITOR (V)<br/>
        /// CLOSED_LOOP_BALANCING: I_POWER (mA)<br/>
        /// TEST_FIXED: User Ready<br/>
        /// TEST_STEP: Factory Test<br/>
        /// TEST_RAMP: Factory Closed Pattern<br/>
        /// TEST_SINE: Factory Closed Pattern<br/>
        /// </summary>
        float DemandManual { get; set; }

        /// <summary>
        /// Actual demand the FVC algorithm is using currently, determined by manual, or automatic balancing
        /// </summary>
        float DemandActual { get; }

        /// <summary>
        /// Gets or sets ramp limit as percent per millisecond of full scale.<br/> 
        /// Where the fill scale is at the min and max possilbe primarty output.
        /// </summary>
        float RampLimit { get; set; }

        /// <summary>
        /// Gets current monitor voltage for the primary output
        /// </summary>
        float MonitorFvcPrimary { get; }

        /// <summary>
        /// Gets or sets input power value for balancing, this is the percentage of power split between ACCELERATOR and EXTRATOR only. SUPRESS is controlled by the primary setting.
        /// </summary>
        float MonitorFvcBalancing { get; set; }
    }
}
