using System;
using System.ComponentModel;
using System.IO.Ports;

namespace BriraDex.Power.Protocol.Core
{
    // Unlike ComsPort which implements classes ByteStream and IModemControls, 
    // this class implements classes ByteStream and IModemControls independently
    // without implementing SerialPort Class
    internal class FtdiCommsPort : ByteStream, IModemControls // IModemControls supports Rts, Dtr
    {
        private SerialPortFTDI system_port;

        /// <summary>
        /// Connection state comes only from IsOpen on the underlying port.
        /// </summary>
        public override bool Connected { get { return (system_port.IsOpen); } }

        public FtdiCommsPort() : base()
        {
            system_port = new SerialPortFTDI();
            system_port.MessageReceived += new Action(OnReadReadyEvent);
            system_port.DisconnectEvent += new Action(OnDisconnectEvent);
            system_port.PortMessageDebug += new Action<string>(System_port_PortMessageDebug);
        }

        private void System_port_PortMessageDebug(string obj)
        {
        }

        // ByteStream Property Member
        //
        public string PortName 
        { 
            get { return system_port.PortName;  } 
            set { system_port.PortName = value; } 
        }

        // ByteStream Property Member
        // (EG603 is DTR/RTS Open/False)
        // ITG-5-DEVELOPER-MANUAL.pdf Section 5.2.1 Interfacing Digital Control and Traditional Monitoring I/Os, states 
        // 'For Analog control and monitoring. EG603 and XR, Add an ADO-101 analog board.'
        //  true turns the DTR line to LOW
        public bool DTR
        {
            // This always reads false, and writes are ignored, so the modem lines are never
            // driven.
            get { return (false); }
            set { 
                    // supports setting overload but isn't used at this time.
                }
        }

        // ByteStream Property Member
        // (EG603 is DTR/RTS Open/False)
        // ITG-5-DEVELOPER-MANUAL.pdf Section 5.2.1 Interfacing Digital Control and Traditional Monitoring I/Os, states 
        // 'For Analog control and monitoring. EG603 and XR, Add an ADO-101 analog board.'
        //  true turns the RTS line to LOW
        public bool RTS
        {
            // This always reads false, and writes are ignored, just like DTR.
            get { return (false); }
            set {
                    // supports setting overload but isn't used at this time.
            }
        }

        // ByteStream Property Member
        public uint BaudRate
        {
            get { return (uint)system_port.BaudRate; }
            // A value above int.MaxValue wraps negative in the cast, since the default context is
            // unchecked.
            set {  system_port.BaudRate = (int)value; }
        }


        // ByteStream Open Member
        public void Open()
        {
            system_port.Open();
        }


        // Static helper listing the system's port names
        public static string[] GetPortNames()
        {
            return SerialPort.GetPortNames();    // Find ourselves, but as a static there;)
        }


        // ByteStream Close Member
        public override void Close()
        {
            // The port is disposed after closing, so this instance cannot be opened again. Open a
            // new Definition instead.
            system_port.Close();
            system_port.Dispose();
        }
        
        // ByteStream Property Member
        public override IModemControls ModemControls { get { return this; } }

        // ByteStream Protected Member
        protected override void DoWrite(byte[] buffer, int offset, int count)
        {
            system_port.DataWritesFtdi(buffer, offset, count);
        }

        // ByteStream Protected Member
        protected override int DoRead(byte[] buffer, int offset, int count)
        {
            // Convert.ToInt32 throws OverflowException if the count read is out of int range.
            return Convert.ToInt32(system_port.DataReadFtdi(buffer, offset, count));
        }



        // End of FtdiCommsPort class
        // ----------------------------------------------------------------

        public class Definition : IByteStreamDefinition
        {
            private FtdiCommsPort port;
            public string PortName;
            public uint BaudRate;

            public Definition(string pname, uint br)
            {
                PortName = pname;
                BaudRate = br;
            }

            public IByteStream Open()
            {
                // Each Open call creates a new port and overwrites the stored reference, so
                // earlier ports are no longer held here.
                port = new FtdiCommsPort();
                port.PortName = PortName;
                port.BaudRate = BaudRate;
                port.Open();
                return port;
            }

            public string Description()
            {
                return PortName + " @" + BaudRate.ToString();
            }

            public string Encode()
            {
                // This is the format Decode accepts. For example, "COM3" at 38400 encodes as
                // "ComPort:COM3@38400".
                return "ComPort:" + PortName + "@" + BaudRate.ToString();
            }

            public static Definition Decode(string enc)
            {
                Definition ret = null;

                string prefix = "ComPort:";
                // Any input lacking the prefix, lacking '@', or with a non-numeric baud returns
                // null instead of throwing. A null enc throws on StartsWith.
                if (enc.StartsWith(prefix))
                {
                    enc = enc.Substring(prefix.Length);       
                    int sep;
                    // The split is on the first '@', so everything after it must parse as the baud
                    // rate.
                    if ((sep = enc.IndexOf('@')) >= 0)
                    {
                        string port = enc.Substring(0, sep);
                        uint baud;
                        if (uint.TryParse(enc.Substring(sep + 1), out baud))
                        {
                            ret = new Definition(port, baud);   
                        }
                    }
                }

                return ret;
            }
        } 

    } // End of FtdiCommsPort

    public struct COMS_PORTS
    {   // This is mostly a verbose data holder declaraing how the list of COM ports
        // will show up in the GUI.  The three-string constructor takes the COM port
        // name, the COM type and the serial number, 
        // and then uses the standard loop-list to create the GUI. 
        //
        public string Name;       // Name found via SerialPort.GetPortNames()
        public string Type;       // Type found via descriptor GUID, e.g. VCP" for example
        public string Serial;     // Serial Number of the tranceiver device, NOT of the EG603

        public COMS_PORTS(string name, string type, string serial) { Name = name; Type = type; Serial = serial; }
        /// <summary>
        /// Only the name is shown, so two entries with the same name look identical in a list.
        /// </summary>
        public override string ToString() { return (Name); }

        // Not sure which method GUI developers need so I'm providing both
        public string ToStringLong() { return Name + "," + Type + "," + Serial; }     

        // End of COMS_PORTS class
        // -------------------------------------------------------------------
    }
}
