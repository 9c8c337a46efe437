/*
 * Builds one system object and seven component objects on a single shared Device, and drives them
 * for a polling task. Connect reads identity, output settings and module values once. Poll then
 * repeats the frame read on every cycle. Each frame read fetches one ALL buffer and decodes system
 * status and per-output readings from it. It reads the slower module values when a timer expires,
 * and finally sends pending writes from the system and all outputs. Results reach the caller as a
 * ConnectionStates value and through the two callbacks.
 */
using BriraDex.Power.Protocol.Core;
using BriraDex.Power.Protocol.Core.Helpers;
using BriraDex.Power.Protocol.Core.V1;
using System;
using System.Threading;

namespace BriraDex.Power.Protocol.EG303.V1
{
    /// <summary>
    /// An Aggregated class which allows full access to the EG303 object model.
    /// </summary>
    class EG303Unit_WithPollableInterface : IUnitControlForPollingTask
    {
        public EG303System System_internal;

        public EG303Module Grounded_internal;

        public EG303Module Floating_internal;

        public VoltageOutput_EG303 Beam_internal;

        public VoltageOutput_EG303 Extractor_internal;

        public VoltageOutput_EG303 Reference_internal;

        public VoltageOutput_EG303 Suppressor_internal;

        public CurrentOutput_EG303 Filament_internal;

        private readonly Action onMonitorChange;

        private readonly Action<string> onDebugMessage;

        /// <summary>
        /// Limits the temperature, V24 and variant reads in ReadBackProtocol1 to once per timer
        /// period. The timer is constructed here with 2000.
        /// </summary>
        private TimerExpiry timer_p2 = new TimerExpiry(2000);

        /// <summary>
        /// Every part is built on System_internal's Device. The outputs also receive
        /// System_internal, which SetCalToConstant uses to pause polling and read SystemType. Beam
        /// is classified GROUNDED and the other outputs FLOATING.
        /// </summary>
        public EG303Unit_WithPollableInterface()
        {
            System_internal = new EG303System();
            Grounded_internal = new EG303Module(System_internal.GetDevice(), "GND", "GROUNDED");
            Floating_internal = new EG303Module(System_internal.GetDevice(), "FD", "FLOATING");
            Beam_internal = new VoltageOutput_EG303(System_internal.GetDevice(), System_internal, "B", "BEAM", "GROUNDED");
            Extractor_internal = new VoltageOutput_EG303(System_internal.GetDevice(), System_internal, "E", "EXTRACTOR", "FLOATING");
            Reference_internal = new VoltageOutput_EG303(System_internal.GetDevice(), System_internal, "R", "REFERENCE", "FLOATING");
            Suppressor_internal = new VoltageOutput_EG303(System_internal.GetDevice(), System_internal, "S", "SUPPRESSOR", "FLOATING");
            Filament_internal = new CurrentOutput_EG303(System_internal.GetDevice(), System_internal, "F", "FILAMENT", "FLOATING");
        }

        /// <summary>
        /// Only this constructor sets the callbacks. Connect and Poll call both callbacks without
        /// checking them, so those methods need an instance built this way.
        /// </summary>
        public EG303Unit_WithPollableInterface(Action onMonitorChange, Action<string> onDebugMessage)
            : this()
        {
            this.onMonitorChange = onMonitorChange;
            this.onDebugMessage = onDebugMessage;
        }

        /// <summary>
        /// Reads SystemType fresh and accepts the unit if it contains any listed substring. Because
        /// Contains matches parts of the string, EG353.GND.1 also accepts a type such as
        /// EG353.GND.15, and EG303-19 accepts any string that contains it.
        /// </summary>
        public bool CheckForUnitResponse()
        {
            System_internal.GetSystemType();
            return System_internal.SystemType.Contains("EG353.GND.1")
                || System_internal.SystemType.Contains("EG353.GND.2")
                || System_internal.SystemType.Contains("EG353.GND.5")
                || System_internal.SystemType.Contains("EG353.GND.15")
                || System_internal.SystemType.Contains("EG353-19")
                || System_internal.SystemType.Contains("EG303-19")
                || System_internal.SystemType.Contains("EG353-20")
                || System_internal.SystemType.Contains("EG303-20")
                || System_internal.SystemType.Contains("EG353-22")
                || System_internal.SystemType.Contains("EG303-22")
                || System_internal.SystemType.Contains("EG353-23")
                || System_internal.SystemType.Contains("EG303-23")
                || System_internal.SystemType.Contains("EG353-24")
                || System_internal.SystemType.Contains("EG303-24")
                || System_internal.SystemType.Contains("EG353-25")
                || System_internal.SystemType.Contains("EG303-25")
                || System_internal.SystemType.Contains("EG353-26")
                || System_internal.SystemType.Contains("EG303-26")
                || System_internal.SystemType.Contains("EG353-27")
                || System_internal.SystemType.Contains("EG303-27");
        }

        /// <summary>
        /// The order matters. GetAllParams fills SystemType and protocol data first. The output
        /// settings are then read. The first frame read then decodes status and readings and pushes
        /// any pending writes before the module values are read.
        /// </summary>
        public void Connect()
        {
            System_internal.GetAllParams();

            Grounded_internal.GetSoftwareVersion();
            GetAllOutputParams();
            onDebugMessage(System_internal.ToString());

            ReadBackChangingReadOnlyParameters();

            Grounded_internal.GetTemperature();
            Grounded_internal.GetV24();
            Grounded_internal.GetVariant();

            System_internal.GetSystemStatus();
            // The floating module is queried only while the freshly read status reports the
            // chamber interlock closed. Any error from it is swallowed, so Connect still
            // completes.
            if (!System_internal.SystemStatus.ChamberInterlockOpen)
            {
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

        void ReadBackChangingReadOnlyParameters()
        {
            ReadBackProtocol1();
        }

        void ReadBackProtocol1()
        {
            // Frame layout: a 2-byte timestamp, a 1-byte revision character, a 2-byte system
            // status, then 16 bytes per output (two ushort registers and three floats). Revision D
            // carries five outputs and ends at byte 3 + 2 + 5*16 = 85. Revision B carries four and
            // ends at 69.
            byte[] buf = System_internal.GetOutputAll();
            int buf_index = 0;

            ushort timestamp = BitConverterEndian.ToUInt16(buf, buf_index); buf_index += sizeof(ushort);
            char protocolrev = ASCII.toChar(buf[buf_index]); buf_index += sizeof(byte);

            // Output blocks are decoded in this fixed order, and each call continues at the index
            // the previous one returned.
            if (protocolrev == 'D')
            {
                ushort system_status_register = BitConverterEndian.ToUInt16(buf, buf_index); buf_index += sizeof(ushort);
                System_internal.systemStatus.RefreshWith(new EG303_SystemStatus(system_status_register));

                buf_index = ConvertOutput_Protocol_RevD(Beam_internal, buf, buf_index);
                buf_index = ConvertOutput_Protocol_RevD(Extractor_internal, buf, buf_index);
                buf_index = ConvertOutput_Protocol_RevD(Reference_internal, buf, buf_index);
                buf_index = ConvertOutput_Protocol_RevD(Suppressor_internal, buf, buf_index);
                buf_index = ConvertOutput_Protocol_RevD(Filament_internal, buf, buf_index);
            }
            else if(protocolrev == 'B')
            {
                ushort system_status_register = BitConverterEndian.ToUInt16(buf, buf_index); buf_index += sizeof(ushort);
                System_internal.systemStatus.RefreshWith(new EG303_SystemStatus(system_status_register));

                // Revision B has no Reference block, so Reference's readings are not refreshed
                // from the frame in this case.
                buf_index = ConvertOutput_Protocol_RevB(Beam_internal, buf, buf_index);
                buf_index = ConvertOutput_Protocol_RevB(Extractor_internal, buf, buf_index);
                buf_index = ConvertOutput_Protocol_RevB(Suppressor_internal, buf, buf_index);
                buf_index = ConvertOutput_Protocol_RevB(Filament_internal, buf, buf_index);
            }
            else
            {
                // An unknown revision decodes nothing beyond the header. System status and output
                // readings keep their last values, and protocolVersion is forced to 1.
                System_internal.protocolVersion.RefreshWith(1);
                onDebugMessage("This library does not support this newer protocol revision=" + protocolrev + ". Fallback to earlier version ");
            }

            // The interlock check below uses the status just decoded, or the previous one if the
            // revision was unknown. Errors from the floating module are ignored here as well.
            if (timer_p2.Expired)
            {
                Grounded_internal.GetTemperature();
                Grounded_internal.GetV24();
                if (!System_internal.SystemStatus.ChamberInterlockOpen)
                {
                    try
                    {
                        Floating_internal.GetTemperature();
                        Floating_internal.GetV24();
                        Floating_internal.GetVariant();
                    }
                    catch { }
                }
                // Reset happens only after the reads. A grounded-module read that throws skips
                // both this reset and the pending writes below.
                timer_p2.Reset();
            }

            // Pending writes go out after the reads on every frame, so a queued command such as
            // RESET reaches the device in the next poll cycle.
            CheckForAndSetAllOutputReadWriteParams();
        }

        /// <summary>
        /// Decodes one 16-byte output block starting at index and returns the index just past it,
        /// so calls chain in frame order. Example: starting at 5, the status register is at 5, the
        /// faults at 7 and the floats at 9, 13 and 17, and 21 is returned. Each output's timestamp
        /// comes from GetTimestamp, not from the frame bytes.
        /// </summary>
        int ConvertOutput_Protocol_RevD(Output_EG303 output, byte[] buf, int index)
        {
            output.timestamp.RefreshWith(output.GetTimestamp());

            ushort reg = BitConverterEndian.ToUInt16(buf, index); index += sizeof(ushort);
            output.outputStatus.RefreshWith(new EG303_OutputStatus(reg));

            reg = BitConverterEndian.ToUInt16(buf, index); index += sizeof(ushort);
            output.faults.RefreshWith(new EG303_FaultFlags(reg));

            float f = BitConverterEndian.ToSingle(buf, index); index += sizeof(float);
            output.pactual.RefreshWith(f);

            f = BitConverterEndian.ToSingle(buf, index); index += sizeof(float);
            output.pmonitor.RefreshWith(f);

            f = BitConverterEndian.ToSingle(buf, index); index += sizeof(float);
            output.smonitor.RefreshWith(f);

            return index;
        }

        /// <summary>
        /// Uses the same block layout and size as revision D; only the frame's list of outputs
        /// differs.
        /// </summary>
        int ConvertOutput_Protocol_RevB(Output_EG303 output, byte[] buf, int index)
        {
            output.timestamp.RefreshWith(output.GetTimestamp());

            ushort output_status_register = BitConverterEndian.ToUInt16(buf, index); index += sizeof(ushort);
            output.outputStatus.RefreshWith(new EG303_OutputStatus(output_status_register));

            ushort fault_register = BitConverterEndian.ToUInt16(buf, index); index += sizeof(ushort);
            output.faults.RefreshWith(new EG303_FaultFlags(fault_register));

            float f = BitConverterEndian.ToSingle(buf, index); index += sizeof(float);
            output.pactual.RefreshWith(f);

            f = BitConverterEndian.ToSingle(buf, index); index += sizeof(float);
            output.pmonitor.RefreshWith(f);

            f = BitConverterEndian.ToSingle(buf, index); index += sizeof(float);
            output.smonitor.RefreshWith(f);

            return index;
        }

        public ConnectionStates Poll()
        {
            ConnectionStates ret = ConnectionStates.Connected;
            // While PollingState is false, the cycle skips the frame read and the monitor
            // callback. It still sends pending writes, then sleeps 4 ms and returns Connected.
            if (System_internal.PollingState)
            {
                try
                {
                    ReadBackChangingReadOnlyParameters();
                    // A RESET or RESTART sets ForceDisconnect; reporting Connecting makes the caller
                    // rerun Connect and read fresh parameters.
                    if (System_internal.ForceDisconnect == true)
                    {
                        System_internal.ForceDisconnect = false;
                        ret = ConnectionStates.Connecting;
                    }
                }
                catch (FennovanProtocol.TimeoutException toex)
                {
                    // Only a timeout changes the result, to AwaitingConnection. Protocol errors
                    // and other exceptions are only logged, and the state stays Connected.
                    ret = ConnectionStates.AwaitingConnection;
                    onDebugMessage("Poll:" + toex.Message);
                }
                catch (FennovanProtocol.ErrorException eex)
                {
                    onDebugMessage("Poll:" + eex.Message);
                }
                catch (Exception ex)
                {
                    onDebugMessage("Poll:" + ex.Message);
                }
                // Runs after every active polling cycle, whether the read succeeded or failed.
                onMonitorChange();
            }
            else
            {
                CheckForAndSetAllOutputReadWriteParams();
                Thread.Sleep(4);
            }
            return ret;
        }

        /// <summary>
        /// Called once from Connect; Poll does not read these settings again.
        /// </summary>
        void GetAllOutputParams()
        {
            Beam_internal.GetAllParams();
            Extractor_internal.GetAllParams();
            Reference_internal.GetAllParams();
            Suppressor_internal.GetAllParams();
            Filament_internal.GetAllParams();
        }

        void CheckForAndSetAllOutputReadWriteParams()
        {
            // The system goes first, so a queued RESET or RESTART is sent before the outputs'
            // pending values in the same pass.
            System_internal.CheckForAndSetReadWriteParams();
            Beam_internal.CheckForAndSetReadWriteParams();
            Extractor_internal.CheckForAndSetReadWriteParams();
            Reference_internal.CheckForAndSetReadWriteParams();
            Suppressor_internal.CheckForAndSetReadWriteParams();
            Filament_internal.CheckForAndSetReadWriteParams();
        }

        /// <summary>
        /// Every part shares the system's Device, so opening or closing it covers the modules and
        /// outputs too.
        /// </summary>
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
