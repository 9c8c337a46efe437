using System;
using BriraDex.Power.Protocol.Core.V1;
using BriraDex.Power.Protocol.Core.Helpers;
using System.Threading;

namespace BriraDex.Power.Protocol.EG323.V1
{
    /// <summary>
    /// Combination of C# object and COM RS-232 legacy connection to the hardware
    /// </summary>
    internal class EG323Unit_WithPollableInterface : IUnitControlForPollingTask
    {
    #region Implementation

        /// <summary>
        /// Reference to the system in EG323
        /// </summary>
        public EG323System System_internal;

        /// <summary>
        /// Reference to the Grounded Module in EG323
        /// </summary>
        public EG323Module Grounded_internal;

        /// <summary>
        /// Reference to the Floating Module in EG323
        /// </summary>
        public EG323Module Floating_internal;

        /// <summary>
        /// Reference to the Beam in EG323
        /// </summary>
        public VoltageOutput_EG323 Beam_internal;

        /// <summary>
        /// Reference to the Anode in EG323
        /// </summary>
        public VoltageOutput_EG323 Anode_internal;

        /// <summary>
        /// Reference to the Suppressor in EG323
        /// </summary>
        public VoltageOutput_EG323 Suppressor_internal;

        /// <summary>
        /// Reference to the Extractor in EG323
        /// </summary>
        public VoltageOutput_EG323 Extractor_internal;

        /// <summary>
        /// Reference to the Filament in EG323
        /// </summary>
        public CurrentOutput_EG323 Filament_internal;

        /// <summary>
        /// Thread poll
        /// </summary>
        readonly Action onMonitorChange;

        /// <summary>
        /// Debug
        /// </summary>
        readonly Action<String> onDebugMessage;

        /// <summary>
        /// Timer to reduce to cut down on polled commands
        /// </summary>
        readonly TimerExpiry timer_p2 = new TimerExpiry(2000);

        /// <summary>
        /// Constructor
        /// </summary>
        public EG323Unit_WithPollableInterface()
        {
            System_internal = new EG323System();
            // Every part shares the one Device from the system object, so all commands go over a
            // single serial link.
            Grounded_internal = new EG323Module(System_internal.GetDevice(), "GND", "GROUNDED");
            Floating_internal = new EG323Module(System_internal.GetDevice(), "FD", "FLOATING");
            Beam_internal = new VoltageOutput_EG323(System_internal.GetDevice(), "B", "BEAM");
            Anode_internal = new VoltageOutput_EG323(System_internal.GetDevice(), "A", "ANODE");
            Suppressor_internal = new VoltageOutput_EG323(System_internal.GetDevice(), "S", "SUPPRESSOR");
            Extractor_internal = new VoltageOutput_EG323(System_internal.GetDevice(), "E", "EXTRACTOR");
            Filament_internal = new CurrentOutput_EG323(System_internal.GetDevice(), "F", "FILAMENT");
        }

        /// <summary>
        /// Constructor-ish
        /// </summary>
        /// <param name="onMonitorChange">Notification of monitor</param>
        /// <param name="onDebugMessage">Notification of monitor</param>
        public EG323Unit_WithPollableInterface(Action onMonitorChange, Action<String> onDebugMessage)
            : this()
        {
            this.onMonitorChange = onMonitorChange;
            this.onDebugMessage = onDebugMessage;
        }

        /// <summary>
        /// Check for whether a particular response is detected
        /// </summary>
        public bool CheckForUnitResponse()
        {
            // We can test for a response by reading system type (could have been any command)
            System_internal.GetSystemType();

            // Doesnt get to this if the above line doesnt respond, because of an exception being thrown
            return (System_internal.SystemType.Contains("EG323") || System_internal.SystemType.Contains("EG353"));
        }

        /// <summary>
        /// Connect to the unit
        /// </summary>
        public void Connect()
        {
            // Reload the initial state on connection
            System_internal.GetAllParams();
            // Only the grounded module's version is read before the interlock check; the floating
            // module is queried later and only when the interlock is closed.
            Grounded_internal.GetSoftwareVersion();
            GetAllOutputParams();
            // Connection Completed
            // Log this connection to the notification handler
            onDebugMessage(System_internal.ToString());

            // The parameters we want to capture first time below
            ReadBackChangingReadOnlyParameters();
            Grounded_internal.GetTemperature();
            Grounded_internal.GetV24();
            Grounded_internal.GetVariant();
            System_internal.GetSystemStatus();

            // Currently we only permit temp/v24 probing if the interlock is satisfied
            if (System_internal.SystemStatus.ChamberInterlockOpen == false)
            {
                // Floating-module errors are swallowed so that a missing floating reply does not
                // fail the whole connect.
                try
                {
                    Floating_internal.GetSoftwareVersion();
                    Floating_internal.GetTemperature();
                    Floating_internal.GetV24();
                    Floating_internal.GetVariant();
                }
                catch { }
            }
        }


        /// <summary>
        /// Queue changes to parameters that can be set by the user and read
        /// </summary>
        private void ReadBackChangingReadOnlyParameters()
        {
            ReadBackProtocol1();
        }


        /// <summary>
        /// Read back changing params for protocol 1
        /// </summary>
        private void ReadBackProtocol1()
        {
            // Layout of the buffer: a 2-byte status, a 1-byte revision character, then for
            // revisions B to D another 2-byte status and one 16-byte block per output.
            byte[] buf = System_internal.GetOutputAll();
            int index = 0;

            // The first status word is always overwritten by the second when the revision is
            // known, so only the second one is stored.
            ushort systemstatus = BitConverterEndian.ToUInt16(buf, index);
            index += 2;

            // Look for a revision
            char rev = ASCII.toChar(buf[index++]); ;
            // Revisions differ only in output order, and B has no anode block. Reading in the
            // wrong order would assign each block to the wrong output.
            if (rev == 'D')
            {
                systemstatus = BitConverterEndian.ToUInt16(buf, index);
                index += 2;
                System_internal.systemStatus.RefreshWith(new EG323_SystemStatus(systemstatus));
                // Read the beam
                index = ConvertOutput_Protocol1_RevA(Beam_internal, buf, index);
                index = ConvertOutput_Protocol1_RevA(Extractor_internal, buf, index);
                index = ConvertOutput_Protocol1_RevA(Anode_internal, buf, index);
                index = ConvertOutput_Protocol1_RevA(Suppressor_internal, buf, index);
                index = ConvertOutput_Protocol1_RevA(Filament_internal, buf, index);
            }
            else if (rev == 'C')
            {
                systemstatus = BitConverterEndian.ToUInt16(buf, index);
                index += 2;
                System_internal.systemStatus.RefreshWith(new EG323_SystemStatus(systemstatus));
                // Read the beam
                index = ConvertOutput_Protocol1_RevA(Beam_internal, buf, index);
                index = ConvertOutput_Protocol1_RevA(Anode_internal, buf, index);
                index = ConvertOutput_Protocol1_RevA(Extractor_internal, buf, index);
                index = ConvertOutput_Protocol1_RevA(Suppressor_internal, buf, index);
                index = ConvertOutput_Protocol1_RevA(Filament_internal, buf, index);
            }
            else if (rev == 'B')
            {
                systemstatus = BitConverterEndian.ToUInt16(buf, index);
                index += 2;
                System_internal.systemStatus.RefreshWith(new EG323_SystemStatus(systemstatus));
                // Read the beam
                index = ConvertOutput_Protocol1_RevA(Beam_internal, buf, index);
                index = ConvertOutput_Protocol1_RevA(Extractor_internal, buf, index);
                index = ConvertOutput_Protocol1_RevA(Suppressor_internal, buf, index);
                index = ConvertOutput_Protocol1_RevA(Filament_internal, buf, index);
            }
            else
            {
                // An unknown revision leaves every output reading stale and only records protocol
                // version 1.
                System_internal.protocolVersion.RefreshWith(1);
                onDebugMessage("This library does not support this newer protocol revision=" + rev.ToString() + ". Fallback to earlier version ");
            }

            // Run every two seconds
            if (timer_p2.Expired)
            {
                Grounded_internal.GetTemperature();
                Grounded_internal.GetV24();

                // Currently we only permit temp/v24 probing if the interlock is satisfied
                if (System_internal.SystemStatus.ChamberInterlockOpen == false)
                {
                    try
                    {
                        Floating_internal.GetTemperature();
                        Floating_internal.GetV24();
                    }
                    catch { }
                }
                // The timer is reset only after the reads succeed; if one throws, the timer stays
                // expired and the next poll tries again.
                timer_p2.Reset();
            }

            // Newly Control push for read Set only params via the protocol
            CheckForAndSetAllOutputReadWriteParams();
        }

        /// <summary>
        /// Read back the all regs
        /// </summary>
        private int ConvertOutput_Protocol1_RevA(Output_EG323 output, byte[] buf, int index)
        {
            // The timestamp is read once per output on every poll, one extra round trip each.
            output.timestamp.RefreshWith(output.GetTimestamp());

            // Each block is 16 bytes: status u16, faults u16, then pactual, pmonitor and smonitor
            // as 4-byte floats. It returns the index just past the block, for example 5 becomes
            // 21.
            ushort regs = BitConverterEndian.ToUInt16(buf, index);
            index += 2;
            output.outputStatus.RefreshWith(new EG323_OutputStatus(regs));

            regs = BitConverterEndian.ToUInt16(buf, index);
            index += 2;
            output.faults.RefreshWith(new EG323_FaultFlags(regs));

            // All returns as floats
            float px = BitConverterEndian.ToSingle(buf, index);
            index += 4;
            output.pactual.RefreshWith(px);

            px = BitConverterEndian.ToSingle(buf, index);
            index += 4;
            output.pmonitor.RefreshWith(px);

            px = BitConverterEndian.ToSingle(buf, index);
            index += 4;
            output.smonitor.RefreshWith(px);

            return index;
        }


        /// <summary>
        /// Read and reissue the pollable status
        /// </summary>
        public ConnectionStates Poll()
        {
            ConnectionStates c = ConnectionStates.Connected;

            // Check for the start of a polling mode
            if (System_internal.PollingState)
            {
                try
                {
                    ReadBackChangingReadOnlyParameters();
                    // A reset or restart sets ForceDisconnect; reporting Connecting makes the polling
                    // task reconnect and reload state after the unit reinitialises.
                    if (System_internal.ForceDisconnect)
                    {
                        System_internal.ForceDisconnect = false;
                        c = ConnectionStates.Connecting;
                    }
                }
                catch (Core.FennovanProtocol.TimeoutException e)
                {
                    // Only a timeout drops the link to AwaitingConnection; protocol errors and
                    // other exceptions are logged and the state stays Connected.
                    c = ConnectionStates.AwaitingConnection;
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
                // The monitor callback fires after every poll attempt, including failed ones.
                onMonitorChange();
            }
            else //non-polling loop, here we push any params we have
            {
                // With polling paused only settings are pushed, and the 4 ms sleep keeps this loop
                // from spinning the CPU.
                CheckForAndSetAllOutputReadWriteParams();
                Thread.Sleep(4);
            }
            return c;
        }

        /// <summary>
        /// Pull in all likely reg values
        /// </summary>
        private void GetAllOutputParams()
        {
            Beam_internal.GetAllParams();
            Anode_internal.GetAllParams();
            Extractor_internal.GetAllParams();
            Suppressor_internal.GetAllParams();
            Filament_internal.GetAllParams();
        }

        private void CheckForAndSetAllOutputReadWriteParams()
        {
            // System commands go out before output settings, so a pending reset or clear is sent
            // ahead of new demands in the same pass.
            System_internal.CheckForAndSetReadWriteParams();
            Beam_internal.CheckForAndSetReadWriteParams();
            Anode_internal.CheckForAndSetReadWriteParams();
            Extractor_internal.CheckForAndSetReadWriteParams();
            Suppressor_internal.CheckForAndSetReadWriteParams();
            Filament_internal.CheckForAndSetReadWriteParams();
        }

        #endregion

        /// <summary>
        /// Open the comport for this unit
        /// </summary>
        /// <param name="port">comport name</param>
        public void Open(string port)
        {
            System_internal.Open(port);
        }

        /// <summary>
        /// Close the comport for this unit
        /// </summary>
        public void Close()
        {
            System_internal.Close();
        }

    }
}
