/*
 * Drives the EG353 supply. The EG353 facade exposes system, module and output interfaces and hands
 * a pollable unit to a background update task that owns the connection. To connect, the unit reads
 * identity, fixed and current values. On each poll it reads the changing values either command by
 * command (protocol 1) or as one binary buffer (protocol 2), then calls the monitor callback.
 * Writes made through the interfaces wait in parameter objects and are sent only when the unit
 * flushes them: between reads, and on every cycle while polling is off.
 */
using BriraDex.Power.Protocol.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using ConnectionStates = BriraDex.Power.Protocol.Core.V1.ConnectionStates;
using static BriraDex.Power.Protocol.Core.V1.SimplePsu;

namespace BriraDex.Power.Protocol.EG353.V1
{
    /// <summary>
    /// Component objects are created once in the constructor and never replaced, so references
    /// taken from these properties stay valid across Open and Close.
    /// </summary>
    public class EG353 : Core.V1.PowerSupply
    {
        #region External Interface
        public ISystem_EG353 System { get; }
        public IModule_EG353 Grounded { get; }
        public IModule_EG353 Floating { get; }
        public IOutput_EG353 Beam { get; }
        public IOutput_EG353 Suppressor { get; }
        public IOutput_EG353 Extractor { get; }
        public IOutput_EG353 Filament { get; }

        /// <summary>
        /// Fixed order Beam, Filament, Extractor, Suppressor. This differs from the order used by
        /// the polling reads and the CSV columns.
        /// </summary>
        public IReadOnlyList<IOutput_EG353> Outputs { get; }
        #endregion
        private Core.V1.UnitUpdateTask pollingEngine;
        private EG353Unit_WithPollableInterface pollablePSU;
        private readonly List<IOutput_EG353> local;

        public EG353()
        {
            this.pollablePSU = new EG353Unit_WithPollableInterface(onMonitorChange, onDebugMessage);
            this.System = pollablePSU.System_internal;
            this.Grounded = pollablePSU.Grounded_internal;
            this.Floating = pollablePSU.Floating_internal;
            this.Beam = pollablePSU.Beam_internal;
            this.Suppressor = pollablePSU.Suppressor_internal;
            this.Extractor = pollablePSU.Extractor_internal;
            this.Filament = pollablePSU.Filament_internal;

            this.local = new List<IOutput_EG353>();
            this.local.Add(Beam);
            this.local.Add(Filament);
            this.local.Add(Extractor);
            this.local.Add(Suppressor);
            this.Outputs = this.local.AsReadOnly();

            // The update task is started here, before any port is opened. Open and Close only pass
            // the port through to it, and ConnectionState reports its state.
            this.pollingEngine = new Core.V1.UnitUpdateTask(pollablePSU, onConnectionChange);
            this.pollingEngine.Start();
            this.pollingEngine.DebugMessage += onDebugMessage;
        }

        public override void Open(string port)
        {
            pollingEngine.Open(port);
        }
        public override void Close()
        {
            pollingEngine.Close();
        }

        public override ConnectionStates ConnectionState
        {
            get
            {
                return pollingEngine.Connectionstate;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(200);

            sb.Append(this.System.ToString() + ", ");

            String firmwareGnd = this.pollablePSU.Grounded_internal.SoftwareVersion;
            String firmwareFloat = this.pollablePSU.Floating_internal.SoftwareVersion;

            sb.Append("Firmware:");

            // The versions are cached strings; when they are equal the value is printed once.
            if (firmwareGnd == firmwareFloat)
            {
                sb.Append(firmwareFloat);
            }
            else if (firmwareGnd != "unknown" && firmwareFloat == "r0")
            {
                sb.Append(firmwareGnd + "(interlock is open)");
            }
            else
            {
                sb.Append("GND=" + firmwareGnd + "FLOAT=" + firmwareFloat + "(Mixed versions not recommended)");
            }
            
            return sb.ToString();
        }
        /// <summary>
        /// Columns are the base columns, then the two modules, system status and the outputs in the
        /// order Beam, Suppressor, Extractor, Filament, with a comma added here after each.
        /// </summary>
        public override string ToCsvHeader()
        {
            StringBuilder sb = new StringBuilder(200);
            sb.Append(base.ToCsvHeader());
            sb.Append(Grounded.ToCsvHeader() + ",");
            sb.Append(Floating.ToCsvHeader() + ",");
            sb.Append(System.SystemStatus.ToCsvHeader() + ",");
            sb.Append(Beam.ToCsvHeader() + ",");
            sb.Append(Suppressor.ToCsvHeader() + ",");
            sb.Append(Extractor.ToCsvHeader() + ",");
            sb.Append(Filament.ToCsvHeader());
            return sb.ToString();
        }
        /// <summary>
        /// Values must follow the same order as ToCsvHeader. Unlike the header, no comma is added
        /// after the module and system status values, so those separators must come from their own
        /// ToCsv; EG353_SystemStatus.ToCsv ends with one.
        /// </summary>
        public override string ToCsv()
        {
            StringBuilder sb = new StringBuilder(200);
            sb.Append(base.ToCsv());
            sb.Append(Grounded.ToCsv());
            sb.Append(Floating.ToCsv());
            sb.Append(System.SystemStatus.ToCsv());
            sb.Append(Beam.ToCsv() + ",");
            sb.Append(Suppressor.ToCsv() + ",");
            sb.Append(Extractor.ToCsv() + ",");
            sb.Append(Filament.ToCsv());
            return sb.ToString();
        }

    }


    /// <summary>
    /// Implements the contract the update task drives. Every component object shares the single
    /// Device from System_internal, so all reads and writes go over one link.
    /// </summary>
    class EG353Unit_WithPollableInterface : Core.V1.IUnitControlForPollingTask
    {
        public EG353System System_internal;
        public EG353Module Grounded_internal;
        public EG353Module Floating_internal;
        public VoltageOutput_EG353 Beam_internal;
        public VoltageOutput_EG353 Suppressor_internal;
        public VoltageOutput_EG353 Extractor_internal;
        public CurrentOutput_EG353 Filament_internal;

        Action onMonitorChange;
        Action<string> onDebugMessage;
        /// <summary>
        /// Round-robin slot for the slow protocol 1 reads, advanced once per ReadBackProtocol1
        /// call.
        /// </summary>
        private int count;
        /// <summary>
        /// Gates the protocol 2 reads of module temperature and 24 V values, which the combined
        /// buffer does not carry.
        /// </summary>
        private TimerExpiry timer_p2 = new TimerExpiry(2000);

        /// <summary>
        /// Each module and output gets the system's Device plus a short and a long name. Outputs
        /// also name their module: Beam sits on GROUNDED, the others on FLOATING.
        /// </summary>
        public EG353Unit_WithPollableInterface()
        {
            System_internal = new EG353System();
            Grounded_internal = new EG353Module(System_internal.GetDevice(), "GND", "GROUNDED");
            Floating_internal = new EG353Module(System_internal.GetDevice(), "FD", "FLOATING");
            Beam_internal = new VoltageOutput_EG353(System_internal.GetDevice(), "B", "BEAM", "GROUNDED");
            Suppressor_internal = new VoltageOutput_EG353(System_internal.GetDevice(), "S", "SUPPRESSOR", "FLOATING");
            Extractor_internal = new VoltageOutput_EG353(System_internal.GetDevice(), "E", "EXTRACTOR", "FLOATING");
            Filament_internal = new CurrentOutput_EG353(System_internal.GetDevice(), "F", "FILAMENT", "FLOATING");
        }
        public EG353Unit_WithPollableInterface(Action onMonitorChange, Action<String> onDebugMessage) : this()
        {
            this.onMonitorChange = onMonitorChange;
            this.onDebugMessage = onDebugMessage;
        }

        #region IUnitControlForPollingTask members
        /// <summary>
        /// Reads SYSTYPE and accepts the unit if the type contains EG353, EG323 or IB303. Any other
        /// string is rejected, including the initial value unknown.
        /// </summary>
        public bool CheckForUnitResponse()
        {
            System_internal.GetSystemType();

            if (System_internal.SystemType.Contains("EG353") || System_internal.SystemType.Contains("EG323") || System_internal.SystemType.Contains("IB303"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The order matters. GetAllParams reads the protocol version that
        /// ReadBackChangingReadOnlyParameters uses to choose its path. The status read just before
        /// the floating block decides whether that module is read at all.
        /// </summary>
        public void Connect()
        {
            System_internal.GetAllParams();
            Grounded_internal.GetSoftwareVersion();
            GetAllOutputParams();
            onDebugMessage.Invoke(System_internal.ToString());
            // Use this for InitialRead (reads polled Read Only params)
            ReadBackChangingReadOnlyParameters();

            //Now read the module params that don't change
            Grounded_internal.GetTemperature();
            Grounded_internal.GetV24();
            Grounded_internal.GetVariant();

            System_internal.GetSystemStatus();
            if (!(System_internal.SystemStatus.ChamberInterlockOpen))
            {
                // Failures on the floating module are swallowed so Connect still succeeds with
                // only the grounded side read.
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
        /// Protocol 2 is used only when the cached version is exactly 2. The initial 0, and any
        /// other value, take protocol 1.
        /// </summary>
        private void ReadBackChangingReadOnlyParameters()
        {
            if (System_internal.ProtocolVersion == 2)
            {
                ReadBackProtocol2();
            }
            else
            {
                ReadBackProtocol1();
            }
        }

        //EG353 project uses the version of the communication in the changemap.
        //This protocol has backward compatibility with previous versions.
        private void ReadBackProtocol1()
        {

            // numCommands counts the slow-read slots passed so far, and only the slot equal to
            // count runs. With the interlock closed there are four slots: count 0 reads grounded
            // temperature, 1 grounded 24 V, 2 floating temperature and 3 floating 24 V. Count then
            // wraps to 0, so each slow value is read every fourth call.
            int numCommands = 0;
            System_internal.GetSystemStatus();
            // Pending writes are flushed after every read, so a caller's change waits for at most
            // one read rather than the whole sequence.
            CheckForAndSetAllOutputReadWriteParams();
            if (count == numCommands++)
            {
                Grounded_internal.GetTemperature();
            }
            if (count == numCommands++)
            {
                Grounded_internal.GetV24();
            }

            Beam_internal.GetPActual();
            CheckForAndSetAllOutputReadWriteParams();
            Beam_internal.GetPMonitor();
            CheckForAndSetAllOutputReadWriteParams();
            Beam_internal.GetSMonitor();
            CheckForAndSetAllOutputReadWriteParams();
            Beam_internal.GetOutputStatus();
            CheckForAndSetAllOutputReadWriteParams();
            Beam_internal.GetFaults();
            CheckForAndSetAllOutputReadWriteParams();
            // The floating module and its three outputs are read only while the interlock is
            // closed. Errors are swallowed, and the affected values keep their last readings.
            if (!(System_internal.SystemStatus.ChamberInterlockOpen))
            {
                try
                {
                    if (count == numCommands++)
                    {
                        Floating_internal.GetTemperature();
                    }

                    if (count == numCommands++)
                    {
                        Floating_internal.GetV24();
                    }
                    
                    Extractor_internal.GetPActual();
                    CheckForAndSetAllOutputReadWriteParams();
                    Extractor_internal.GetPMonitor();
                    CheckForAndSetAllOutputReadWriteParams();
                    Extractor_internal.GetSMonitor();
                    CheckForAndSetAllOutputReadWriteParams();
                    Extractor_internal.GetOutputStatus();
                    CheckForAndSetAllOutputReadWriteParams();
                    Extractor_internal.GetFaults();
                    CheckForAndSetAllOutputReadWriteParams();
                    Suppressor_internal.GetPActual();
                    CheckForAndSetAllOutputReadWriteParams();
                    Suppressor_internal.GetPMonitor();
                    CheckForAndSetAllOutputReadWriteParams();
                    Suppressor_internal.GetSMonitor();
                    CheckForAndSetAllOutputReadWriteParams();
                    Suppressor_internal.GetOutputStatus();
                    CheckForAndSetAllOutputReadWriteParams();
                    Suppressor_internal.GetFaults();
                    CheckForAndSetAllOutputReadWriteParams();
                    Filament_internal.GetPActual();
                    CheckForAndSetAllOutputReadWriteParams();
                    Filament_internal.GetPMonitor();
                    CheckForAndSetAllOutputReadWriteParams();
                    Filament_internal.GetSMonitor();
                    CheckForAndSetAllOutputReadWriteParams();
                    Filament_internal.GetOutputStatus();
                    CheckForAndSetAllOutputReadWriteParams();
                    Filament_internal.GetFaults();
                    CheckForAndSetAllOutputReadWriteParams();
                }
                catch { }
            }
            else
            {
                // Counts the two skipped floating slots so the cycle stays four calls long; on
                // those calls no slow value is read.
                numCommands = numCommands + 2;
            }

            // Wraps count once it reaches the number of slots counted in this pass.
            if (++count >= numCommands)
            {
                count = 0;
            }
        }

        //New Protocol which returns the entire output buffer in one command.
        private void ReadBackProtocol2()
        {
            // The buffer holds a 2-byte identity, a 1-byte revision, a 2-byte system status, then
            // one block per output in the order Beam, Extractor, Suppressor, Filament.
            int index = 0;
            uint identity = 0;
            uint statusBits = 0;
            char revision;
            byte[] buf = System_internal.GetOutputAll();
            // The identity is read only to step past it.
            identity = BitConverterEndian.ToUInt16(buf, index);
            index += 2;
            revision = (char)buf[index];
            index++;
            // Revision A blocks are 24 bytes, so the data spans 3 + 2 + 4 × 24 = 101 bytes.
            if (revision == 'A')
            {
                statusBits = BitConverterEndian.ToUInt16(buf, index);
                index += 2;
                System_internal.systemStatus.RefreshWith(new EG353_SystemStatus(statusBits));
                index = ConvertOutput_Protocol1_RevA(Beam_internal, buf, index);
                index = ConvertOutput_Protocol1_RevA(Extractor_internal, buf, index);
                index = ConvertOutput_Protocol1_RevA(Suppressor_internal, buf, index);
                index = ConvertOutput_Protocol1_RevA(Filament_internal, buf, index);
            }
            else if (revision == 'B')
            {
                // Revision B blocks are 16 bytes, so the data spans 3 + 2 + 4 × 16 = 69 bytes.
                statusBits = BitConverterEndian.ToUInt16(buf, index);
                index += 2;
                System_internal.systemStatus.RefreshWith(new EG353_SystemStatus(statusBits));
                index = ConvertOutput_Protocol1_RevB(Beam_internal, buf, index);
                index = ConvertOutput_Protocol1_RevB(Extractor_internal, buf, index);
                index = ConvertOutput_Protocol1_RevB(Suppressor_internal, buf, index);
                index = ConvertOutput_Protocol1_RevB(Filament_internal, buf, index);
            }
            else if (revision == 'C')
            {
                statusBits = BitConverterEndian.ToUInt16(buf, index);
                index += 2;
                System_internal.systemStatus.RefreshWith(new EG353_SystemStatus(statusBits));
                index = ConvertOutput_Protocol1_RevB(Beam_internal, buf, index);
                // Revision C uses the B block but has 16 extra bytes after Beam, which are stepped
                // over, for 85 bytes in all.
                index += 16;
                index = ConvertOutput_Protocol1_RevB(Extractor_internal, buf, index);
                index = ConvertOutput_Protocol1_RevB(Suppressor_internal, buf, index);
                index = ConvertOutput_Protocol1_RevB(Filament_internal, buf, index);
            }
            else
            {
                // Any other revision sets the cached version to 1, so the next call takes the
                // command-by-command path. Nothing is decoded this time, and status and outputs
                // keep their previous values.
                System_internal.protocolVersion.RefreshWith(1);
                onDebugMessage.Invoke("This library does not support this newer protocol revision=" + revision + ". Fallback to earlier version ");
            }
            // These module values are read only when the timer has expired, after which the timer
            // restarts, so they are not refreshed on every poll.
            if (timer_p2.Expired)
            {
                //Read the values which do not get updated during above dataset request.
                Grounded_internal.GetTemperature();
                Grounded_internal.GetV24();

                if (!(System_internal.SystemStatus.ChamberInterlockOpen))
                {
                    try
                    {
                        Floating_internal.GetTemperature();
                        Floating_internal.GetV24();
                        Floating_internal.GetVariant();
                    }
                    catch { }
                }
                timer_p2.Reset();
            }
            // THEN Execute the commads that are pending  
            CheckForAndSetAllOutputReadWriteParams();
        }
        //Maps from the data buffer that returns from the PSU to the class member variables.
        private int ConvertOutput_Protocol1_RevA(Output_EG353 output, byte[] buf, int index)
        {
            // Stamped as each block is decoded.
            output.timestamp.RefreshWith(output.GetTimestamp());
            uint statusBits = BitConverterEndian.ToUInt16(buf, index);
            index += 2;
            output.outputStatus.RefreshWith(new EG353_OutputStatus(statusBits));

            statusBits = BitConverterEndian.ToUInt16(buf, index);
            index += 2;
            output.faults.RefreshWith(new EG353_FaultFlags(statusBits));


            float val = BitConverterEndian.ToSingle(buf, index);
            index += 4;
            output.pactual.RefreshWith(val);
            val = BitConverterEndian.ToSingle(buf, index);
            index += 4;
            output.pmonitor.RefreshWith(val);
            index += 4; // skip vactual and vmonitor
            val = BitConverterEndian.ToSingle(buf, index);
            index += 4;
            output.smonitor.RefreshWith(val);
            index += 4; // skip canmonitor
            return (index);
        }
        /// <summary>
        /// Decodes one 16-byte block with no skipped fields: status at 0, faults at 2, pactual at
        /// 4, pmonitor at 8, smonitor at 12. Called at 5 it returns 21.
        /// </summary>
        private int ConvertOutput_Protocol1_RevB(Output_EG353 output, byte[] buf, int index)
        {
            output.timestamp.RefreshWith(output.GetTimestamp());
            uint statusBits = BitConverterEndian.ToUInt16(buf, index);
            index += 2;
            output.outputStatus.RefreshWith(new EG353_OutputStatus(statusBits));

            statusBits = BitConverterEndian.ToUInt16(buf, index);
            index += 2;
            output.faults.RefreshWith(new EG353_FaultFlags(statusBits));


            float val = BitConverterEndian.ToSingle(buf, index);
            index += 4;
            output.pactual.RefreshWith(val);
            val = BitConverterEndian.ToSingle(buf, index);
            index += 4;
            output.pmonitor.RefreshWith(val);
            val = BitConverterEndian.ToSingle(buf, index);
            index += 4;
            output.smonitor.RefreshWith(val);
            return (index);
        }
        //Context: implements the virtual (eg.abstract) Poll() 
        //@return A new connection status (copied to global controlling thread)
        public ConnectionStates Poll()
        {
            // Stays Connected unless a timeout gives AwaitingConnection or a reset or restart
            // gives Connecting. Protocol errors and every other exception are only logged.
            ConnectionStates cs = ConnectionStates.Connected;

            if (System_internal.PollingState)
            {
                try
                {
                    ReadBackChangingReadOnlyParameters();
                    // Reset and restart set this flag when the readback flushes them; clearing it
                    // here means each command causes one reconnect.
                    if (System_internal.ForceDisconnect)
                    {
                        System_internal.ForceDisconnect = false;
                        cs = ConnectionStates.Connecting;
                    }
                }
                catch (Exception e) when (e is Core.FennovanProtocol.TimeoutException)
                {
                    cs = ConnectionStates.AwaitingConnection;
                    onDebugMessage($"Poll:{e.Message}");
                }
                catch (Exception e) when (e is Core.FennovanProtocol.ErrorException)
                {
                    onDebugMessage($"Poll:{e.Message}");
                }
                catch (Exception e) // This handles all other exceptions
                {
                    onDebugMessage($"Poll:{e.Message}");

                }
                // Runs after every polling pass, failed ones included.
                onMonitorChange();
            }
            else
            {
                CheckForAndSetAllOutputReadWriteParams(); // Force previously changed write commands
                // The short sleep keeps this branch from spinning while polling is off.
                Thread.Sleep(4);
            }
            return cs;

        }

        private void GetAllOutputParams()
        {
            Beam_internal.GetAllParams();
            Extractor_internal.GetAllParams();
            Suppressor_internal.GetAllParams();
            Filament_internal.GetAllParams();
        }

        /// <summary>
        /// System commands go first, then the outputs in the order Beam, Extractor, Suppressor,
        /// Filament.
        /// </summary>
        private void CheckForAndSetAllOutputReadWriteParams()
        {
            System_internal.CheckForAndSetReadWriteParams();
            Beam_internal.CheckForAndSetReadWriteParams();
            Extractor_internal.CheckForAndSetReadWriteParams();
            Suppressor_internal.CheckForAndSetReadWriteParams();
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
        #endregion





    }

    /// <summary>
    /// Each parameter field caches a value under the device name given. Read-write and command
    /// parameters are sent by CheckForAndSetReadWriteParams.
    /// </summary>
    class EG353System : Core.V1.SimplePsu, ISystem_EG353
    {
        // if we are obtaining any high level information in the Connection states,
        // this can select disconnect / reconnect  in the polling thread
        public bool ForceDisconnect = false;
        // if polling off, then set and get async on std params above (forcing disconnect / reconnect)
        public bool PollingState = true;

        #region Parameters
        protected internal Core.V1.Param_Command clearallfaultflags = new Core.V1.Param_Command("clearfaultflags");
        protected internal Core.V1.Param_Command reboot = new Core.V1.Param_Command("reboot");
        protected internal Core.V1.Param_Command reset = new Core.V1.Param_Command("reset");
        /// <summary>
        /// Starts at 0, so the protocol 1 path is used until GetProtocolVersion reads the real
        /// value.
        /// </summary>
        protected internal Core.V1.Param_Readonly<uint> protocolVersion = new Core.V1.Param_Readonly<uint>("protocolversion", 0u);
        /// <summary>
        /// Starts as unknown, which CheckForUnitResponse rejects.
        /// </summary>
        protected internal Core.V1.Param_Readonly<string> systemType = new Core.V1.Param_Readonly<string>("systemtype", "unknown");
        protected internal Core.V1.Param_ReadWrite<string> serialNumber = new Core.V1.Param_ReadWrite<string>("serialnumber", "");
        protected internal Core.V1.Param_ReadWrite<string> serviceMode = new Core.V1.Param_ReadWrite<string>("servicemode", "");
        protected internal Core.V1.Param_Readonly<EG353_SystemStatus> systemStatus = new Core.V1.Param_Readonly<EG353_SystemStatus>("systemstatus", new EG353_SystemStatus(0));
        #endregion

        #region Constructor
        public EG353System() : base()
        {
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Used for RESET and RESTART. Setting ForceDisconnect makes the next Poll report
        /// Connecting.
        /// </summary>
        protected void RunCommand_WithDisconnectReconnect(string name, int Timeout = -1, int Retries = -1)
        {
            RunCommand(name, Timeout, Retries);
            ForceDisconnect = true;
        }
        /// <summary>
        /// CheckForAndSetReadWriteParams sends this parameter as CLEAR through SendIfChanged.
        /// </summary>
        public void ClearAllOutputFaultFlags()
        {
            clearallfaultflags.SendCommand();
        }
        /// <summary>
        /// Sent as RESTART, followed by a forced reconnect.
        /// </summary>
        public void Reboot()
        {
            reboot.SendCommand();
        }
        /// <summary>
        /// Sent as RESET, followed by a forced reconnect.
        /// </summary>
        public void ResetOutputs()
        {
            reset.SendCommand();
        }
        public uint ProtocolVersion
        {
            get
            {
                return protocolVersion.GetValue();
            }
        }
        public void GetProtocolVersion()
        {
            this.protocolVersion.RefreshWith(Convert.ToUInt32(this.GetInteger("PROTOCOL")));
        }
        public string SystemType
        {
            get
            {
                return systemType.GetValue();
            }
        }
        public void GetSystemType()
        {
            this.systemType.RefreshWith(GetString("SYSTYPE"));
        }
        public string SerialNumber
        {
            get
            {
                return this.serialNumber.GetValue();
            }
            set
            {
                this.serialNumber.SetValue(value);
            }
        }
        public void GetSerialNumber()
        {
            this.serialNumber.RefreshWith(this.GetString("SER"));
        }
        public string ServiceMode
        {
            get
            {
                return serviceMode.GetValue();
            }
            set
            {
                serviceMode.SetValue(value);
            }
        }
        /// <summary>
        /// A failed PASSWORD read is stored as an empty string instead of throwing, so GetAllParams
        /// and Connect carry on.
        /// </summary>
        public void GetServiceMode()
        {
            try
            {
                this.serviceMode.RefreshWith(GetString("PASSWORD"));
            }
            catch
            {
                this.serviceMode.RefreshWith("");
            }
        }
        public EG353_SystemStatus SystemStatus
        {
            get
            {
                return systemStatus.GetValue();
            }
        }

        public void GetSystemStatus()
        {
            this.systemStatus.RefreshWith(new EG353_SystemStatus(this.GetRegister("STAT")));
        }
        /// <summary>
        /// Fetches the combined buffer that ReadBackProtocol2 decodes.
        /// </summary>
        public byte[] GetOutputAll()
        {
            return this.GetBuffer("ALL", 500);
        }
        /// <summary>
        /// The UserProtocol methods pass a raw command straight to the device protocol with the
        /// given timeout, bypassing the cached parameters and the pending-write flush.
        /// </summary>
        public string UserProtocol_GetString(string command, int timeout)
        {
            return GetDevice().protocol.GetParameter(command, timeout);
        }
        public void UserProtocol_SetString(string command, string value, int timeout)
        {
            GetDevice().protocol.SetParameter(command, value, timeout);
        }
        public float UserProtocol_GetFloat(string command, int timeout)
        {
            return GetDevice().protocol.GetFloat(command, timeout);
        }
        public void UserProtocol_SetFloat(string command, float value, int timeout)
        {
            GetDevice().protocol.SetFloat(command, value, timeout);
        }
        public void UserProtocol_Command(string command, int timeout)
        {
            GetDevice().protocol.RunCommand(command, timeout);
        }
        public void Open(string port)
        {
            // Opens the serial port at 115200 baud.
            OpenComPort(port, 115200);
        }

        public Device GetDevice()
        {
            return device;
        }
        /// <summary>
        /// Reads SYSTYPE, PROTOCOL, SER and PASSWORD. The version must be read here for the poll to
        /// choose protocol 2.
        /// </summary>
        public void GetAllParams()
        {
            this.GetSystemType();
            this.GetProtocolVersion();
            serialNumber.RefreshWith(this.GetString, "SER");
            this.GetServiceMode();
        }
        #endregion
        #region Internal Methods

        /// <summary>
        /// Sends in the order CLEAR, RESET, RESTART, then the serial number and service mode
        /// writes.
        /// </summary>
        public void CheckForAndSetReadWriteParams()
        {
            clearallfaultflags.SendIfChanged(this.RunCommand, "CLEAR");
            reset.SendIfChanged(this.RunCommand_WithDisconnectReconnect, "RESET");
            reboot.SendIfChanged(this.RunCommand_WithDisconnectReconnect, "RESTART");
            serialNumber.SendIfChanged(this.SetString, "SER");
            serviceMode.SendIfChanged(this.SetString, "PASSWORD");
        }

        /// <summary>
        /// Uses cached values only; nothing is read from the device.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(200);
            sb.Append("SYSTYPE:" + SystemType);
            sb.Append(", SERIAL:" + SerialNumber);
            return sb.ToString();
        }

        public void EnablePolling(bool poll_state)
        {
            // Poll reads this flag; while it is false, Poll only flushes pending writes.
            this.PollingState = poll_state;
            System.Threading.Thread.Sleep(50); // Allow time for polling thread to exit
        }
        #endregion
    }
}
