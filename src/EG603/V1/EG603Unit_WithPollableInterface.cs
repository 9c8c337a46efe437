/*
 * Adapts the EG603 system and its five outputs to the IUnitControlForPollingTask calls made by the
 * polling task. CheckForUnitResponse identifies the device, and Connect does a full read of
 * settings and live values. Each Poll reads the changing values, pushes any changed settings and
 * returns a connection state. All outputs use the system's device, and the two callbacks carry
 * monitor updates and debug text up to EG603.
 */
using BriraDex.Power.Protocol.Core.V1;

using System;
using System.Threading;

namespace BriraDex.Power.Protocol.EG603.V1
{
    // class that bridges from channel-talking to EG603 specific API
    internal class EG603Unit_WithPollableInterface : IUnitControlForPollingTask
    {

        public EG603System System_internal;
        public VoltageOutput_EG603 Accelerator_internal;
        public VoltageOutput_EG603 Extractor_internal;
        public VoltageOutput_EG603 Suppressor_internal;
        public VoltageOutput_EG603 Focus_internal;
        public CurrentOutput_EG603 Filament_internal;

        // to hook up with monitor lists
        private Action onMonitorChange;
        private Action<String> onDebugMessage;
        public EG603Unit_WithPollableInterface()
        {
            System_internal = new EG603System();
            // All five outputs get their device from System_internal, so they share its
            // connection. Filament is the only current-controlled output.
            Accelerator_internal = new VoltageOutput_EG603(System_internal.GetDevice(), "B", "ACCELERATOR", "GROUNDED");
            Extractor_internal = new VoltageOutput_EG603(System_internal.GetDevice(), "E", "EXTRACTOR", "FLOATING");
            Suppressor_internal = new VoltageOutput_EG603(System_internal.GetDevice(), "S", "SUPPRESSOR", "FLOATING");
            Focus_internal = new VoltageOutput_EG603(System_internal.GetDevice(), "F", "FOCUS", "FLOATING");
            Filament_internal = new CurrentOutput_EG603(System_internal.GetDevice(), "H", "FILAMENT", "FLOATING");
        }

        /// <summary>
        /// Chains to the parameterless constructor so the system and outputs exist before the
        /// callbacks are stored. Connect and Poll call both callbacks, so the polling task needs an
        /// instance built with this constructor.
        /// </summary>
        public EG603Unit_WithPollableInterface(Action onMonitorChange, Action<String> onDebugMessage) : this()
        {
            this.onMonitorChange = onMonitorChange;
            this.onDebugMessage = onDebugMessage;
        }

        public bool CheckForUnitResponse()
        {
            System_internal.GetSystemType();
            // Any type string containing G603 counts as a response, and every string containing
            // EG603 also contains G603.
            if (System_internal.SystemType.Contains("G603") || System_internal.SystemType.Contains("EG603"))
                return true;
            else return false;
        }

        // hook this to point or points where you require the commands necessary for a connect event to happen, and code any other event you wish.
        public void Connect()
        {
            // Settings are read before the live values, so the debug line and the first poll start
            // from the device's current settings. Exceptions here are not caught and go back to
            // the caller.
            System_internal.GetAllParams();
            GetAllOutputParams();
            System_internal.GetModuleVersion();
            onDebugMessage(System_internal.ToString());

            ReadBackChangingReadOnlyParameters();
        }

        private void ReadBackChangingReadOnlyParameters()
        {
            // For each output the order is actual demand, status, faults, primary monitor, then
            // secondary monitor. If a read throws part-way, the later values stay stale until the
            // next poll.
            System_internal.GetSystemStatus();
            System_internal.GetInternalSensors();
            Accelerator_internal.GetPActual();
            Accelerator_internal.GetOutputStatus();
            Accelerator_internal.GetFaults();
            Accelerator_internal.GetPMonitor();
            Accelerator_internal.GetSMonitor();

            Extractor_internal.GetPActual();
            Extractor_internal.GetOutputStatus();
            Extractor_internal.GetFaults();
            Extractor_internal.GetPMonitor();
            Extractor_internal.GetSMonitor();

            Suppressor_internal.GetPActual();
            Suppressor_internal.GetOutputStatus();
            Suppressor_internal.GetFaults();
            Suppressor_internal.GetPMonitor();
            Suppressor_internal.GetSMonitor();

            Focus_internal.GetPActual();
            Focus_internal.GetOutputStatus();
            Focus_internal.GetFaults();
            Focus_internal.GetPMonitor();
            Focus_internal.GetSMonitor();

            Filament_internal.GetPActual();
            Filament_internal.GetOutputStatus();
            Filament_internal.GetFaults();
            Filament_internal.GetPMonitor();
            Filament_internal.GetSMonitor();
        }


        // hook this up to points where ou require connection events to be detected and acted upon
        public ConnectionStates Poll()
        {
            // The state stays Connected unless a timeout sets AwaitingConnection or a forced
            // disconnect sets Connecting. Other errors are only logged, and onMonitorChange still
            // fires after any caught exception.
            ConnectionStates cs = ConnectionStates.Connected;
            //Poll the actual device.
            if (System_internal.PollingState)
            {
                // catch any exceptions for comms not working.
                try
                {
                    // read back status and monitors
                    ReadBackChangingReadOnlyParameters();

                    // check any read/write param in system or output and set it
                    CheckForAndSetAllOutputReadWriteParams();

                    if (System_internal.ForceDisconnect)
                    {
                        // The flag is cleared here so one request causes only one reconnect. If an
                        // earlier step throws, this check is skipped and the flag waits for a
                        // later poll.
                        System_internal.ForceDisconnect = false;
                        cs = ConnectionStates.Connecting;
                    }
                }
                //taxonomy exception response
                catch (Core.FennovanProtocol.TimeoutException e)
                {
                    // Only the protocol's own TimeoutException drops the link to
                    // AwaitingConnection. This is not System.TimeoutException.
                    cs = ConnectionStates.AwaitingConnection;
                    onDebugMessage("Poll:" + e.Message);
                }
                catch (Core.FennovanProtocol.ErrorException e)
                {
                    onDebugMessage("Poll:" + e.Message);
                }
                catch (Exception e)
                {
                    onDebugMessage("Poll:" + e.Message);
                }

                // sends the onMonitorChange event up.
                onMonitorChange();
            }
            else
            {
                // While polling is off, nothing is read, no monitor event fires and Connected is
                // returned. The 4 ms sleep keeps the caller's loop from spinning.
                Thread.Sleep(4);
            }
            return cs;
        }

        #region FENNOVAN related functions to drive the hardware

        // controlling functions : UI events send commands - map to the corresponding PSU generic.

        private void GetAllOutputParams()
        {
            Accelerator_internal.GetAllParams();
            Extractor_internal.GetAllParams();
            Suppressor_internal.GetAllParams();
            Focus_internal.GetAllParams();
            Filament_internal.GetAllParams();
        }
        private void CheckForAndSetAllOutputReadWriteParams()
        {
            // System settings are sent before any output's, and the outputs follow in a fixed
            // order.
            System_internal.CheckForAndSetReadWriteParams();
            Accelerator_internal.CheckForAndSetReadWriteParams();
            Extractor_internal.CheckForAndSetReadWriteParams();
            Suppressor_internal.CheckForAndSetReadWriteParams();
            Focus_internal.CheckForAndSetReadWriteParams();
            Filament_internal.CheckForAndSetReadWriteParams();
        }

        #endregion

        public void Open(string port)
        {
            System_internal.Open(port);
        }

        public void Close()
        {
            System_internal.Close();
        }
    }
}
