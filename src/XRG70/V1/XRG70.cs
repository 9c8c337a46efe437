/*
 * Presents one XRG70 unit as a PowerSupply whose system, beam and filament views all point at
 * objects inside one internal composite, and a background UnitUpdateTask drives that composite.
 * The composite answers the task's probe and reads the unit once on connect. After that, each poll
 * reads status and monitors, pushes changed settings between reads, and re-reads demands on a
 * slower timer. Callbacks passed in at construction report each poll and any debug text. Open and
 * Close go through the task to the system object, which owns the serial link that both outputs
 * share.
 */
using System;
using System.Text;
using BriraDex.Power.Protocol.Core.V1;
using BriraDex.Power.Protocol.Core.Helpers;
using System.IO.Ports;

namespace BriraDex.Power.Protocol.XRG70.V1
{
    public class XRG70 : PowerSupply
    {
        /// <summary>
        /// These are the same objects as the composite's fields, seen only through their
        /// interfaces, so what callers set here is what the polling task syncs with the unit.
        /// </summary>
        public ISystem_XRG70 System { get; }
        public IBeam_XRG70 Beam { get; }
        public IFilament_XRG70 Filament { get; }

        // Private and Internal
        private Core.V1.UnitUpdateTask pollingEngine;
        private XRG70Unit_WithPollableInterface pollablePSU;

        public XRG70()
        {
            pollablePSU = new XRG70Unit_WithPollableInterface(onMonitorChange, onDebugMessage);
            System = pollablePSU.System_internal;       // both are getters only
            Beam = pollablePSU.Beam_internal;
            Filament = pollablePSU.Filament_internal;

            pollingEngine = new UnitUpdateTask(pollablePSU, onConnectionChange);
            // The task is started here before any port is given; Open later passes the port name
            // to it.
            pollingEngine.Start();
            pollingEngine.DebugMessage += onDebugMessage;
        }

        public override void Open(string port) { pollingEngine.Open(port); }
        public override void Close() { pollingEngine.Close(); }
        public override ConnectionStates ConnectionState { get { return pollingEngine.Connectionstate; } }

        #region ToString and CSV            
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(200);
            sb.Append(System.ToString() + "{");
            sb.Append(Beam.ToString() + "|");
            sb.Append(Filament.ToString());
            sb.Append("}");
            return sb.ToString();
        }
        public override string ToCsvHeader()
        {
            StringBuilder sb = new StringBuilder(200);
            sb.Append(base.ToCsvHeader());
            sb.Append(System.SystemStatus.ToCsvHeader() + ",");
            sb.Append(Beam.ToCsvHeader() + ",");
            sb.Append(Filament.ToCsvHeader());
            return sb.ToString();
        }
        public override string ToCsv()
        {
            StringBuilder sb = new StringBuilder(200);
            sb.Append(base.ToCsv());
            // No comma is added after the system status because its ToCsv already ends with one,
            // which keeps the columns in line with ToCsvHeader.
            sb.Append(System.SystemStatus.ToCsv());
            sb.Append(Beam.ToCsv() + ",");
            sb.Append(Filament.ToCsv());
            return sb.ToString();
        }
        #endregion
    }
    #region Unit Internal Composite Behavior
    // Composite of all long lived vars for this particular unit class
    // Behavior such as update cycles, initial communications.
    // Declare after Unit so that the interface names are known and can be assigned.
    internal class XRG70Unit_WithPollableInterface : IUnitControlForPollingTask
    {
        public XRG70System System_internal;
        public VoltageOutput_XRG70 Beam_internal;
        public CurrentOutput_XRG70 Filament_internal;
        private Action onMonitorChange;
        private Action<string> onDebugMessage;

        public XRG70Unit_WithPollableInterface() // Default Constructor
        {
            // Before this constructor runs, any vars declared and assigned will be run first
            // if interface assigned here, will null ref.
            System_internal = new XRG70System();                                        // Outer class for system and common methods
            // Both outputs are built on the system object's device, so all three talk over the one
            // connection opened by System_internal.Open.
            Beam_internal = new VoltageOutput_XRG70(System_internal.GetDevice(), "BEAM", "GROUNDED");     // Groups together assign of children outputs with outer class interface 
            Filament_internal = new CurrentOutput_XRG70(System_internal.GetDevice(), "FILAMENT", "FLOATING");
        }
        public XRG70Unit_WithPollableInterface(Action onMonitorChange, Action<string> onDebugMessage) : this() // Alternate constructor using default constructor
        {
            this.onMonitorChange = onMonitorChange;
            this.onDebugMessage = onDebugMessage;
        }

        // **********************

        int count = 0;
        /// <summary>
        /// Probe used by the polling task: it asks for the unit name with a timeout of 100 and
        /// accepts the unit only if the reply contains XRG70; any exception counts as no response.
        /// </summary>
        public Boolean CheckForUnitResponse()
        {
            string response;
            try
            {
                response = System_internal.UserProtocol_GetString("N", 100);
            }
            catch
            {
                return false;
            }
            return response.Contains("XRG70");
        }
        /// <summary>
        /// The system status must be read before the enable flags are seeded from it.
        /// GetPolledDemands must run before GetAllParams, because GetAllParams copies the actual
        /// demands just read into the intended demands, so intended values start equal to what the
        /// unit reports.
        /// </summary>
        public void Connect() 
        {
            System_internal.GetAllParams();
            onDebugMessage(System_internal.ToString());
            System_internal.GetSystemStatus();

            Beam_internal.GetPolledParams();
            Filament_internal.GetPolledParams();
            Beam_internal.GetPolledDemands();
            Beam_internal.GetAllParams();
            Beam_internal.enable.RefreshWith(System_internal.SystemStatus.HvEnable);
            Filament_internal.GetPolledDemands();
            Filament_internal.GetAllParams();
            Filament_internal.enable.RefreshWith(System_internal.SystemStatus.FilEnable);

            System_internal.UserProtocol_SetString("Y", "1", 200);  // Setting Remote ON
        }
        private readonly TimerExpiry timer_poll_low_freq = new TimerExpiry(500);
        /// <summary>
        /// The read-write check runs between each read so that settings changed by callers go out
        /// several times per cycle instead of once.
        /// </summary>
        public ConnectionStates Poll()
        {
            ConnectionStates retVal = ConnectionStates.Connected;
                        
            try 
            {
                System_internal.GetSystemStatus();
                CheckForAndSetAllOutputReadWriteParams();
                // Output status is rebuilt from the status word just read; the filament has no arc
                // or short flags, so false is passed for those.
                Beam_internal.outputStatus.RefreshWith(new XRG70_OutputStatus(System_internal.SystemStatus.HvEnable, System_internal.SystemStatus.HvOn, System_internal.SystemStatus.HvOvP, System_internal.SystemStatus.HvArc, System_internal.SystemStatus.HvShort));
                Beam_internal.GetPolledParams();
                CheckForAndSetAllOutputReadWriteParams();
                Filament_internal.GetPolledParams();
                CheckForAndSetAllOutputReadWriteParams();
                Filament_internal.outputStatus.RefreshWith(new XRG70_OutputStatus(System_internal.SystemStatus.FilEnable, System_internal.SystemStatus.FilOn, System_internal.SystemStatus.FilOC, false, false));                

                // Each expiry of the slower timer reads one output's demands, alternating between
                // them. The first expiry reads the beam (count 0 becomes 1), and the next reads
                // the filament (count becomes 2, then is set back to 0).
                if(timer_poll_low_freq.Expired)
                {
                    switch (count++)
                    {
                        case 0:
                            Beam_internal.GetPolledDemands();
                            break;
                        case 1:
                            Filament_internal.GetPolledDemands();
                            count = 0;
                            break;
                    }
                    timer_poll_low_freq.Reset();
                }
            }
            catch (BriraDex.Power.Protocol.Core.FennovanProtocol.TimeoutException te) 
            { 
                // A timeout reports AwaitingConnection so the task can go back to probing; other
                // errors are only logged and the state stays Connected.
                retVal = ConnectionStates.AwaitingConnection;
                onDebugMessage("Poll:" + te.Message);
                // Don't want to crash out of a thread as it would have to be re-started for a new connection attempt to ever happen.
            } 
            catch (BriraDex.Power.Protocol.Core.FennovanProtocol.ErrorException ee) 
            {
                onDebugMessage("Poll:" + ee.Message);
            }
            catch (Exception e)
            {
                onDebugMessage("Poll:" + e.Message); // On any other errors, log it and carry on.            
            }
                        
            // Called after every cycle, including ones that failed, so listeners hear about each
            // poll.
            onMonitorChange();
            return retVal;            
        }

        private void CheckForAndSetAllOutputReadWriteParams()
        {
            // The system goes first, so a pending reset command is handled before the output
            // settings.
            System_internal.CheckForAndSetReadWriteParams();
            Beam_internal.CheckForAndSetReadWriteParams();
            Filament_internal.CheckForAndSetReadWriteParams();
        }

        public void Open(string port) { System_internal.Open(port); }
        public void Close() { System_internal.Close(); }

    }
    #endregion
}
