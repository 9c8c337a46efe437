using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Threading;

using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.EG603.V1
{
    internal class EG603System : SimplePsu, ISystem_EG603
    {
        public bool ForceDisconnect;
        public bool PollingState = true;

        protected internal Param_Command clearallfaultflags = new Param_Command("clearfaultflags");
        protected internal Param_Command reboot = new Param_Command("reboot");
        protected internal Param_Command reset = new Param_Command("reset");
        protected internal Param_Readonly<uint> protocolVersion = new Param_Readonly<uint>("protocolversion", 0);
        protected internal Param_Readonly<string> systemType = new Param_Readonly<string>("systemtype", "unknown");   // Form: "EG603"
        protected internal Param_ReadWrite<string> serialNumber = new Param_ReadWrite<string>("serialnumber", "Empty");   // Form: "123456"

        protected internal Param_ReadWrite<string> serviceMode = new Param_ReadWrite<string>("servicemode", "nor");
        protected internal Param_Readonly<EG603_SystemStatus> systemStatus = new Param_Readonly<EG603_SystemStatus>("systemstatus", new EG603_SystemStatus(0));
        protected internal Param_ReadWrite<string> moduleVersions = new Param_ReadWrite<string>("moduleversion", "0|0");
        protected internal Param_ReadWrite<string> internalSensors = new Param_ReadWrite<string>("internalsensors", "0|0");

        /// <summary>
        /// Row i gives the name and unit for the i-th '|' field of the TEMP reply.
        /// </summary>
        string[,] sensornames = new string[,]           // Form is "string|float|string" could use hashes instead for other protocols
            {   {"Temp GND","°C"},
                {"Temp FLT","°C"}
            };

        public EG603System() : base()
        {
        }

        public void ClearAllOutputFaultFlags()
        {
            clearallfaultflags.SendCommand();
        }

        public void Reboot()   // Like power cycle
        {
            reboot.SendCommand();
        }

        public void ResetOutputs()   // like Reboot
        {
            reset.SendCommand();
        }

        // Used by SimplePSU directly
        public uint ProtocolVersion { get { return protocolVersion.GetValue(); } }
        /// <summary>
        /// The default of -1 for timeout and retries is passed straight through to the base call.
        /// Convert.ToUInt32 throws on a negative reply rather than wrapping it.
        /// </summary>
        public void GetProtocolVersion() { protocolVersion.RefreshWith(Convert.ToUInt32(GetInteger("PROTOCOL", -1, -1))); }

        public string SystemType { get { return systemType.GetValue(); } }
        public void GetSystemType() { systemType.RefreshWith(GetString("SYSTYPE", -1, -1)); }

        public string SerialNumber { get { return serialNumber.GetValue(); } set { serialNumber.SetValue(value); } }

        // Not refreshable so no 'Get'
        public string ServiceMode { get { return serviceMode.GetValue(); } set { serviceMode.SetValue(value); } }

        public EG603_SystemStatus SystemStatus { get { return systemStatus.GetValue(); } }
        public void GetSystemStatus() { systemStatus.RefreshWith(new EG603_SystemStatus(GetRegister("STAT", -1, -1))); }

        public IEnumerable<ModuleVersion> ModuleVersions
        { // Note:  For single floaters / groundeds, just use this with [0]
            get
            {
                // The first field is always reported as GROUNDED. A FLOATING entry is added only
                // when a second field is present, so a reply with no '|' gives one entry.
                string[] vsns = moduleVersions.GetValue().Split('|');    // Recall "0|0"
                List<ModuleVersion> mvs = new List<ModuleVersion>();
                mvs.Add(new ModuleVersion("GROUNDED", vsns[0], ""));
                if (vsns.Length > 1) mvs.Add(new ModuleVersion("FLOATING", vsns[1], ""));   // Second version for floaters
                return mvs;
            }
        }
        public void GetModuleVersion() { moduleVersions.RefreshWith(GetString("SWVER", -1, -1)); }


        public IEnumerable<SensorReading> InternalSensors
        {   // "35.0|36.0"
            get
            {
                string[] vsns = internalSensors.GetValue().Split('|');    // Recall "0|0"
                List<SensorReading> mvs = new List<SensorReading>();

                int i = 0;
                foreach (string tmp in vsns)
                {
                    // Each '|' field is paired by position with a row of sensornames, so a reply
                    // with more than two fields runs past the table and throws. A field that is
                    // not an invariant-culture number makes float.Parse throw.
                    mvs.Add(new SensorReading(sensornames[i,0], float.Parse(tmp, CultureInfo.InvariantCulture), sensornames[i,1]));
                    i++;
                }

                return mvs;
            }
        }
        public void GetInternalSensors() { internalSensors.RefreshWith(GetString("TEMP", -1, -1)); }


        // only for ISystem > Embedded Class, works fine
        public void Open(string port)
        {
            // The port is always opened at 38400 baud, and no rate is taken from the caller.
            OpenComPort(port, 38400);
        }

        public SimplePsu.Device GetDevice()
        {
            return device;
        }

        public void GetAllParams()
        {
            // The system type is read first, then the protocol version and the serial number.
            GetSystemType();
            GetProtocolVersion();
            serialNumber.RefreshWith(GetString, "SER");
        }

        protected void RunCommand_WithDisconnectReconnect(string name, int Timeout = -1, int Retries = -1)
        {   // Only work for commands that safely go away when sent 

            RunCommand(name, Timeout, Retries);
            // The flag is set only after RunCommand returns, so a command that throws leaves
            // ForceDisconnect unchanged.
            ForceDisconnect = true;
        }



        public void CheckForAndSetReadWriteParams()
        {
            // Each command is written only when its parameter has changed. The five checks always
            // run in this order: clear, reset, restart, the serial number, then the service mode string.
            clearallfaultflags.SendIfChanged(RunCommand, "CLEAR");
            // RESET goes through the disconnect variant because the device power cycles and sends
            // no ACK or NAK. ForceDisconnect is then set so the link gets rebuilt.
            reset.SendIfChanged(RunCommand_WithDisconnectReconnect, "RESET");   // Causes a Power Cycle and reconnects to device - won't ack /NAK like a normal command                             
            reboot.SendIfChanged(RunCommand_WithDisconnectReconnect, "RESTART");
            serialNumber.SendIfChanged(SetString, "SER");
            serviceMode.SendIfChanged(SetString, "PASSWORD");
        }


        public override string ToString()
        {
            StringBuilder buf = new StringBuilder(200);
            buf.Append("SYSTYPE:" + SystemType);
            buf.Append(", SERIAL:" + SerialNumber);
            return buf.ToString();
        }

        // Hack fix for issue GUI1-26418 I5/EG603 BFCSys8.6.51 False reconnect issue
        public void EnablePolling(bool poll_state)
        {
            // The new state is set before the 50 ms sleep, so a command already running can finish
            // before the caller goes on.
            PollingState = poll_state;
            // Wait an outstanding command
            Thread.Sleep(50);
        }

    }  // End of EG603System
}
