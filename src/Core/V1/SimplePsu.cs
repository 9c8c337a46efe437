/*
 * Gives every part of one supply the same serial link and the same clock. The part built with no
 * Device makes a new one and is the only part allowed to open or close it; parts built from that
 * Device share it. OpenComPort tries an FTDI port and falls back to a plain serial port, and Open
 * wires the protocol's messages into this part's events. The typed Get, Set and RunCommand methods
 * forward to the shared protocol once it is open.
 */
using System;
using System.Diagnostics;

namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// Base for the system, module and output parts of one supply; all parts share one Device so
    /// that they use a single serial protocol and a single clock.
    /// </summary>
    internal class SimplePsu
    {
        #region Device

        public class Device
        {		// Requirement for polling engine
            /// <summary>
            /// Null until the owning part opens a stream that reports Connected, and Close sets it
            /// back to null; GetDevice refuses to work while it is null.
            /// </summary>
            public SimplePsuProtocol protocol;

            /// <summary>
            /// Monotonic clock behind GetTimestamp, started when the device is made.
            /// </summary>
            internal readonly Stopwatch clock = Stopwatch.StartNew();
        }
        #endregion

        #region Fields
        protected Device device;
        /// <summary>
        /// True only for the part that made the Device; it gates Open and Close through
        /// CheckConnectionControlAllowed.
        /// </summary>
        protected bool own_device;
        public event Action<string> DebugMessage;
        public event Action<string> ReceivedComment;
        /// <summary>
        /// Open raises this together with a DebugMessage for each line the protocol reports as
        /// faulty.
        /// </summary>
        [Obsolete]
        public event Action<string> ReceivedFault;
        #endregion

        #region 'constructors'
        // Create new device. BUT must use Close too.
        protected SimplePsu()
        {
            device = new Device();
            own_device = true;
        }

        // Using existing (shared) device. NEVER use Close.
        protected SimplePsu(Device d)
        {
            device = d;
            own_device = false;
        }
        #endregion

        /// <summary>
        /// Every protocol call goes through here, so any Get, Set or RunCommand before a successful
        /// Open, or after Close, throws InvalidOperationException rather than failing on a null
        /// reference.
        /// </summary>
        protected SimplePsuProtocol GetDevice()
        {
            // Read once into a local, so a Close on another thread between the check and the
            // return cannot make the returned reference null.
            SimplePsuProtocol protocol = device.protocol;
            if (protocol == null)
            {
                throw new InvalidOperationException("Device is not open");
            }
            return protocol;
        }

        /// <summary>
        /// Parts that share another part's Device throw here, so only the owner can open or close
        /// the link that every part uses.
        /// </summary>
        public void CheckConnectionControlAllowed()
        {
            if (!own_device)
                throw new InvalidOperationException("Connection control is not permitted");
        }

        #region Comms
        /// <summary>
        /// If the FTDI attempt throws or returns false, the exception is swallowed and the same
        /// port name and baud rate are tried as a plain serial port; only that fallback path waits
        /// 50 ms before returning.
        /// </summary>
        public virtual bool OpenComPort(string port_name, uint baud_rate)
        {
            try
            {
                if (Open(new FtdiCommsPort.Definition(port_name, baud_rate)))
                {
                    return true;
                }
            }
            catch
            {
            }
            bool ret = Open(new SerialCommsPort.Definition(port_name, baud_rate));

            // Allow time for device to start up
            System.Threading.Thread.Sleep(50);
            return ret;
        }

        protected virtual bool Open(IByteStreamDefinition stream_def)
        {
            CheckConnectionControlAllowed();
            // Closing first drops any earlier protocol, so after a failed open device.protocol is
            // null and the method returns false.
            Close();			// Incase already open?

            IByteStream stream = stream_def.Open();

            if (stream.Connected)
            {
                SimplePsuProtocol protocol = new SimplePsuProtocol(stream);
                protocol.ModemControls.RTS = true;
                // The handlers read this part's events when a message arrives, so subscribers
                // added after Open still receive it.
                protocol.ParserMessage += s => DebugMessage?.Invoke(s);
                protocol.ReceivedComment += s => ReceivedComment?.Invoke(s);
#pragma warning disable 612
                protocol.ReceivedFaulty += s => { DebugMessage?.Invoke("Unexpected line:" + s); ReceivedFault?.Invoke(s); };
#pragma warning restore 612
                device.protocol = protocol;
            }
            else
            {
                // A stream that did not connect is closed here, so nothing stays open when false
                // is returned.
                stream.Close();
            }

            return (device.protocol != null);
        }

        /// <summary>
        /// close Serial port, release all resources
        /// </summary>
        public virtual void Close()
        {
            CheckConnectionControlAllowed();
            SimplePsuProtocol protocol = device.protocol;
            // The field is cleared before the protocol is closed, so calls that start after this
            // point fail in GetDevice instead of using a closing protocol.
            device.protocol = null;
            if (protocol != null)
            {
                protocol.Close();
            }
        }

        public bool IsConnected()
        {
            // Also true for parts sharing the Device once the owner has opened it, since all parts
            // look at the same protocol field.
            return (device != null && device.protocol != null);
        }

        /// <summary>
        /// Seconds on the device's monotonic clock, the same clock for every part of one supply.
        /// </summary>
        public double GetTimestamp()
        {
            // Counts from when the Device was made, not from Open, so it keeps running across
            // Close and a later reopen.
            return device.clock.Elapsed.TotalSeconds;
        }
        #endregion

        #region Protocol
        /// <summary>
        /// The typed wrappers below pass the name, timeout and retry count straight to the shared
        /// protocol, with -1 handed on for both when the caller gives none.
        /// </summary>
        public string GetString(string name, int Timeout = -1, int Retries = -1)
        {
            return GetDevice().GetString(name, Timeout, Retries);
        }

        public float GetFloat(string name, int Timeout = -1, int Retries = -1)
        {
            return GetDevice().GetFloat(name, Timeout, Retries);
        }

        public int GetInteger(string name, int Timeout = -1, int Retries = -1)
        {
            return GetDevice().GetInteger(name, Timeout, Retries);
        }

        public uint GetUInteger(string name, int Timeout = -1, int Retries = -1)
        {
            return GetDevice().GetUInteger(name, Timeout, Retries);
        }

        public uint GetRegister(string name, int Timeout = -1, int Retries = -1)
        {
            return GetDevice().GetRegister(name, Timeout, Retries);
        }

        public bool GetBool(string name, int Timeout = -1, int Retries = -1)
        {
            return GetDevice().GetBool(name, Timeout, Retries);
        }

        public byte[] GetBuffer(string name, int Timeout = -1, int Retries = -1)
        {
            return GetDevice().GetBuffer(name, Timeout, Retries);
        }

        public void SetString(string name, string value, int Timeout = -1, int Retries = -1)
        {
            GetDevice().SetString(name, value, Timeout, Retries);
        }

        public void SetFloat(string name, float value, int Timeout = -1, int Retries = -1)
        {
            GetDevice().SetFloat(name, value, Timeout, Retries);
        }

        /// <summary>
        /// Takes an unsigned value, while GetInteger returns a signed one.
        /// </summary>
        public void SetInteger(string name, uint value, int Timeout = -1, int Retries = -1)
        {
            GetDevice().SetInteger(name, value, Timeout, Retries);
        }

        public void SetBool(string name, bool value, int Timeout = -1, int Retries = -1)
        {
            GetDevice().SetBool(name, value, Timeout, Retries);
        }

        public void RunCommand(string name, int Timeout = -1, int Retries = -1)
        {
            GetDevice().RunCommand(name, Timeout, Retries);
        }
        #endregion
    }
}
