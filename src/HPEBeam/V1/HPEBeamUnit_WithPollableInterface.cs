/*
 * Wraps an HPEBeam system and its beam, grid and filament outputs behind the polling-task
 * interface. The constructor builds all three outputs on the system's single device connection.
 * Connect reads each parameter on its own, then decodes the ALL2 block into every value, then runs
 * the first poll step. Each Poll reads the ALL block and pushes pending writes, and when the timer
 * expires it also reads ALL2 and the temperature; it returns a connection state to the caller.
 * Both blocks are parsed by walking an offset through fixed-width little-endian fields that follow
 * a revision and protocol-letter header.
 */
using System;
using BriraDex.Power.Protocol.HPEBeam.V1;
using BriraDex.Power.Protocol.Core.V1;
using BriraDex.Power.Protocol.Core.Helpers;

namespace BriraDex.Power.Protocol.HPEBeam.V1
{
    internal class HPEBeamUnit_WithPollableInterface : IUnitControlForPollingTask
    {
        public HPEBeamSystem System_internal;
        public Beam_HPEBeam Beam_internal;
        public Grid_HPEBeam Grid_internal;
        public Filament_HPEBeam Filament_internal;
        private Action onMonitorChange;
        private Action<string> onDebugMessage;
        /// <summary>
        /// Gates the slower ALL2 and temperature reads in ReadBackChangingReadOnlyParameters and is
        /// reset after each such read.
        /// </summary>
        private TimerExpiry timer_p1 = new TimerExpiry(100);


        public HPEBeamUnit_WithPollableInterface()
        {
            System_internal = new HPEBeamSystem();
            // All three outputs share the system's device, so their commands go over the same
            // connection that Open opens.
            Beam_internal = new Beam_HPEBeam(System_internal.GetDevice(), "B", "HV", "GROUNDED");
            Grid_internal = new Grid_HPEBeam(System_internal.GetDevice(), "G", "GRID", "GROUNDED");
            Filament_internal = new Filament_HPEBeam(System_internal.GetDevice(), "F", "FILAMENT", "FLOATING");
        }
        /// <summary>
        /// Use this constructor for polling. Connect, Poll and the parsers call both callbacks with
        /// no null check, and the parameterless constructor leaves them null.
        /// </summary>
        public HPEBeamUnit_WithPollableInterface(Action onMonitorChange, Action<string> onDebugMessage)
        :this()
        {
            this.onMonitorChange = onMonitorChange;
            this.onDebugMessage = onDebugMessage;
        }

        public bool CheckForUnitResponse()
        {
            System_internal.GetSystemType();
            // Contains is case-sensitive, and the default "unknown" fails the check. An exception
            // from GetSystemType propagates instead of returning false.
            return System_internal.SystemType.Contains("HPEBeam") ? true : false;
        }
        public void Connect()
        {
            // ProtocolVersion is read here, and it must be, because
            // ReadBackChangingReadOnlyParameters does nothing unless it equals 1.
            System_internal.GetAllParams();
            onDebugMessage(System_internal.ToString());
            GetAllOutputParams();
            // Unlike the polling parse, this passes every field to RefreshWith, the writable
            // settings included.
            ReadBackProtocol_ALL2_ON_CONNECTION();
            // This also runs CheckForAndSetAllOutputReadWriteParams once, through
            // ReadBackProtocol_ALL.
            ReadBackChangingReadOnlyParameters();
        }

        private void ReadBackChangingReadOnlyParameters()
        {
            // Any other protocol version skips every read and every write, because the write step
            // sits inside ReadBackProtocol_ALL.
            if (System_internal.ProtocolVersion == 1)
            {
                ReadBackProtocol_ALL();
                // ALL is read on every call. ALL2 and the temperature are read only when timer_p1
                // has expired, and the timer then restarts.
                if (timer_p1.Expired)
                {
                    ReadBackProtocol_ALL2();
                    System_internal.GetTemperature();
                    timer_p1.Reset();
                }
            }
        }

        private void ReadBackProtocol_ALL()
        {
            var d = System_internal.GetOutputAll();
            int i = 0;
            // The revision is read with BitConverterEndian, unlike the fields after it, which use
            // BitConverterLittleEndian.
            UInt16 revision = BitConverterEndian.ToUInt16(d, i); //01..02
            i+= 2;
            Char protocol = ASCII.toChar(d[i]); //03
            i += 1;
            // Both checks must match for any field to be decoded; a mismatch only logs a message.
            if ((protocol == 'A') && (revision == 51))
            {
                UInt32 flags;
                float _float;

                //04..07
                flags = BitConverterLittleEndian.ToUInt32(d, i);
                i+=4;
                // Offsets 3 to 6. Beam fields follow from offset 7, grid from 27 and filament from
                // 35, so the block is 51 bytes long.
                System_internal.systemStatus.RefreshWith(new HPEBeam_SystemStatus(flags));

                // Each output's timestamp comes from its own GetTimestamp, not from the buffer,
                // and is taken before its fields are decoded.
                Beam_internal.timestamp.RefreshWith(Beam_internal.GetTimestamp());

                flags = BitConverterLittleEndian.ToUInt32(d, i);
                i+=4;
                Beam_internal.outputStatus.RefreshWith(new HPEBeam_OutputStatus(flags));
                // One flag word feeds both the output status and the outputfault view; the grid
                // and filament below do the same.
                Beam_internal.outputfault.RefreshWith(new HPEBeam_BeamFault(flags));

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i+=4;
                Beam_internal.pactual.RefreshWith(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i+=4;
                Beam_internal.sactual.RefreshWith(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i+=4;
                Beam_internal.pmonitor.RefreshWith(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i+=4;
                Beam_internal.smonitor.RefreshWith(_float);


                // The grid part holds only a flag word and pmonitor, eight bytes in all.
                Grid_internal.timestamp.RefreshWith(Grid_internal.GetTimestamp());

                flags = BitConverterLittleEndian.ToUInt32(d, i);
                i += 4;
                Grid_internal.outputStatus.RefreshWith(new HPEBeam_OutputStatus(flags));
                Grid_internal.outputfault.RefreshWith(new HPEBeam_GridFault(flags));

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Grid_internal.pmonitor.RefreshWith(_float);


                Filament_internal.timestamp.RefreshWith(Filament_internal.GetTimestamp());

                flags = BitConverterLittleEndian.ToUInt32(d, i);
                i += 4;
                Filament_internal.outputStatus.RefreshWith(new HPEBeam_OutputStatus(flags));
                Filament_internal.outputfault.RefreshWith(new HPEBeam_FilamentFault(flags));

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                // The filament order is pactual, smonitor, pmonitor, unlike the beam's order of
                // pactual, sactual, pmonitor, smonitor.
                Filament_internal.pactual.RefreshWith(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Filament_internal.smonitor.RefreshWith(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Filament_internal.pmonitor.RefreshWith(_float);
            }
            else
            {
                // The message prints the protocol letter, not the numeric revision.
                onDebugMessage("This library does not support this newer protocol revision=" + protocol.ToString() +". Fallback to earlier version ");
            }

            // Runs whether or not the block was decoded, so pending writes still go out on a
            // header mismatch.
            CheckForAndSetAllOutputReadWriteParams();
        }

        /// <summary>
        /// Polling variant. Read-only values go to RefreshWith, while the writable settings
        /// (enables, demands, slews, limit, trip masks, compensation, range, open loop) go through
        /// Silent_update_of_interface_param.
        /// </summary>
        void ReadBackProtocol_ALL2()
        {
            var d = System_internal.GetOutputAll2();
            int i = 0;
            UInt16 revision = BitConverterEndian.ToUInt16(d, i); //00..01
            i+= 2;
            Char protocol = ASCII.toChar(d[i]); //02
            i += 1;
            // The header is 3 bytes, so the fields start at offset 3; tracing the widths below,
            // the last field ends at offset 90.
            if ((protocol == 'A') && (revision == 90)) 
            {
                UInt32 _uint;
                bool _bool;

                // The interface type is a single byte here, widened into the UInt32 parameter.
                byte _byte = BitConverterLittleEndian.ToUInt8(d, i);
                i++;
                System_internal.interfaceType.RefreshWith(_byte);

                float _supplyCurrent = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                System_internal.supplyCurrent.RefreshWith(_supplyCurrent);

                float _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                System_internal.v15.RefreshWith(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                System_internal.v24.RefreshWith(_float);

                _uint = BitConverterLittleEndian.ToUInt32(d, i);
                i += 4;
                System_internal.hoursRun.RefreshWith(_uint);

                _bool = BitConverterLittleEndian.ToBool(d, i);
                i++;
                // Beam settings span offsets 20 to 44: a 1-byte enable, five 4-byte floats and a
                // 4-byte trip mask.
                Beam_internal.enable.Silent_update_of_interface_param(_bool);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Beam_internal.pdemand.Silent_update_of_interface_param(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Beam_internal.pslew.Silent_update_of_interface_param(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Beam_internal.sdemand.Silent_update_of_interface_param(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Beam_internal.sslew.Silent_update_of_interface_param(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Beam_internal.sdemandlimit.Silent_update_of_interface_param(_float);

                _uint = BitConverterLittleEndian.ToUInt32(d, i);
                i += 4;
                Beam_internal.tripmask.Silent_update_of_interface_param(new HPEBeam_BeamFault(_uint));

                // Offsets 45 to 49 are stepped over without being read, so the beam temperature
                // starts at offset 50; changing this skip moves every later field.
                i += 4;
                i++;

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Beam_internal.temperature.RefreshWith(_float);

                _uint = BitConverterLittleEndian.ToUInt32(d, i);
                i += 4;
                Beam_internal.compensation.Silent_update_of_interface_param(_uint);

                _uint = BitConverterLittleEndian.ToUInt32(d, i);
                i += 4;
                Beam_internal.tripCounter.RefreshWith(_uint);

                _bool = BitConverterLittleEndian.ToBool(d, i);
                i++;
                Beam_internal.range.Silent_update_of_interface_param(_bool);

                _bool = BitConverterLittleEndian.ToBool(d, i);
                i++;
                Beam_internal.openLoopControl.Silent_update_of_interface_param(_bool);

                _bool = BitConverterLittleEndian.ToBool(d, i);
                i++;
                // Grid settings start at offset 64 and filament settings at 73.
                Grid_internal.enable.Silent_update_of_interface_param(_bool);

                _uint = BitConverterLittleEndian.ToUInt32(d, i);
                i += 4;
                Grid_internal.tripmask.Silent_update_of_interface_param(new HPEBeam_GridFault(_uint));

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Grid_internal.temperature.RefreshWith(_float);

                _bool = BitConverterLittleEndian.ToBool(d, i);
                i += 1;
                Filament_internal.enable.Silent_update_of_interface_param(_bool);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Filament_internal.pdemand.Silent_update_of_interface_param(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Filament_internal.pslew.Silent_update_of_interface_param(_float);

                _uint = BitConverterLittleEndian.ToUInt32(d, i);
                i += 4;
                Filament_internal.tripmask.Silent_update_of_interface_param(new HPEBeam_FilamentFault(_uint));

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Filament_internal.temperature.RefreshWith(_float);


            }
            else
            {
                onDebugMessage("This library does not support this newer protocol revision=" + protocol.ToString() + ". Fallback to earlier version ");
            }
        }

        /// <summary>
        /// Same layout and header checks as ReadBackProtocol_ALL2, called once from Connect; the
        /// two offset walks must stay in step when the layout changes.
        /// </summary>
        void ReadBackProtocol_ALL2_ON_CONNECTION()
        {
            var d = System_internal.GetOutputAll2();
            int i = 0;
            UInt16 revision = BitConverterEndian.ToUInt16(d, i); //00..01
            i += 2;
            Char protocol = ASCII.toChar(d[i]); //02
            i += 1;
            if ((protocol == 'A') && (revision == 90))
            {
                UInt32 _uint;
                bool _bool;

                byte _byte = BitConverterLittleEndian.ToUInt8(d, i);
                i++;
                System_internal.interfaceType.RefreshWith(_byte);

                float _supplyCurrent = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                System_internal.supplyCurrent.RefreshWith(_supplyCurrent);

                float _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                System_internal.v15.RefreshWith(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                System_internal.v24.RefreshWith(_float);

                _uint = BitConverterLittleEndian.ToUInt32(d, i);
                i += 4;
                System_internal.hoursRun.RefreshWith(_uint);

                _bool = BitConverterLittleEndian.ToBool(d, i);
                i++;
                Beam_internal.enable.RefreshWith(_bool);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Beam_internal.pdemand.RefreshWith(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Beam_internal.pslew.RefreshWith(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Beam_internal.sdemand.RefreshWith(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Beam_internal.sslew.RefreshWith(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Beam_internal.sdemandlimit.RefreshWith(_float);

                _uint = BitConverterLittleEndian.ToUInt32(d, i);
                i += 4;
                Beam_internal.tripmask.RefreshWith(new HPEBeam_BeamFault(_uint));

                // The same five unread bytes as in the polling parse.
                i += 4;
                i++;

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Beam_internal.temperature.RefreshWith(_float);

                _uint = BitConverterLittleEndian.ToUInt32(d, i);
                i += 4;
                Beam_internal.compensation.RefreshWith(_uint);

                _uint = BitConverterLittleEndian.ToUInt32(d, i);
                i += 4;
                Beam_internal.tripCounter.RefreshWith(_uint);

                _bool = BitConverterLittleEndian.ToBool(d, i);
                i++;
                Beam_internal.range.RefreshWith(_bool);

                _bool = BitConverterLittleEndian.ToBool(d, i);
                i++;
                Beam_internal.openLoopControl.RefreshWith(_bool);

                _bool = BitConverterLittleEndian.ToBool(d, i);
                i++;
                Grid_internal.enable.RefreshWith(_bool);

                _uint = BitConverterLittleEndian.ToUInt32(d, i);
                i += 4;
                Grid_internal.tripmask.RefreshWith(new HPEBeam_GridFault(_uint));

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Grid_internal.temperature.RefreshWith(_float);

                _bool = BitConverterLittleEndian.ToBool(d, i);
                i += 1;
                Filament_internal.enable.RefreshWith(_bool);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Filament_internal.pdemand.RefreshWith(_float);

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Filament_internal.pslew.RefreshWith(_float);

                _uint = BitConverterLittleEndian.ToUInt32(d, i);
                i += 4;
                Filament_internal.tripmask.RefreshWith(new HPEBeam_FilamentFault(_uint));

                _float = BitConverterLittleEndian.ToSingle(d, i);
                i += 4;
                Filament_internal.temperature.RefreshWith(_float);


            }
            else
            {
                onDebugMessage("This library does not support this newer protocol revision=" + protocol.ToString() + ". Fallback to earlier version ");
            }
        }

        public ConnectionStates Poll()
        {
            // Stays Connected unless a forced disconnect or a timeout changes it.
            var retVal = ConnectionStates.Connected;
            try
            {
                ReadBackChangingReadOnlyParameters();
                // Checked after the reads, so a RESET or RESTART sent during this poll's write
                // step is reported on the same poll.
                if (System_internal.ForceDisconnect)
                {
                    // The flag is cleared here, so Connecting is returned once for each forced
                    // disconnect.
                    System_internal.ForceDisconnect = false;
                    retVal = ConnectionStates.Connecting;
                }
            }
            catch (Core.FennovanProtocol.TimeoutException e)
            {
                // Only a timeout changes the state; protocol errors and any other exception are
                // logged and the unit stays Connected.
                retVal = ConnectionStates.AwaitingConnection;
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
            // Runs on every poll, after success or after any caught exception.
            onMonitorChange();

            return retVal;
        }
        private void GetAllOutputParams()
        {
            // Each output reads its own parameters. Connect calls this after the system parameters
            // have been read.
            Beam_internal.GetAllParams();
            Grid_internal.GetAllParams();
            Filament_internal.GetAllParams();
        }
        private void CheckForAndSetAllOutputReadWriteParams()
        {
            // System writes go first, so a RESET or RESTART issued there goes out before the
            // output writes in the same pass.
            System_internal.CheckForAndSetReadWriteParams();
            Beam_internal.CheckForAndSetReadWriteParams();
            Grid_internal.CheckForAndSetReadWriteParams();
            Filament_internal.CheckForAndSetReadWriteParams();
        }

        public void Open(string port)
        {
            // Must run before Connect or Poll, since every read goes through this port.
            System_internal.Open(port);
        }

        public void Close()
        {
            System_internal.Close();
        }
    }
}
