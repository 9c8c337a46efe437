using System;
using BriraDex.Power.Protocol.Core.V1;
using BriraDex.Power.Protocol.Core.Helpers;
using System.Threading;
using System.Text;

namespace BriraDex.Power.Protocol.EG323.V1
{
    /// <summary>
    /// Access to system at protocol level
    /// </summary>
    internal class EG323System : SimplePsu, ISystem_EG323
    {
    #region Implementation

        /// <summary>
        /// Clear all output faults from the system
        /// </summary>
        protected internal Param_Command clearallfaultflags = new Param_Command("clearfaultflags");

        /// <summary>
        /// Issue a system reboot 
        /// </summary>
        protected internal Param_Command reboot = new Param_Command("reboot");

        /// <summary>
        /// Clear error conditions of the outputs - the system may initialize like at power on
        /// </summary>
        protected internal Param_Command reset = new Param_Command("reset");

        /// <summary>
        /// Version of protocol being used
        /// </summary>
        protected internal Param_Readonly<uint> protocolVersion = new Param_Readonly<uint>("protocolversion", 0);

        /// <summary>
        /// Type of the system
        /// </summary>
        protected internal Param_Readonly<string> systemType = new Param_Readonly<string>("systemtype", "unknown");

        /// <summary>
        /// Serial number of the unit
        /// </summary>
        protected internal Param_ReadWrite<string> serialNumber = new Param_ReadWrite<string>("serialnumber", "");

        /// <summary>
        /// Password to install a feature key
        /// </summary>
        protected internal Param_ReadWrite<string> serviceMode = new Param_ReadWrite<string>("servicemode", "");

        /// <summary>
        /// Read back the system status info as a numeric
        /// </summary>
        protected internal Param_Readonly<EG323_SystemStatus> systemStatus = new Param_Readonly<EG323_SystemStatus>("systemstatus", new EG323_SystemStatus(0));

        public bool ForceDisconnect = false;
        public bool PollingState = true;

        /// <summary>
        /// Constructor
        /// </summary>
        public EG323System()
            : base()
        {
        }

        public void ClearAllOutputFaultFlags()
        {
            clearallfaultflags.SendCommand();
        }

        public void Reboot()
        {
            reboot.SendCommand();
        }

        public void ResetOutputs()
        {
            reset.SendCommand();
        }

        /// <summary>
        /// Return the protocol execution version
        /// </summary>
        public uint ProtocolVersion
        {
            get { return protocolVersion.GetValue(); }
        }

        /// <summary>
        /// Update ProtocolVersion from the unit
        /// </summary>
        public void GetProtocolVersion()
        {
            protocolVersion.RefreshWith(Convert.ToUInt32(GetInteger("PROTOCOL", -1, -1)));
        }

        /// <summary>
        /// Read-back system type
        /// </summary>
        public String SystemType
        {
            get { return systemType.GetValue(); }
        }

        /// <summary>
        /// Update SystemType from the unit
        /// </summary>
        public void GetSystemType()
        {
            systemType.RefreshWith(GetString("SYSTYPE", -1, -1));
        }


        /// <summary>
        /// Serial number of the unit
        /// </summary>
        public String SerialNumber
        {
            get { return serialNumber.GetValue(); }
            set { serialNumber.SetValue(value); }
        }

        /// <summary>
        /// Update SerialNumber from the unit
        /// </summary>
        public void GetSerialNumber()
        {
            serialNumber.RefreshWith(GetString("SER", -1, -1));
        }

        /// <summary>
        /// Service Mode password
        /// </summary>
        public String ServiceMode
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
        /// Update ServiceMode from the unit
        /// </summary>
        public void GetServiceMode()
        {
            try
            {
                // A unit that rejects PASSWORD leaves an empty service mode rather than failing
                // GetAllParams.
                serviceMode.RefreshWith(GetString("PASSWORD", -1, -1));
            }
            catch
            {
                serviceMode.RefreshWith("");
            }
        }

        /// <summary>
        /// Read-back standard 'Device Status' register 
        /// </summary>
        public EG323_SystemStatus SystemStatus
        { 
            get { return systemStatus.GetValue(); }
        }

        /// <summary>
        /// Update SystemStatus from the unit
        /// </summary>
        public void GetSystemStatus()
        {
            // Protocol 1 Over commands this in Anode, because the Beam monitor cant respond when
            // HV is disabled
            GetRegister("STAT", -1, -1);

            // Temporary realign how this command is performed
            systemStatus.RefreshWith(new EG323_SystemStatus(GetRegister("STAT", -1, -1)));
        }

        public byte[] GetOutputAll()
        {
            // ALL is read with a 500 ms timeout instead of the default, because the whole-unit
            // buffer is the largest reply on each poll.
            return GetBuffer("ALL", 500, -1);
        }
        #endregion

        /// <summary>
        /// User access to for semaphored access to ALL Protocol setters and getters
        /// </summary>
        public string UserProtocol_GetString(string command, int timeout)
        {
            return GetDevice().protocol.GetParameter(command, timeout, -1);
        }

        /// <summary>
        /// User access to for semaphored access to ALL Protocol setters and getters
        /// </summary>
        public void UserProtocol_SetString(string command, string value, int timeout)
        {
            GetDevice().protocol.SetParameter(command, value, timeout, -1);
        }

        public float UserProtocol_GetFloat(string command, int timeout)
        {
            return GetDevice().protocol.GetFloat(command, timeout, -1);
        }

        public void UserProtocol_SetFloat(string command, float value, int timeout)
        {
            GetDevice().protocol.SetFloat(command, value, timeout, -1);
        }

        public void UserProtocol_Command(string command, int timeout)
        {
            GetDevice().protocol.RunCommand(command, timeout, -1);
        }

        /// <summary>
        /// Open a comport
        /// </summary>
        /// <param name="port"></param>
        public void Open(String port)
        {
            // The link always runs at 115200 baud.
            OpenComPort(port, 115200);
        }

        /// <summary>
        /// Get a reference to the main device class
        /// </summary>
        public Device GetDevice()
        {
            return device;
        }

        /// <summary>
        /// Call all the parameter refresh 
        /// </summary>
        public void GetAllParams()
        {
            GetSystemType();
            GetProtocolVersion();
            serialNumber.RefreshWith(GetString, "SER");
            GetServiceMode();
        }

        protected void RunCommand_WithDisconnectReconnect(string name, int Timeout = -1, int Retries=-1)
        {
            RunCommand(name, Timeout, Retries);
            // After RESET the unit may reinitialise, so this flags the next poll to report
            // Connecting and reconnect.
            ForceDisconnect = true;
        }

        public void CheckForAndSetReadWriteParams()
        {
            // Each command or setting is sent only when changed since the last push, so calling
            // this every poll is cheap.
            clearallfaultflags.SendIfChanged(RunCommand, "CLEAR");
            reset.SendIfChanged(RunCommand_WithDisconnectReconnect, "RESET");
            reboot.SendIfChanged(RunCommand_WithDisconnectReconnect, "RESTART");
            serialNumber.SendIfChanged(SetString, "SER");
            serviceMode.SendIfChanged(SetString, "PASSWORD");
        }

         #region Overrides
        /// <summary>
        /// Dump all class contents as a string
        /// </summary>
        public override String ToString()
        {
            StringBuilder s = new StringBuilder(200);
            s.Append("SYSTYPE:" + SystemType);
            s.Append(", SERIAL:" + SerialNumber);
            return s.ToString();
        }
        #endregion


        public void EnablePolling(bool poll_state)
        {
            PollingState = poll_state;
            // The 50 ms wait lets a polling pass that is already running see the new state before
            // the caller goes on.
            Thread.Sleep(50);
        }
    }
}
