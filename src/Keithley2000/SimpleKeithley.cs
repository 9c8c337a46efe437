/*
 * Provides the meter-level operations of a Keithley 2000 on top of SimpleKeithleyProtocol: opening
 * the port, reading values, choosing the measurement function and writing front-panel text. The
 * protocol lives inside a Device container so several objects can share one connection, and only
 * the object that created the container may open or close it. Each operation fetches the protocol
 * through GetDevice, which throws while the port is closed, and passes it colon-separated command
 * strings. Unsolicited protocol lines, unparsable readings and overflow readings are all reported
 * through the ReceivedFault event.
 */
using BriraDex.Power.Protocol.Core;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BriraDex.Power.Protocol.Keithley2000 {
    internal class SimpleKeithley {
        #region Device

        /// <summary>
        /// A mutable holder rather than the protocol itself, so every object sharing it sees the
        /// protocol that the owner's Open creates and Close clears.
        /// </summary>
        public class Device {		// Requirement for polling engine
            public SimpleKeithleyProtocol protocol;
        }
        #endregion

        #region Fields
        /// <summary>
        /// Mirrors the last state sent by ContinuousMode. It starts false and is updated only after
        /// the write returns without throwing.
        /// </summary>
        private bool isInContinuousMode;
        protected Device device;
        protected bool own_device;
        public event Action<string> ReceivedFault;
        #endregion


        #region 'constructors'
        // Create new device. BUT must use Close too.
        protected SimpleKeithley() {
            device = new Device();
            own_device = true;
        }


        // Using existing (shared) device. NEVER use Close.
        protected SimpleKeithley(Device d) {		// Note protected
            device = d;
            own_device = false;
        }
        #endregion

        /// <summary>
        /// Every command method goes through here, so any operation on a closed device fails with
        /// InvalidOperationException instead of a null reference.
        /// </summary>
        protected SimpleKeithleyProtocol GetDevice() {
            if (device.protocol == null) {
                throw new InvalidOperationException("Device is not open");
            }
            return device.protocol;
        }

        public void CheckConnectionControlAllowed() {
            if (!own_device)
                throw new InvalidOperationException("Connection control is not permitted");
        }



        #region Comms
        /// <summary>
        /// FTDI is tried first. An exception or a false result falls through to a plain serial port
        /// at the same baud rate, and the 50 ms start-up pause applies only on that fallback path.
        /// </summary>
        public virtual bool OpenComPort(string port_name, uint baud_rate) {
            bool ret = false;
            try {
                FtdiCommsPort.Definition ftdi_def = new FtdiCommsPort.Definition(port_name, baud_rate);
                ret = Open(ftdi_def);
                if (ret == true) {
                    return ret;
                }
            }
            catch {
            }
            SerialCommsPort.Definition uart_def = new SerialCommsPort.Definition(port_name, baud_rate);

            ret = Open(uart_def);

            // Allow time for device to start up
            System.Threading.Thread.Sleep(50);
            return ret;
        }
        protected virtual bool Open(IByteStreamDefinition stream_def) {
            CheckConnectionControlAllowed();
            // Close runs first, so an already open protocol is closed and cleared. If the new
            // stream is not connected, the result is false because device.protocol stays null.
            Close();			// Incase already open?


            IByteStream stream = stream_def.Open();


            if (stream.Connected) {
                device.protocol = new SimpleKeithleyProtocol(stream);
                device.protocol.ModemControls.RTS = true;

                device.protocol.ReceivedFaulty += Protocol_ReceivedFaulty;
            }

            return (device.protocol != null);

        }

        private void Protocol_ReceivedFaulty(string obj) {
            ReceivedFault?.Invoke(obj);
        }

        /// <summary>
        /// close Serial port, release all resources
        /// </summary>
        public virtual void Close() {
            CheckConnectionControlAllowed();
            if (device.protocol != null) {
                device.protocol.Close();
                device.protocol = null;
            }
        }

        public bool IsConnected() {
            return (device != null && device.protocol != null);
        }
        #endregion

        #region Protocol
        public string GetIdent() {
            return GetDevice().GetString("*IDN", -1, -1);
        }
        #endregion

        #region Supply Functions
        public void ContinuousMode(bool state) {
            string str;
            if (state)
                str = "ON";
            else
                str = "OFF";

            GetDevice().SetString(":INIT:CONT", str, -1, -1);
            isInContinuousMode = state;
        }

        public double GetResult() {
            double value = Double.NaN;
            string resultstring = "";

            // When continuous triggering is on, it is paused around the :READ query and switched
            // back on afterwards.
            if (isInContinuousMode)
                GetDevice().SetString(":INIT:CONT", "OFF", -1, -1);


            resultstring = GetDevice().GetString(":READ", -1, -1);

            if (isInContinuousMode)
                GetDevice().SetString(":INIT:CONT", "ON", -1, -1);

            // A reply that does not parse is reported through ReceivedFault and leaves value as
            // NaN.
            try {
                value = Convert.ToDouble(resultstring, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) {
                Protocol_ReceivedFaulty("Conversion error:" + ex.Message);
            }

            // A reading of exactly 9.9e37 is turned into NaN and reported as "Overflow".
            if (value == 9.9e37) {
                value = Double.NaN;
                Protocol_ReceivedFaulty("Overflow");
            }

            return value;
        }

        public void ShowMessage(string msg) {
            GetDevice().SetInteger(":DISP:TEXT:STAT", 1, 0, 0);
            // A message containing a dot is preceded by a write of twelve spaces. The text is then
            // cut to its first twelve characters and wrapped in single quotes, so "HELLO WORLD 42"
            // is sent as 'HELLO WORLD '.
            if (msg.Contains('.'))
                GetDevice().SetString(":DISP:TEXT:DATA", "'            '", -1, -1);

            if (msg.Length > 12) {
                msg = msg.Substring(0, 12);
            }
            GetDevice().SetString(":DISP:TEXT:DATA", "'" + msg + "'", -1, -1);
        }

        public void HideMessage() {
            GetDevice().SetInteger(":DISP:TEXT:STAT", 0, 0, 0);
        }

        /// <summary>
        /// The Timeout and Retries arguments are not forwarded. Passing -1 means the protocol's
        /// default timeout and retry count apply.
        /// </summary>
        public void SetNumber(string command, double value, int Timeout = -1, int Retries = -1) {
            GetDevice().SetNumber(command, value, -1, -1);
        }

        public void SetCommand(string command, int Timeout = -1, int Retries = -1) {
            GetDevice().SetString(command, "", -1, -1);
        }

        /// <summary>
        /// The command argument is ignored. Amps selects DC current, Noise_dB selects DC volts in
        /// dB units, and Volts or any other value, including Unset, selects DC volts in volt units.
        /// Every branch turns auto-zero and averaging off, and the current and volt branches also
        /// set NPLC to 10.
        /// </summary>
        public void SetMode(string command, MeterMode value, int Timeout = -1, int Retries = -1) {
            if (value == MeterMode.Amps) {
                GetDevice().RunCommand(":SENS:FUNC 'CURR:DC'", 0, 0);
                GetDevice().RunCommand(":SYST:AZER:STAT OFF", 0, 0);
                GetDevice().RunCommand(":SENS:CURR:DC:AVER:STAT OFF", 0, 0);
                GetDevice().SetNumber(":SENS:CURR:DC:NPLC", 10, -1, -1);
            }
            else if (value == MeterMode.Noise_dB) {
                GetDevice().RunCommand(":SENS:FUNC 'VOLT:DC'", 0, 0);
                GetDevice().RunCommand(":UNIT:VOLT:DC DB", 0, 0);
                GetDevice().RunCommand(":SYST:AZER:STAT OFF", 0, 0);
                GetDevice().RunCommand(":SENS:VOLT:DC:AVER:STAT OFF", 0, 0);
            }
            else {
                GetDevice().RunCommand(":SENS:FUNC 'VOLT:DC'", 0, 0);
                GetDevice().RunCommand(":UNIT:VOLT:DC V", 0, 0);
                GetDevice().RunCommand(":SYST:AZER:STAT OFF", 0, 0);
                GetDevice().RunCommand(":SENS:VOLT:DC:AVER:STAT OFF", 0, 0);
                GetDevice().SetNumber(":SENS:VOLT:DC:NPLC", 10, -1, -1);
            }
        }

        public void SetDisplay(String unused,string value, int Timeout = -1, int Retries = -1) {
            ShowMessage(value);
        }
        /// <summary>
        /// Reads the active function and re-applies the auto-zero, averaging and NPLC settings
        /// SetMode uses, except in dB mode, which is only read. A reply naming neither CURR nor
        /// VOLT forces Volts mode on the instrument and returns Volts.
        /// </summary>
        public MeterMode GetMode(string command, int Timeout = -1, int Retries = -1) {
            MeterMode value;
            string mode = GetDevice().GetString(":SENS:FUNC", -1, -1);
            if (mode.Contains("CURR")) {
                GetDevice().RunCommand(":SYST:AZER:STAT OFF", 0, 0);
                GetDevice().RunCommand(":SENS:CURR:DC:AVER:STAT OFF", 0, 0);
                GetDevice().SetNumber(":SENS:CURR:DC:NPLC", 10, -1, -1);
                value = MeterMode.Amps;
            }
            else if (mode.Contains("VOLT")) {
                mode = GetDevice().GetString(":UNIT:VOLT:DC", -1, -1);
                // Exact comparison: only a unit reply equal to "DB" selects Noise_dB, and any
                // other reply is treated as Volts.
                if (mode == "DB")
                    value = MeterMode.Noise_dB;
                else {
                    value = MeterMode.Volts;
                    GetDevice().RunCommand(":SYST:AZER:STAT OFF", 0, 0);
                    GetDevice().RunCommand(":SENS:VOLT:DC:AVER:STAT OFF", 0, 0);
                    GetDevice().SetNumber(":SENS:VOLT:DC:NPLC", 10, -1, -1);
                }
            }
            else {
                SetMode("unused", MeterMode.Volts, -1, -1); //Set default
                value = MeterMode.Volts;
            }
            return value;
        }

        /// <summary>
        /// Unlike SetNumber, this forwards the caller's Timeout and Retries.
        /// </summary>
        protected double GetNumber(string name, int Timeout = -1, int Retries = -1) {
            return GetDevice().GetNumber(name, Timeout, Retries);
        }
        #endregion
        #region Other

        /// <summary>
        /// Sends '\r\n\r\n' over serial to flush the device
        /// </summary>
        public void FlushComms() {
            GetDevice().FlushDevice();
        }
        #endregion
    }
}
