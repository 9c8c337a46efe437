/*
 * Holds the cached system-level parameters of an HPEBeam supply and the calls that read or write
 * them over the inherited device connection. Each value lives in a Param_ object that starts at a
 * default. A GetX method refreshes that object from the device, and the matching property returns
 * only the cached value. Commands and writable values are set locally first and sent later by
 * CheckForAndSetReadWriteParams through SendIfChanged. The protected internal fields let
 * HPEBeamUnit_WithPollableInterface refresh values it decodes from the bulk ALL and ALL2 buffers.
 */
using System;
using System.Linq;
using System.Text;
using BriraDex.Power.Protocol.Core.V1;

namespace BriraDex.Power.Protocol.HPEBeam.V1
{    
    internal class HPEBeamSystem : SimplePsu, ISystem_HPEBeam
    {

        /// <summary>
        /// Set after a RESET or RESTART command runs; Poll in HPEBeamUnit_WithPollableInterface
        /// clears it and returns Connecting.
        /// </summary>
        public bool ForceDisconnect;
        /// <summary>
        /// The device command names differ from these parameter names: reboot is sent as RESTART,
        /// reset as RESET and clear as CLEAR, all from CheckForAndSetReadWriteParams.
        /// </summary>
        protected internal Param_Command reboot = new Param_Command("reboot");
        protected internal Param_Command reset = new Param_Command("reset");
        protected internal Param_Command clear = new Param_Command("clear");
        protected internal Param_Readonly<UInt32> protocolVersion = new Param_Readonly<UInt32>("protocolversion", 0);
        protected internal Param_Readonly<string> systemType = new Param_Readonly<string>("systemtype", "unknown");
        protected internal Param_ReadWrite<string> serialNumber = new Param_ReadWrite<string>("serialnumber", "");
        private Param_Readonly<string> softwareVersion = new Param_Readonly<string>("software", "unknown");
        private Param_Readonly<UInt32> hwVersion = new Param_Readonly<uint>("HWVER", 0);
        private Param_Readonly<UInt32> pluginID = new Param_Readonly<uint>("PLUGID", 0);
        private Param_Readonly<UInt32> profibusAddr = new Param_Readonly<uint>("PADDR", 0);        

        /// <summary>
        /// These five have no GetX method here; only the ALL2 parsers in
        /// HPEBeamUnit_WithPollableInterface fill them.
        /// </summary>
        protected internal Param_Readonly<UInt32> interfaceType = new Param_Readonly<uint>("interfacetype", 0);
        protected internal Param_Readonly<float> supplyCurrent = new Param_Readonly<float>("supplycurrent", 0);
        protected internal Param_Readonly<float> v15 = new Param_Readonly<float>("v15", 0);
        protected internal Param_Readonly<float> v24 = new Param_Readonly<float>("v24", 0);
        protected internal Param_Readonly<UInt32> hoursRun = new Param_Readonly<UInt32>("hoursrun", 0);
        /// <summary>
        /// Reads as NaN until GetTemperature or a poll fills it.
        /// </summary>
        protected internal Param_Readonly<float> temperature = new Param_Readonly<float>("temperature", float.NaN);
        protected internal Param_ReadWrite<string> serviceMode = new Param_ReadWrite<string>("servicemode", "unknown");
        protected internal Param_Readonly<HPEBeam_SystemStatus> systemStatus = new Param_Readonly<HPEBeam_SystemStatus>("systemstatus", new HPEBeam_SystemStatus(0));


        public HPEBeamSystem()
        {

        }        

        /// <summary>
        /// Calls SendCommand on the parameter; the RESTART command itself is issued from
        /// CheckForAndSetReadWriteParams through SendIfChanged.
        /// </summary>
        public void Reboot()
        {
            reboot.SendCommand();
        }

        public void ResetOutputs()
        {
            reset.SendCommand();
        }
        public void ClearAllOutputFaultFlags()
        {
            clear.SendCommand();
        }

        //getters & setters
        //Read parameters from HW
        public UInt32 ProtocolVersion
        {
            get { return protocolVersion.GetValue(); }
        }
        public void GetProtocolVersion()
        {
            // Convert.ToUInt32 throws OverflowException if the device reports a negative value.
            // The value stays 0 until this runs, and HPEBeamUnit_WithPollableInterface polls only
            // when it is 1.
            protocolVersion.RefreshWith(Convert.ToUInt32(GetInteger("PROTOCOL")));
        }

        public string SystemType
        {
            get { return systemType.GetValue(); }
        }
        public void GetSystemType()
        {
            systemType.RefreshWith(GetString, "SYSTYPE");
        }

        public string SerialNumber
        {
            get { return serialNumber.GetValue(); }
            // Stores the value locally; it reaches the device as SER when
            // CheckForAndSetReadWriteParams runs.
            set { serialNumber.SetValue(value); }
        }
        public void GetSerialNumber()
        {
            serialNumber.RefreshWith(GetString, "SER");
        }

        public string SoftwareVersion
        {
            get { return softwareVersion.GetValue(); }
        }
        public void GetSoftwareVersion()
        {
            softwareVersion.RefreshWith(GetString, "SWVER");
        }

        public UInt32 HWVersion
        {
            get { return hwVersion.GetValue(); }
        }
        public void GetHWVersion ()
        {
            hwVersion.RefreshWith(GetUInteger,"HWVER");
        }
        public UInt32 PluginID
        {
            get { return pluginID.GetValue(); }
        }
        public void GetPluginID()
        {
            pluginID.RefreshWith(GetUInteger, "PLUGID");
        }
        public UInt32 ProfibusAddress
        {
            get { return profibusAddr.GetValue(); }
        }
        public void GetProfibusAddress()
        {
            profibusAddr.RefreshWith(GetUInteger, "PADDR");
        }

        public UInt32 InterfaceType { get { return interfaceType.GetValue(); } }
        public float SupplyCurrent { get { return supplyCurrent.GetValue(); } }
        public float V15 { get { return v15.GetValue(); } }
        public float V24 { get { return v24.GetValue(); } }
        public UInt32 HoursRun { get { return hoursRun.GetValue(); } }

        public float Temperature
        {
            get { return temperature.GetValue(); }
        }
        public void GetTemperature()
        {
            temperature.RefreshWith(GetFloat, "TEMP");
        }

        public string ServiceMode
        {
            get { return serviceMode.GetValue(); }
            set { serviceMode.SetValue(value); }
        }
        public void GetServiceMode()
        {
            // Every exception is swallowed here, so a failed PASSWORD read keeps the previous
            // value and does not abort GetAllParams.
            try
            {
                serviceMode.RefreshWith(GetString, "PASSWORD");
            }
            catch { };
        }


        public HPEBeam_SystemStatus SystemStatus { get { return systemStatus.GetValue(); } }
        public void GetSystemStatus()
        {
            // The ALL buffer also refreshes this value from its first flag word on each poll.
            systemStatus.RefreshWith(new HPEBeam_SystemStatus(GetRegister("STAT")));
        }

        public byte[] GetOutputAll()
        {
            // Returns the raw bytes; HPEBeamUnit_WithPollableInterface checks the revision header
            // and decodes the fields.
            return GetBuffer("ALL");
        }        
        public byte[] GetOutputAll2()
        {
            return GetBuffer("ALL2");
        }       
        public string UserProtocol_GetString(string command, int timeout)
        {
            // The UserProtocol_ methods pass straight to the device protocol with the caller's
            // timeout and do not touch the cached parameters.
            return GetDevice().protocol.GetParameter(command, timeout);
        }
        public void UserProtocol_SetString(string command, string value, int timeout)
        {
            GetDevice().protocol.SetParameter(command, value, timeout);
        }
        public void UserProtocol_Command(string command, int timeout)
        {
            GetDevice().protocol.RunCommand(command, timeout);
        }
        public float UserProtocol_GetFloat(string command, int timeout)
        {
            return GetDevice().protocol.GetFloat(command, timeout);
        }
        public void UserProtocol_SetFloat(string command, float value, int timeout)
        {
            GetDevice().protocol.SetFloat(command, value, timeout);
        }
        

        public void Open(string port)
        {
           // The baud rate is fixed at 115200.
           base.OpenComPort(port, 115200);
        }

        public Device GetDevice()
        {
            return this.device;
        }

        /// <summary>
        /// Runs in this order. An exception from any call except GetServiceMode stops the sequence,
        /// so the later values keep their defaults or their last reads.
        /// </summary>
        public void GetAllParams()
        {
            GetSystemType();
            GetProtocolVersion();
            GetSoftwareVersion();
            GetHWVersion();
            GetPluginID();
            GetProfibusAddress();
            GetSerialNumber();
            GetServiceMode();
        }

        protected void RunCommand_WithDisconnectReconnect(string name, int Timeout = -1, int Retries = -1)
        {
            // If RunCommand throws, ForceDisconnect stays unset. The signature matches RunCommand,
            // so this method can be handed to SendIfChanged.
            RunCommand(name, Timeout, Retries);
            ForceDisconnect = true;
        }

        public void CheckForAndSetReadWriteParams()
        {
            clear.SendIfChanged(RunCommand, "CLEAR");
            // RESET and RESTART go through the reconnect path, since both drop the link.
            reset.SendIfChanged(RunCommand_WithDisconnectReconnect, "RESET");
            reboot.SendIfChanged(RunCommand_WithDisconnectReconnect, "RESTART");
            // Serial number and service mode are sent after the reset commands in the same pass,
            // even when one of those commands has just set ForceDisconnect.
            serialNumber.SendIfChanged(SetString, "SER");

            serviceMode.SendIfChanged(SetString, "PASSWORD");
        }


        public override string ToString()
        {
            var sb = new StringBuilder(200);
            // Uses the cached values, so it shows the defaults until GetAllParams has run.
            sb.Append("SYSTYPE:" + SystemType);
            sb.Append(", SERIAL:" + SerialNumber);
            return sb.ToString();
        }
    }
}
