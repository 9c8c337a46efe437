/*
 * Holds the unit-wide state of an XRG70: its identity strings, serial number, a pending reset
 * command and the latest status word. Each is read over the device that both outputs share.
 * Identity is read once through GetAllParams and status on every poll through GetSystemStatus. A
 * marked reset goes out when CheckForAndSetReadWriteParams runs.
 */
using System;
using BriraDex.Power.Protocol.Core.V1;
using System.Text;
using System.IO.Ports;
namespace BriraDex.Power.Protocol.XRG70.V1
{
    internal class XRG70System : SimplePsu, ISystem_XRG70           // Class that controls system related parameters - everything bar power outputs
    {
        #region Parameters
        protected internal Param_Command reset = new Param_Command("reset");
        protected internal Param_Readonly<String> systemType = new Param_Readonly<String>("systemtype", "unknown");
        protected internal Param_Readonly<String> softwareRevision = new Param_Readonly<String>("softwarerevision", "unknown");
        protected internal Param_ReadWrite<String> serialNumber = new Param_ReadWrite<String>("serialnumber", "");
        protected internal Param_Readonly<XRG70_SystemStatus> systemStatus = new Param_Readonly<XRG70_SystemStatus>("systemstatus", new XRG70_SystemStatus(0));
        #endregion
        #region CTOR
        public XRG70System() { }
        #endregion
        #region Actions
        /// <summary>
        /// Reboot, ResetOutputs and ClearAllOutputFaultFlags all mark the same reset command, which
        /// is sent as command T only on the next CheckForAndSetReadWriteParams.
        /// </summary>
        public void Reboot()
        {
            reset.SendCommand();
        }
        public void ResetOutputs()
        {
            reset.SendCommand();
        }
        public void ClearAllOutputFaultFlags()
        {
            reset.SendCommand();
        }
        #endregion
        #region Getters/Setters
        public UInt32 ProtocolVersion { get { return 1; } }
        public String SystemType { get { return systemType.GetValue(); } }
        public void GetSystemType()
        {
            // The system type is the name reply (N) and the group reply (G) joined by a single
            // space.
            String systemtype = GetString("N", -1, -1);
            String typegroup = GetString("G", -1, -1);
            systemType.RefreshWith(systemtype + " " + typegroup);
        }
        public String SoftwareVersion { get { return softwareRevision.GetValue(); } }
        public void GetSoftwareRevision()
        {
            softwareRevision.RefreshWith(GetString("R", -1, -1));
        }
        public String SerialNumber
        {
            get { return serialNumber.GetValue(); }
            set { serialNumber.SetValue(value); }
        }
        public void GetSerialNumber()
        {
            serialNumber.RefreshWith(GetString("S", -1, -1));
        }
        /// <summary>
        /// Setting this does nothing, and reading always returns the fixed text.
        /// </summary>
        public string ServiceMode // No FW hooks.
        {
            get { return "not implemented"; }
            set { }
        }

        public XRG70_SystemStatus SystemStatus { get { return systemStatus.GetValue(); } }
        public void GetSystemStatus()
        {
            // Register Q holds the status bit word that XRG70_SystemStatus decodes.
            UInt32 sysStat = GetRegister("Q", -1, -1);
            systemStatus.RefreshWith(new XRG70_SystemStatus(sysStat));
        }

        /// <summary>
        /// These skip the parameter layer and call the protocol directly with the caller's timeout
        /// and retries -1; the composite uses them for its probe and its remote-mode command.
        /// </summary>
        public string UserProtocol_GetString(string command, int timeout) { return device.protocol.GetString(command, timeout, -1); }        
        public void UserProtocol_SetString(string command, string value, int timeout) { device.protocol.SetString(command, value, timeout, -1); }
        #endregion
        public void Open(string port)
        {
            // Opens the serial port at 9600 baud; the outputs use the same device, so this also
            // opens their link.
            OpenComPort(port, 9600);
        }
        public Device GetDevice()
        {
            return device;
        }
        public void GetAllParams()
        {
            GetSystemType();
            GetSoftwareRevision();
            GetSerialNumber();
        }
        public void CheckForAndSetReadWriteParams()
        {
            reset.SendIfChanged(RunCommand, "T");
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(200);
            sb.Append(SystemType);
            sb.Append(", SERIAL:" + SerialNumber);
            sb.Append(SystemStatus.ToString());
            return sb.ToString();
        }
    }
}
