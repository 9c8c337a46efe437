/*
 * Adapts a System.IO.Ports.SerialPort to the asynchronous byte stream base class. Open fixes 8
 * data bits, one stop bit, no parity and no handshake, then keeps the port's BaseStream, and the
 * base class issues reads through DoBeginRead and DoEndRead. The object also serves as its own
 * modem controls for DTR, RTS and baud rate. Its Definition stores a port name and baud rate,
 * opens a configured port, and encodes both as text such as ComPort:COM3@9600.
 */
using System;
using System.IO;
using System.IO.Ports;

//byte stream - the lowest layer of the phyical port
namespace BriraDex.Power.Protocol.Core
{
    internal class SerialCommsPort : ByteAsyncStream, IModemControls
    {
        private SerialPort system_port;
        private Stream stream;

        public SerialCommsPort()
            : base()
        {
            system_port = new SerialPort();
            stream = null;
        }

        public string PortName
        { get { return system_port.PortName; } set { system_port.PortName = value; } }

        public bool DTR
        { get { return system_port.DtrEnable; } set { system_port.DtrEnable = value; } }

        public bool RTS
        { get { return system_port.RtsEnable; } set { system_port.RtsEnable = value; } }

        public uint BaudRate
        { get { return (uint)system_port.BaudRate; } set { system_port.BaudRate = (int)value; } }


        public void Open()
        {
            // fixed config first
            system_port.DataBits = 8;
            system_port.StopBits = StopBits.One;
            system_port.Parity = Parity.None;
            system_port.Handshake = Handshake.None;
            // RTS is raised on every open, overriding any earlier RTS setting.
            system_port.RtsEnable = true;

            system_port.Open();

            // Reads and writes go through this stream; until it is set, they do nothing.
            stream = system_port.BaseStream;
            connected = true;
        }

        public static string[] GetPortNames()
        {
            return SerialPort.GetPortNames();
        }


        public override void Close()
        {
            system_port.Close();
            system_port.Dispose();
        }


        public override IModemControls ModemControls { get { return this; } }

        protected override IAsyncResult DoBeginRead(byte[] buffer, int offset, int count, AsyncCallback callback)
        {
            // A null result leaves the base class with no pending read, so a later StartRead call
            // tries again.
            IAsyncResult result = null;
            if (stream != null && system_port.IsOpen)
            {
                result = stream.BeginRead(buffer, offset, count, callback, this);
            }
            return result;
        }

        protected override int DoEndRead(IAsyncResult ar)
        {
            int n = 0;

            // ReadCallback treats a returned 0, or an exception from EndRead, as a disconnect.
            if (stream != null)
                n = stream.EndRead(ar);

            return n;
        }

        protected override void DoWrite(byte[] buffer, int offset, int count)
        {
            if (stream != null)
                stream.Write(buffer, offset, count);
        }


        public class Definition : IByteStreamDefinition
        {
            public string PortName;
            public uint BaudRate;

            public Definition(string pname, uint br)
            {
                PortName = pname;
                BaudRate = br;
            }

            /// <summary>
            /// Name and baud rate are set before Open; an exception from SerialPort.Open reaches
            /// the caller.
            /// </summary>
            public IByteStream Open()
            {
                SerialCommsPort p = new SerialCommsPort();
                p.PortName = PortName;
                p.BaudRate = BaudRate;
                p.Open();

                return p;
            }

            public string Description()
            { return PortName + " @" + BaudRate.ToString(); }

            public string Encode()
            { return ("ComPort:" + PortName + "@" + BaudRate.ToString()); }


            public static Definition Decode(string enc)
            {
                string prefix = "ComPort:";

                Definition df = null;

                if (enc.StartsWith(prefix))
                {
                    enc = enc.Substring(prefix.Length);

                    int at;
                    // Splits at the first '@'. A wrong prefix, a missing '@' or a baud rate that
                    // is not an unsigned integer returns null; for example, ComPort:COM3@9600
                    // gives COM3 and 9600.
                    if ((at = enc.IndexOf('@')) >= 0)
                    {
                        string pname = enc.Substring(0, at);

                        uint br;
                        if (uint.TryParse(enc.Substring(at + 1), out br))
                        {
                            df = new Definition(pname, br);
                        }
                    }
                }

                return df;
            }
        }
    }
}
