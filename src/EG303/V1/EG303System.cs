/*
 * Covers the whole-unit side of the protocol: identity and status values read from the device,
 * commands and settable values set by callers, and raw pass-through calls. The Get methods store
 * device results in parameter objects, and the properties return those cached values. The public
 * command methods and setters act only on parameter objects. CheckForAndSetReadWriteParams then
 * passes each one through SendIfChanged to its device call and key. PollingState and
 * ForceDisconnect are public flags that the polling unit reads: it pauses frame reads while
 * PollingState is false, and it reconnects once ForceDisconnect is set.
 */
using BriraDex.Power.Protocol.Core.V1;
using System;
using System.Text;
using System.Threading;

namespace BriraDex.Power.Protocol.EG303.V1
{
    
    class EG303System : SimplePsu, ISystem_EG303
    {

        /// <summary>
        /// as long as polling is set to true - polling performed.  set to false to stop polling - allow for priority action to complete
        /// and set true to resume polling after priority action complete
        /// </summary>
        public Boolean PollingState = true;

        /// <summary>
        /// The ForceDisconnect member, if true, forces a disconnect state. Used when services mode is changed so system can refresh parameters.
        /// </summary>
        public bool ForceDisconnect = false;

        /// <summary>
        /// In CheckForAndSetReadWriteParams these map to the device keys CLEAR, RESET and RESTART.
        /// The last two go through RunCommand_WithDisconnectReconnect, so they also force a
        /// reconnect.
        /// </summary>
        protected internal Param_Command clearallfaultflags = new Param_Command("clearfaultflags");
        protected internal Param_Command reboot = new Param_Command("reboot");
        protected internal Param_Command reset = new Param_Command("reset");

        protected internal Param_Readonly<uint> protocolVersion = new Param_Readonly<uint>("protocolversion", 0);
        protected internal Param_Readonly<string> systemType = new Param_Readonly<string>("systemtype", "unknown");
        /// <summary>
        /// Serial number and service mode are written back with SetString under the keys SER and
        /// PASSWORD.
        /// </summary>
        protected internal Param_ReadWrite<string> serialNumber = new Param_ReadWrite<string>("serialnumber", "");
        protected internal Param_ReadWrite<string> serviceMode = new Param_ReadWrite<string>("servicemode", "");
        /// <summary>
        /// Starts as a status built from register value 0 until GetSystemStatus or the polling
        /// frame decoder refreshes it.
        /// </summary>
        protected internal Param_Readonly<EG303_SystemStatus> systemStatus = new Param_Readonly<EG303_SystemStatus>("systemstatus", new EG303_SystemStatus(0));

        public EG303System()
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
        
        public uint ProtocolVersion
        {
            get
            {
                return protocolVersion.GetValue();
            }
        }

        /// <summary>
        /// Convert.ToUInt32 throws OverflowException if the device reports a negative integer, so
        /// the stored version is left unchanged in that case.
        /// </summary>
        public void GetProtocolVersion()
        {
            protocolVersion.RefreshWith(Convert.ToUInt32(GetInteger("PROTOCOL")));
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
            systemType.RefreshWith(GetString("SYSTYPE"));
        }

        public string SerialNumber
        {
            get
            {
                return serialNumber.GetValue();
            }
            set
            {
                serialNumber.SetValue(value);
            }
        }

        public void GetSerialNumber()
        {
            serialNumber.RefreshWith(GetString("SER"));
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
        /// Any failure of the PASSWORD read stores an empty service mode instead of passing the
        /// error on.
        /// </summary>
        public void GetServiceMode()
        {
            try
            {
                serviceMode.RefreshWith(GetString("PASSWORD"));
            }
            catch
            {
                serviceMode.RefreshWith("");
            }
        }

        public EG303_SystemStatus SystemStatus
        {
            get
            {
                return systemStatus.GetValue();
            }
        }

        public void GetSystemStatus()
        {
            // The polling frame decoder refreshes this same parameter from its own status field,
            // so whichever ran last wins.
            systemStatus.RefreshWith(new EG303_SystemStatus(GetRegister("STAT")));
        }                
        public byte[] GetOutputAll()
        {
            return GetBuffer("ALL", 500);
        }

        /// <summary>
        /// These pass-through calls go straight to the protocol with the caller's key and timeout,
        /// bypassing the cached parameters entirely.
        /// </summary>
        public string UserProtocol_GetString(string command, int timeout)
        {
            return device.protocol.GetParameter(command, timeout);
        }

        public void UserProtocol_SetString(string command, string value, int timeout)
        {
            device.protocol.SetParameter(command, value, timeout);
        }

        public float UserProtocol_GetFloat(string command, int timeout)
        {
            return device.protocol.GetFloat(command, timeout);
        }

        public void UserProtocol_SetFloat(string command, float value, int timeout)
        {
            device.protocol.SetFloat(command, value, timeout);
        }

        public void UserProtocol_Command(string command, int timeout)
        {
            device.protocol.RunCommand(command, timeout);
        }

        public void Open(string port)
        {
            OpenComPort(port, 115200);
        }

        public Device GetDevice()
        {
            return this.device;
        }

        /// <summary>
        /// Connect runs this first. It fills SystemType, which CheckForUnitResponse and
        /// SetCalToConstant test with Contains.
        /// </summary>
        public void GetAllParams()
        {
            GetSystemType();
            GetProtocolVersion();
            serialNumber.RefreshWith(GetString, "SER");
            GetServiceMode();
        }

        /// <summary>
        /// ForceDisconnect is set only after RunCommand returns, so a reset or restart that throws
        /// does not trigger a reconnect. Poll clears the flag and reports Connecting.
        /// </summary>
        protected void RunCommand_WithDisconnectReconnect(string name, int Timeout = -1, int Retries = -1)
        {
            RunCommand(name, Timeout, Retries);
            ForceDisconnect = true;
        }
        /// <summary>
        /// Runs at the end of every frame read and on every paused Poll cycle. Within one pass,
        /// clearing faults is handled before reset and reboot, and commands before the serial
        /// number and service mode.
        /// </summary>
        public void CheckForAndSetReadWriteParams()
        {
            clearallfaultflags.SendIfChanged(RunCommand, "CLEAR");
            reset.SendIfChanged(RunCommand_WithDisconnectReconnect, "RESET");
            reboot.SendIfChanged(RunCommand_WithDisconnectReconnect, "RESTART");
            serialNumber.SendIfChanged(SetString, "SER");
            serviceMode.SendIfChanged(SetString, "PASSWORD");
        }

        /// <summary>
        /// Uses cached values only, so before GetAllParams it shows unknown and an empty serial.
        /// </summary>
        public override string ToString()
        {
            StringBuilder ret = new StringBuilder(200);
            ret.Append("SYSTYPE:" + SystemType);
            ret.Append(", SERIAL:" + SerialNumber);
            return ret.ToString();
        }

        /// <summary>
        /// this is used to pause polling while performing priority task - when the polling is restarted no parameters are missed
        /// </summary>
        /// <param name="poll_state"></param>
        public void EnablePolling(Boolean poll_state)
        {
            // Poll checks this flag only at its start, so a cycle already under way runs to
            // completion after the flag is cleared.
            this.PollingState = poll_state;
            Thread.Sleep(50);   // need to wait slightly longer than worst case polling time to make sure polling ended
        }
    }
}
