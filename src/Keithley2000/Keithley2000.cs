/*
 * Wraps a Keithley 2000 meter as a PowerSupply whose state a background polling task keeps
 * current. Keithley2000 builds an internal adapter that owns the system and meter objects. It
 * exposes those two objects as System and Input, and hands the adapter to UnitUpdateTask, which
 * drives it through the IUnitControlForPollingTask methods. Open and Close only pass through to
 * the polling task, and the adapter reaches the port through the system object. Each poll reads a
 * fresh measurement, then writes any settings the user changed, then raises the monitor-change
 * callback.
 */
using BriraDex.Power.Protocol.Core;
using BriraDex.Power.Protocol.Core.V1;
using System;
using System.Linq;
using System.Text;

namespace BriraDex.Power.Protocol.Keithley2000 {
    public class Keithley2000 : PowerSupply {
        public ISystem_Keithley2000 System;
        public IInput_Keithley2000 Input;

        UnitUpdateTask pollingEngine;
        Keithley2000_WithPollableInterface pollablePSU;

        public Keithley2000() {
            // The adapter is built first because System and Input are taken from it, so user reads
            // and writes act on the same parameter objects the polling task refreshes and sends.
            pollablePSU = new Keithley2000_WithPollableInterface(onMonitorChange, onDebugMessage);
            System = pollablePSU.System_internal;
            Input = pollablePSU.Input_internal;
            pollingEngine = new UnitUpdateTask(pollablePSU, onConnectionChange);

            pollingEngine.Start();
            pollingEngine.DebugMessage += onDebugMessage;

        }

        

        public override void Open(string port) {
            pollingEngine.Open(port);
        }

        public override void Close() {
            pollingEngine.Close();
        }

        
        public override string ToString() {
            return System.ToString() + " " + Input.ToString();
        }

        public override string ToCsvHeader() {
            return base.ToCsvHeader() + "sample,units,range";
        }

        /// <summary>
        /// The row is the base CSV fields followed by the meter's ToString text: the reading, the
        /// SI-formatted reading with its unit, and the range.
        /// </summary>
        public override string ToCsv() {
            StringBuilder stringBuilder = new StringBuilder(200);
            stringBuilder.Append(base.ToCsv());
            stringBuilder.Append(Input.ToString());
            return stringBuilder.ToString();
        }

        public override ConnectionStates ConnectionState {
            get {
                return pollingEngine.Connectionstate;
            }
        }
    }



    //This class links the parameters and devices to the polling engine, it is not available to the user directly
    internal class Keithley2000_WithPollableInterface : IUnitControlForPollingTask {
        public Keithley2000System System_internal;
        public Keithley2000Meter Input_internal;

        System.Action onMonitorChange;
        System.Action<String> onDebugMessage;

        public Keithley2000_WithPollableInterface() {
            System_internal = new Keithley2000System();
            // The meter gets the system's Device container instead of creating its own, so both
            // share one protocol and only the system object may open or close the port.
            Input_internal = new Keithley2000Meter(System_internal.GetDevice());
        }

        public Keithley2000_WithPollableInterface(Action onMonitorChange, Action<string> onDebugMessage) : this() {
            this.onMonitorChange = onMonitorChange;
            this.onDebugMessage = onDebugMessage;
        }

        /// <summary>
        /// Returns true only once GetSystemType has accepted an identity reply containing KEITHLEY;
        /// until then SystemType holds its initial value and this returns false.
        /// </summary>
        public bool CheckForUnitResponse() {
            System_internal.GetSystemType();

            if (System_internal.SystemType.Contains("KEITHLEY")) {
                return true;
            }
            else {
                return false;
            }
        }

        public void Connect() {
            // Continuous triggering is switched off first so GetResult does not toggle it around
            // every :READ; then the display text is hidden, all settings are read back and a first
            // measurement is taken.
            System_internal.ContinuousMode(false);
            System_internal.HideMessage();
            Input_internal.GetAllParams();
            ReadBackChangingReadOnlyParameters();
            onDebugMessage(System_internal.ToString());
        }

        private void ReadBackChangingReadOnlyParameters() {
            Input_internal.GetMeasurment();
        }

        private void CheckForAndSetAllOutputReadWriteParams() {
            System_internal.CheckForAndSetReadWriteParams();
            Input_internal.CheckForAndSetReadWriteParams();
        }

        /// <summary>
        /// Reads first and writes second. A timeout moves the state to AwaitingConnection, any
        /// other failure is only logged and leaves the state Connected, and onMonitorChange runs in
        /// every case.
        /// </summary>
        public ConnectionStates Poll() {
            ConnectionStates next_connected_state = ConnectionStates.Connected;
            try {
                ReadBackChangingReadOnlyParameters();
                CheckForAndSetAllOutputReadWriteParams();
            }
            catch (FennovanProtocol.TimeoutException ex) {
                next_connected_state = ConnectionStates.AwaitingConnection;
                onDebugMessage("Poll:" + ex.Message);
            }
            catch (FennovanProtocol.ErrorException ex) {
                onDebugMessage("Poll:" + ex.Message);                
            }
            catch (Exception ex) {
                onDebugMessage("Poll:" + ex.Message);                
            }
            onMonitorChange();
            return next_connected_state;
        }

        public void Open(string port) {
            System_internal.Open(port);
        }

        public void Close() {
            System_internal.Close();
        }

    }
}
