using BriraDex.Power.Protocol.Core.Helpers;
using BriraDex.Power.Protocol.Core.V1;
using System;
using static BriraDex.Power.Protocol.Core.V1.SimplePsu;

namespace BriraDex.Power.Protocol.EGT303.V1
{
    // PSU Level gets all data and controls all output params, etc
    // once created, the developer must call Open(port)
    class EGT303Unit_WithPollableInterface : IUnitControlForPollingTask
    {
        // expose PSU Structure
        public EGT303System System_internal;
        public EGT303Module Grounded_internal;
        public EGT303Module Floating_internal;

        public VoltageOutput_EGT303 Beam_internal;

        public VoltageOutput_EGT303 G1_internal;
        public VoltageOutput_EGT303 G2_internal;
        public VoltageOutput_EGT303 G3_internal;

        public CurrentOutput_EGT303 F1_internal;
        public CurrentOutput_EGT303 Filament_internal;


        // action to call after Monitor values are updated
        private Action onMonitorChange;

        // Debug Message
        private Action<string> onDebugMessage;

        // Maximum range conversion factors
        private float[] PERCENT_ADC15 = new float[12] { 0f, 655.35f, 0f, 0f, 0.003051851f, 0f, 0f, 0f, 0f, 0f, 0.003051851f, 0f };
        private float[] VOLTS_ADC15_4096mV = new float [12] { 0f, 26214.4f, 0f, 0f, 0.000125f, 0f, 0f, 0f, 0f, 0f, 0.000125f, 0f };

        private float[] PERCENT_ADC10 =  new float[12] { 0f, 655.35f, 0f, 0f, 0.097751714f, 0f, 0f, 0f, 0f, 0f, 0.097751714f, 0f };
        private float[] VOLTS_ADC10_3300mV = new float[12] { 0f, 26214.4f, 0f, 0f, 0.0032226562f, 0f, 0f, 0f, 0f, 0f, 0.0032226562f, 0f };

        private float[] PERCENT_PADC15__SADC10  = new float[12] { 0f, 655.35f, 0f, 0f, 0.003051851f, 0f, 0f, 0f, 0f, 0f, 0.097751714f, 0f };
        private float[] VOLTS_PADC15_4096mV__SADC10_3300mV = new float[12] { 0f, 26214.4f, 0f, 0f, 0.000125f, 0f, 0f, 0f, 0f, 0f, 0.0032226562f, 0f };

        // module temperature and 24V readings are refreshed every 2 seconds
        private TimerExpiry timer_p2 = new TimerExpiry(2000);


        public EGT303Unit_WithPollableInterface() 
        {
            // create the PSU structure
            System_internal = new EGT303System();
            // Both modules and all outputs share the one device that System_internal owns, so
            // every read and write goes over the same link.
            Grounded_internal = new EGT303Module(System_internal.GetDevice(), "GND", "GROUNDED");
            Floating_internal = new EGT303Module(System_internal.GetDevice(), "FD", "FLOATING");

            Beam_internal = new VoltageOutput_EGT303(System_internal.GetDevice(), System_internal, "B",  "BEAM",      "GROUNDED", VOLTS_ADC15_4096mV, PERCENT_ADC15);

            G1_internal = new VoltageOutput_EGT303(System_internal.GetDevice(), System_internal, "G1", "G1_SCINT",  "GROUNDED", VOLTS_PADC15_4096mV__SADC10_3300mV, PERCENT_PADC15__SADC10);
            G2_internal = new VoltageOutput_EGT303(System_internal.GetDevice(), System_internal, "G2", "G2_COLL",   "GROUNDED", VOLTS_ADC10_3300mV, PERCENT_ADC10);
            G3_internal = new VoltageOutput_EGT303(System_internal.GetDevice(), System_internal, "G3", "G3_PHOTO",  "GROUNDED", VOLTS_PADC15_4096mV__SADC10_3300mV, PERCENT_PADC15__SADC10);

            F1_internal = new CurrentOutput_EGT303(System_internal.GetDevice(), System_internal, "F1", "F1_BIAS",  "FLOATING", VOLTS_ADC15_4096mV, PERCENT_ADC15);
            Filament_internal = new CurrentOutput_EGT303(System_internal.GetDevice(), System_internal, "H", "FILAMENT", "FLOATING", VOLTS_ADC15_4096mV, PERCENT_ADC15);
        }


        /// <summary>
        /// Chains to the parameterless constructor first so the structure exists before the
        /// callbacks are stored. The callbacks are invoked without null checks.
        /// </summary>
        public EGT303Unit_WithPollableInterface(Action onMonitorChange, Action<string> onDebugMessage) : this ()
        {
            this.onMonitorChange = onMonitorChange;
            this.onDebugMessage = onDebugMessage;
        }


        public bool CheckForUnitResponse()
        {
            // EGT303
            System_internal.GetSystemType();
            // GetSystemType runs first to refresh SystemType. Any type string that contains
            // "EGT303" counts as a response.
            if (System_internal.SystemType.Contains("EGT303"))
            {
                // EGT303
                return (true);
            }
            else
            {
                // NO EGT303, could be a whole lot of other things
                return (false);
            }
        }

        // after reading all, we need to check some flags for specific things we are interested in
        public void Connect()
        {
            System_internal.GetAllParams();
            Grounded_internal.GetSoftwareVersion();
            GetAllOutputParams();
            onDebugMessage(System_internal.ToString());
            
            // This reads the full "ALL" block once here so status and readings are set before
            // polling starts.
            ReadBackChangingReadOnlyParameters();



            // special case for connection:
            Grounded_internal.GetTemperature();
            Grounded_internal.GetV24();
            Grounded_internal.GetVariant();

            //Before attempt to find Floating board ,check if interlock is OPEN
            System_internal.GetSystemStatus();
            // The floating module is only queried while the chamber interlock is closed. Its
            // errors are swallowed, so connecting succeeds without it.
            if (!System_internal.SystemStatus.ChamberInterlockOpen)
            {
                try
                {

                    Floating_internal.GetSoftwareVersion();
                    Floating_internal.GetTemperature();
                    Floating_internal.GetV24();
                    Floating_internal.GetVariant();
                }
                catch
                {
                }
            }

            // Do not check all flags, because we may lose communication!
            // All write params will be checked in the Polling Sequence in order
        }



        private void ReadBackChangingReadOnlyParameters()
        {
            ReadBackProtocol1();
        }




        /// <summary>
        /// Reads every output in one "ALL" buffer. The layout is a 2-byte field, a 1-char revision,
        /// 2 bytes of system status, then 16 bytes per output (status 2, faults 2, three floats of
        /// 4 each).
        /// </summary>
        private void ReadBackProtocol1()
        {
            // read everything
            byte[] buf = System_internal.GetOutputAll();
            int index = 0;
            UInt16 Unused = BitConverterEndian.ToUInt16(buf, index); index = index + 2;
            
            char ProtocolRev = ASCII.toChar(buf[index]); index = index + 1;
            
            // only revision A is supported in this use case!
            if (ProtocolRev == 'A')
            {

                UInt16 ss = BitConverterEndian.ToUInt16(buf, index); index = index + 2;

                System_internal.systemStatus.RefreshWith(new EGT303_SystemStatus(ss));
                // The calls must follow the device's order for the outputs. Each call returns the
                // offset for the next, so moving one call shifts all the fields after it.
                index = ConvertOutput_Protocol_RevD(Beam_internal, buf, index);

                index = ConvertOutput_Protocol_RevD(G1_internal, buf, index);
                index = ConvertOutput_Protocol_RevD(G2_internal, buf, index);
                index = ConvertOutput_Protocol_RevD(G3_internal, buf, index);

                index = ConvertOutput_Protocol_RevD(F1_internal, buf, index);
                index = ConvertOutput_Protocol_RevD(Filament_internal, buf, index);
            }
            else
            {
                // On any revision other than 'A', no readings are decoded and protocol version 1
                // is recorded.
                System_internal.protocolVersion.RefreshWith(1);
                onDebugMessage("This library does not support this newer protocol revision=" + ProtocolRev.ToString()+". Fallback to earlier version ");
            }

            // Temperature and 24V readings are throttled to one refresh per two-second timer
            // period, not one per poll.
            if(timer_p2.Expired)
            {
                Grounded_internal.GetTemperature();
                Grounded_internal.GetV24();

                //if the grounded board can't read the floating then we may have a fault, so skip the reading.
                if (!System_internal.SystemStatus.ChamberInterlockOpen)

                {
                    try
                    {
                        Floating_internal.GetTemperature();
                        Floating_internal.GetV24();
                        Floating_internal.GetVariant();
                    }
                    catch
                    {

                    }
                }

                timer_p2.Reset();
            }
            
            
            // Changed settings are sent after every read-back, so writes go out at the polling
            // rate.
            CheckForAndSetAllOutputReadWriteParams();
                    
            
            
        }

        /// <summary>
        /// Decodes one 16-byte output record starting at index and returns the index just past it.
        /// </summary>
        private int ConvertOutput_Protocol_RevD(Output_EGT303 output, byte[] buf, int index)
        {
            // here we can update timestamp because we already used it to ask for these values
            output.timestamp.RefreshWith(output.GetTimestamp());

            UInt16 rs = BitConverterEndian.ToUInt16(buf, index); index = index + 2;
            output.outputStatus.RefreshWith(new EGT303_OutputStatus(rs));

            UInt16 f = BitConverterEndian.ToUInt16(buf, index); index = index + 2;
            output.faults.RefreshWith(new EGT303_FaultFlags(f));

            Single a = BitConverterEndian.ToSingle(buf, index); index = index + 4;
            output.pactual.RefreshWith(a);
            Single m = BitConverterEndian.ToSingle(buf, index); index = index + 4;
            output.pmonitor.RefreshWith(m);

            Single sm = BitConverterEndian.ToSingle(buf, index); index = index + 4;
            output.smonitor.RefreshWith(sm);
            
            return (index);
        }

        /// <summary>
        /// Decodes the same layout as the RevD variant.
        /// </summary>
        private int ConvertOutput_Protocol_RevB(Output_EGT303 output, byte[] buf, int index)
        {
            // here we can update timestamp because we already used it to ask for these values
            output.timestamp.RefreshWith(output.GetTimestamp());

            UInt16 rs = BitConverterEndian.ToUInt16(buf, index); index = index + 2;
            output.outputStatus.RefreshWith(new EGT303_OutputStatus(rs));

            UInt16 f = BitConverterEndian.ToUInt16(buf, index); index = index + 2;
            output.faults.RefreshWith(new EGT303_FaultFlags(f));

            Single a = BitConverterEndian.ToSingle(buf, index); index = index + 4;
            output.pactual.RefreshWith(a);
            Single m = BitConverterEndian.ToSingle(buf, index); index = index + 4;
            output.pmonitor.RefreshWith(m);

            Single sm = BitConverterEndian.ToSingle(buf, index); index = index + 4;
            output.smonitor.RefreshWith(sm);

            return (index);
        }


        //Polling state machine
        public ConnectionStates Poll()
        {
            ConnectionStates cs = ConnectionStates.Connected;

            //Polling state machine is enable,
            if (System_internal.PollingState)
            {
                try
                {
                    // Read All system will signal the polling this TAKE SOME TIME
                    ReadBackChangingReadOnlyParameters();

                    // The flag is cleared before reporting Connecting, so one reset produces only
                    // one soft reconnect.
                    if (System_internal.ForceDisconnect)
                    {
                        // we have to reboot to apply some settings, so do a Soft DISCONNECT
                        // Hard reset is to Close the port and Reopen the port
                        System_internal.ForceDisconnect = false;
                        cs = ConnectionStates.Connecting;
                    }
                }
                catch (Core.FennovanProtocol.TimeoutException tEx)
                {
                    // Only a timeout drops the state back to AwaitingConnection. Protocol errors
                    // and other exceptions are logged and the link stays Connected.
                    cs = ConnectionStates.AwaitingConnection;
                    onDebugMessage("Poll:" + tEx.Message);
                }
                catch (Core.FennovanProtocol.ErrorException eEx)
                {
                    // currently we just skip the response and continue
                    onDebugMessage("Poll:" + eEx.Message);
                }
                catch (Exception ex)
                {
                    onDebugMessage("Poll:" + ex.Message);
                }

                // notify that the monitor values have changed
                onMonitorChange();
            }
            else
            {
                // Write Only when poll stop!
                CheckForAndSetAllOutputReadWriteParams();
                // With polling off, only writes are sent. The short sleep keeps this branch from
                // spinning.
                System.Threading.Thread.Sleep(4);
            }

            return (cs);
        }



        // for first time connection
        private void GetAllOutputParams()
        {
            Beam_internal.GetAllParams();

            G1_internal.GetAllParams();
            G2_internal.GetAllParams();
            G3_internal.GetAllParams();

            F1_internal.GetAllParams();
            Filament_internal.GetAllParams();
        }

        // called after we read back all
        private void CheckForAndSetAllOutputReadWriteParams()
        {
            System_internal.CheckForAndSetReadWriteParams();

            Beam_internal.CheckForAndSetReadWriteParams();
            G1_internal.CheckForAndSetReadWriteParams();
            G2_internal.CheckForAndSetReadWriteParams();
            G3_internal.CheckForAndSetReadWriteParams();
            F1_internal.CheckForAndSetReadWriteParams();
            Filament_internal.CheckForAndSetReadWriteParams();
        }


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
