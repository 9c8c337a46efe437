using BriraDex.Power.Protocol.Core.V1;
using System;
using System.ComponentModel;
using System.Text;

namespace BriraDex.Power.Protocol.EGT303.V1
{
    // subclassing gives it everyting it needs to be a SimplePsu:
    // subclasses Device and provides Open/Close
    class EGT303System : Core.V1.SimplePsu, ISystem_EGT303
    {
        // we want to force a disconnect to do a reboot or reset
        public bool ForceDisconnect = false;

        // true state enables polling of parameters from the MCU (assuming port open!!!)
        // false state disables polling but allows Write-ONLY params to go thru
        public bool PollingState = true;

        //
        // list of commands this system will accept (SIMPLE commands)
        //

        // List Command
        protected internal Param_Command clearallfaultflags = new Param_Command("clearfaultflags");
        /// <summary>
        /// Commands are queued by SendCommand and only sent from CheckForAndSetReadWriteParams
        /// during the poll loop.
        /// </summary>
        protected internal Param_Command reboot = new Param_Command("reboot");
        protected internal Param_Command reset = new Param_Command("reset");

        // Read-only Parameter
        protected internal Param_Readonly<uint> protocolVersion = new Param_Readonly<uint>("protocolversion", 0);
        protected internal Param_Readonly<string> systemType = new Param_Readonly<string>("systemtype", "unknown");
        protected internal Param_ReadWrite<string> serialNumber = new Param_ReadWrite<string>("serialnumber", "");
        protected internal Param_ReadWrite<string> serviceMode = new Param_ReadWrite<string>("servicemode", "");
        protected internal Param_Readonly<EGT303_SystemStatus> systemStatus = new Param_Readonly<EGT303_SystemStatus>("systemstatus", new EGT303_SystemStatus(0));

        //
        // constructor
        //
        public EGT303System()
        {
        }
        // end constructor



        //
        // retrieve or write a command
        //

        public void ClearAllOutputFaultFlags()
        {
            // clears only the faultflags of the individual outputs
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

        // Protocol Version (ReadOnly)
        // ALL Device MCUs should support this command
        public uint ProtocolVersion
        {
            get
            {
                return (protocolVersion.GetValue());
            }
        }

        public void GetProtocolVersion()
        {
            // Passing -1 for timeout and retries appears to leave the device defaults in place.
            // Convert.ToUInt32 throws if the device returns a negative value.
            protocolVersion.RefreshWith(Convert.ToUInt32(this.GetInteger("PROTOCOL", -1, -1)));
        }

        // SystemType (ReadOnly)
        public string SystemType
        {
            get
            {
                return (systemType.GetValue());
            }
        }

        public void GetSystemType()
        {
            systemType.RefreshWith(GetString("SYSTYPE", -1, -1));
        }



        // General Purpose settable property
        // @returns empty string ("") if device is not in service mode!
        public string SerialNumber
        {
            get
            {
                return (serialNumber.GetValue());
            }

            set
            {
                serialNumber.SetValue(value);
            }
        }

        public void GetSerialNumber()
        {
            serialNumber.RefreshWith(GetString("SER", -1, -1));
        }

        // General Purpose settable property
        // @returns empty string ("") if device is not in service mode!
        public string ServiceMode
        {
            get
            {
                return (serviceMode.GetValue());
            }

            set
            {
                serviceMode.SetValue(value);
            }
        }

        public void GetServiceMode()
        {
            try
            {
                // A failed read, such as when the device is not in service mode, is stored as an
                // empty string rather than passed up.
                serviceMode.RefreshWith(GetString("PASSWORD", -1, -1));
            }
            catch
            {
                serviceMode.RefreshWith("");
            }
        }


        // System Status (Read-only)
        public EGT303_SystemStatus SystemStatus
        {
            get
            {
                return (systemStatus.GetValue());
            }
        }

        public void GetSystemStatus()
        {
            systemStatus.RefreshWith(new EGT303_SystemStatus((this.GetRegister("STAT",-1,-1))));
        }



        //
        // additional API calls
        //

        public byte[] GetOutputAll()
        {
            // The bulk read uses a 500 ms timeout, since the "ALL" reply is larger than a single
            // parameter.
            return (GetBuffer("ALL", 500, -1));
        }


        //
        // direct access from the user without using parameter system
        // just echo commands from user directly to the PSU.
        //

        public string UserProtocol_GetString(string command, int timeout)
        {
            return (GetDevice().protocol.GetParameter(command, timeout, -1));
        }

        public void UserProtocol_SetString(string command, string value, int timeout)
        {
            GetDevice().protocol.SetParameter(command, value, timeout, -1);
        }

        public float UserProtocol_GetFloat(string command, int timeout)
        {
            return (GetDevice().protocol.GetFloat(command, timeout, -1));
        }

        public void UserProtocol_SetFloat(string command, float value, int timeout)
        {
            GetDevice().protocol.SetFloat(command, value, timeout, -1);
        }

        public void UserProtocol_Command(string command, int timeout)
        {
            GetDevice().protocol.RunCommand(command, timeout, -1);
        }



        // public member
        public void Open(string port)
        {
            // The baud rate is fixed at 115200.
            this.OpenComPort(port, 115200);
        }


        // Note: hiding this command so not part of Interface
        public Device GetDevice()
        {
            return (this.device);
        }



        //
        // flush and reload parameters
        //
        public void GetAllParams()
        {
                // typically read ONLY parameters
                GetSystemType();
                GetProtocolVersion();
                // The serial number is refreshed through a delegate, so the empty default stays if
                // the read yields nothing.
                serialNumber.RefreshWith(GetString, "SER");
                GetServiceMode();
        }


        // A SIMPLE PATTERN: for any command or setting that causes D/C, you do
        // 1. Run Command
        // 2. Set FLAG to enable reconnect


        protected void RunCommand_WithDisconnectReconnect(string name, int Timeout = -1, int Retries = -1)
        {
            RunCommand(name, Timeout, Retries);
            ForceDisconnect = true;
        }


        public void CheckForAndSetReadWriteParams()
        {
            clearallfaultflags.SendIfChanged(RunCommand, "CLEAR");
            // RESET and RESTART mark the link for reconnect, since RESTART reboots the device.
            // CLEAR goes through plain RunCommand.
            reset.SendIfChanged(RunCommand_WithDisconnectReconnect, "RESET");
            reboot.SendIfChanged(RunCommand_WithDisconnectReconnect, "RESTART");

            // Serial number and service mode are sent only when the value changed since the last
            // send or read.
            serialNumber.SendIfChanged(SetString, "SER");
            serviceMode.SendIfChanged(SetString, "PASSWORD");

        
        }

        //string formatter
        public override string ToString()
        {
            StringBuilder sBuilder = new StringBuilder(200);

            sBuilder.Append("SYSTYPE:" + SystemType);
            sBuilder.Append(", SERIAL:"+ SerialNumber);

            return (sBuilder.ToString());
        }
        public void EnablePolling(bool poll_state)
        {
            //signal the polling loop
            PollingState = poll_state;
            // Give polling task a chance to actually stop polling.
            System.Threading.Thread.Sleep(50);
        }
    }
}
