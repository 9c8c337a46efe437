/*
 * Handles the instrument's identity, the front-panel text message and raw user commands, and owns
 * the port connection that the meter object shares. A message set through OnScreenMessage is
 * written on a later poll via SetDisplay. A one-shot timer then triggers the clear command, which
 * also goes out from CheckForAndSetReadWriteParams.
 */
using BriraDex.Power.Protocol.Core.V1;
using System;
using System.Linq;
using System.Threading;

namespace BriraDex.Power.Protocol.Keithley2000 {
    internal class Keithley2000System : SimpleKeithley, ISystem_Keithley2000 {
        protected internal Param_Readonly<string> systemType = new Param_Readonly<string>("systemtype", "unknown");
        protected internal Param_Readonly<string> serialNumber = new Param_Readonly<string>("serialnumber", "unknown");
        protected internal Param_ReadWrite<string> displaymessage = new Param_ReadWrite<string>("displaymessage", "");

        protected internal Param_Command cleardisplay = new Param_Command("cleardisplay");

        Timer timer;

        public Keithley2000System() {
            // One-shot timer: it first fires 5000 ms after construction, and each OnScreenMessage
            // re-arms it with its own delay. Timeout.Infinite stops it from repeating.
            timer = new Timer(onTimeExpired, null, 5000, Timeout.Infinite);
        }

        public string SystemType { get { return systemType.GetValue(); } }

        public void GetSystemType() {
            string reply = GetIdent();

            // An identity reply is accepted only if it contains KEITHLEY and splits into exactly
            // four comma-separated fields. The first two fields become SystemType and the third
            // the serial number; otherwise both keep their previous values.
            if (reply.Contains("KEITHLEY")) {
                string[] items = reply.Split(new char[] { ',' });
                if (items.Length == 4) {
                    systemType.RefreshWith(items[0] + " " + items[1]);
                    serialNumber.RefreshWith(items[2]);
                }
            }
        }

        public string SerialNumber {
            get { return serialNumber.GetValue(); }
            set {
            }
        }

        public void OnScreenMessage(String message, int clear_after_ms) {

            displaymessage.SetValue(message);

            timer.Change(clear_after_ms, Timeout.Infinite);
        }

        private void onTimeExpired(object state) {
            // Runs on a thread-pool thread. It only calls SendCommand on cleardisplay; the
            // ":DISP:TEXT:STAT 0" string is sent through SetCommand from
            // CheckForAndSetReadWriteParams.
            cleardisplay.SendCommand();

        }

        public string UserProtocol_GetString(string command,int timeout) {
            return GetDevice().protocol.GetString(command, timeout, -1);
        }
        public void UserProtocol_SetString(string command, string value,int timeout) {
            GetDevice().protocol.SetString(command,value, timeout, -1);
        }
        #region RemoteControlInterface

        public new void Open(string port) {
            OpenComPort(port, 9600);
        }

        /// <summary>
        /// Hides the base GetDevice, which returns the protocol and throws when the port is closed;
        /// this one returns the Device container, so it can be shared with the meter.
        /// </summary>
        public new SimpleKeithley.Device GetDevice() {
            return device;
        }

        #endregion

        public void CheckForAndSetReadWriteParams() {

            displaymessage.SendIfChanged(SetDisplay, "unused");

            cleardisplay.SendIfChanged(SetCommand, ":DISP:TEXT:STAT 0"); //Can use set if we are not expecting a reply back from the cleardisplay command
        }

        public override string ToString() {
            return SystemType + " " + SerialNumber;
        }


    }
}
