/*
 * Implements a request/response command set over KestrelPacketStream. Each public operation builds
 * a small packet (address, length placeholder, command code, arguments), sends it through
 * Exchange, validates the reply in ExchangeAndCheck and decodes little-endian fields at fixed
 * offsets. Only one transaction is outstanding at a time. The receive handler matches the reply by
 * address and hands it over through exchg_result and a manual-reset wait handle. Retries and
 * timeouts fall back to DefaultRetries and DefaultTimeout unless positive values are passed, and
 * flash-writing commands raise the timeout floor. Replies seen here exclude the CRC bytes.
 */
using System;
using System.Threading;
using BriraDex.Power.Protocol.Core.Helpers;

namespace BriraDex.Power.Protocol.Core
{
    class KestrelProtocol : FennovanProtocol
    {
        // Enums

        protected enum ExtendedParameter
        {
            /// <summary>
            /// Parameter IDs go in byte 3 of extended get and set requests and are echoed in byte 3
            /// of the reply.
            /// </summary>
            Pos15V = 0,                     // Current value of the internal +15V supply
            Neg15V = 1,                     // Current value of the internal -15V supply
            CPU3V3 = 2,                     // Current value of the internal 3.3V supply
            Input24V = 3,                   // Current value of the external 24V input
            DynodeCurrent = 4,              // Last measured value of the dynode current (maybe with offset)
            PhosphorCurrent = 5,            // Last measured value of the phosphor current (maybe with offset)
            SerialNumber = 0x80,            // Non-volatile serial number parameter
            CommunicationsAddress = 0x81,   // Non-volatile communications address
            ClearNvCount = 0x82,            // Non-volatile state change count
        };

        /// <summary>
        /// Byte 0 of each packet: the low seven bits select the unit and bit 7 gives the direction.
        /// A request to unit 1 is 0x01 and its reply is 0x81.
        /// </summary>
        [Flags]
        public enum Address : byte
        {
            Direction   = 0x80,
            MasterToSlave = 0x00,
            SlaveToMaster = 0x80,
            SlaveAddress = 0x7f,
            ConnectedUnit = 0x01,
        }

        public enum PolarityMode
        {
            PositiveIon = 0,
            NegativeIon = 1,
        };

        /// <summary>
        /// Bits taken from byte 3 of the GetStatus reply. AnyFault combines the three fault bits
        /// into 0xE0.
        /// </summary>
        [Flags]
        public enum StatusFlag
        {
            None = 0,
            OperateRequest = 0x01,
            OutputEnabled = 0x02,
            NegativeIonMode = 0x04,
            HardwareFault = 0x20,
            SoftwareFault = 0x40,
            CommunicationsFault = 0x80,

            AnyFault = (HardwareFault | SoftwareFault |
                            CommunicationsFault),
        }

        /// <summary>
        /// Values up to 0x80 fit in the first fault byte. The higher ones come from the optional
        /// second byte read by GetFaults.
        /// </summary>
        [Flags]
        public enum ErrorFlag
        {
            None,
            CrcError = 0x01,
            PacketFramingError = 0x02,
            UnknownCommand = 0x04,
            ParameterRangeError = 0x08,
            LengthError = 0x10,
            UartOverrunError = 0x20,
            UartFramingError = 0x40,
            UartParityError = 0x80,
            WatchdogTimeout = 0x0100,
            SoftwareReset = 0x0200,
            ParameterSizeError = 0x0400,
            TemperatureError = 0x0800,
        }

        /// <summary>
        /// Sent at byte 2 of a request and echoed at byte 2 of the reply; ExchangeAndCheck compares
        /// the two.
        /// </summary>
        protected enum CommandValue : byte
        {
            DeviceInformation = 0x00, // Identifies product and revision
            EnableOutputs = 0x01,     // Equivalent to RF
            DisableOutputs = 0x02,    // Equivalent to !RF
            SetOutputMode = 0x03,     // Selects Ion Polarity

            // 0x04 skipped

            GetDynodeVoltage = 0x05,  // Sense voltage of detector
            GetPhosphorVoltage = 0x06,// Sense voltage of phosphor
            GetTemperature = 0x07,    // Internal device heatsink temp
            GetStatus = 0x08,         // Current device status
            GetFaults = 0x09,         // Fault status (persists after RF/!RF)

            ClearFaults = 0x0C,       // Clear faults
            GetSerialNumber = 0x0D,   // Serial number for this device
            GetModeSwitchCount = 0x0E,// Count of mode switches

            Error = 0x0F,             // Request in error

            WriteMemory = 0xE0,
            ReadMemory = 0xE1,

            SetBootMode = 0xE2,
            GetExtendedParameter = 0xE3,
            GetExtendedInformation = 0xE5,
            SetExtendedParameter = 0xE6,
        }

        // These provide too much information, but it's hard to decide what will be useful.

        // Information about the device for display purposes.
        public struct DeviceInformation
        {
            public string Manufacturer;
            public string Family;
            public string FirmwareRevision;
            public string Description;
        }
        public struct ExtendedInformation
        {
            public string Platform;
            public string Microprocessor;
            public string FirmwareRevision;
            public bool DevelopmentVersion;
            public int HardwareRevision;
        }

        // Single packet exchange internal structure.
        private KestrelPacketStream k_stream;
        /// <summary>
        /// exchg_lock serializes whole transactions. local_lock guards exchg_sent and exchg_result,
        /// which the receive handler also uses.
        /// </summary>
        private object local_lock, exchg_lock;
        // Lock ordering is:
        //  (1) take lock before sending packets
        //  (2) take lock before inspecting results

        // Result of last transaction - must check sender and command code!
        private byte[] exchg_result;
        /// <summary>
        /// Manual-reset handle: Exchange resets it before each wait, and the receive handler sets
        /// it when a matching reply arrives.
        /// </summary>
        private EventWaitHandle exchg_signal;
        // Transaction packet (for checking)
        private byte[] exchg_sent;
        // Default 3,250 - general access
        public int DefaultRetries;
        /// <summary>
        /// Exchange substitutes these whenever a caller passes zero or a negative value.
        /// </summary>
        public int DefaultTimeout;

        /// <summary>
        /// These keys are sent as parameter values by SetSerialNumber and ClearModeSwitchCount
        /// respectively.
        /// </summary>
        protected const uint SerialResetKey = 0xDEAD1357;
        protected const uint NvCountResetKey = 0x2468DEAD;

        /// <summary>
        /// Largest data block per WriteMemory call. With the 7 header bytes a request is at most
        /// 135 bytes, inside the stream's 257-byte packet limit.
        /// </summary>
        private const int max_write_size = 128;

        public KestrelProtocol(IByteStream byte_stream)
        {
            k_stream = new KestrelPacketStream(byte_stream);
            local_lock = new object();
            exchg_lock = new object();
            exchg_sent = null;
            exchg_result = null;
            exchg_signal = new EventWaitHandle(false, EventResetMode.ManualReset);
            this.DefaultTimeout = 250;     // This is the general access delay
            this.DefaultRetries = 3;

            k_stream.ReadReadyEvent += this.StreamReadReady;
            k_stream.DisconnectEvent += this.StreamDisconnect;

            // Drains packets the stream decoded before this handler was attached. With no exchange
            // pending, they are discarded.
            this.StreamReadReady();
        }

        public KestrelProtocol() : this(new NullByteStream(false))
        {
        }

        public bool Connected
        {
            get
            {
                return k_stream.Connected;
            }
        }

        public void Close()
        {
            // Closes the packet stream, which detaches its handlers, and then disposes the wait
            // handle.
            k_stream.Close();
            exchg_signal.Dispose();
        }


        // "Pkt" should be the base packet - 1, Address, Length, Command
        // The rest of the packet is appended by "Exchange"
        public byte[] Exchange(byte[] Pkt, int Attempts = 0, int TimeoutMs = 0)
        {
            // With defaults, Exchange makes up to 3 attempts of 250 ms each before giving up.
            if (Attempts <= 0)
            {
                Attempts = this.DefaultRetries;
            }

            if (TimeoutMs <= 0)
            {
                TimeoutMs = this.DefaultTimeout;
            }

            // Deal with packet loss - normally only used for probing.
            byte[] result =  null;
            // Each attempt resends the same packet. The loop ends at the first attempt that
            // receives a matching reply.
            for(int i = 0; i<Attempts; i++)
            {
                // Must wait for response before sending next packet!
                lock (exchg_lock)
                {
                    // Writing and recording exchg_sent happen under local_lock, so StreamReadReady
                    // cannot examine a fast reply before exchg_sent and the cleared result are in
                    // place.
                    lock (local_lock)
                    {
                        k_stream.Write(Pkt);

                        exchg_sent = Pkt;
                        exchg_result = null;
                        exchg_signal.Reset();
                    }

                    // Waits outside local_lock so the receive handler can take it and store the
                    // reply. exchg_lock stays held, so no other transaction overwrites exchg_sent
                    // meanwhile.
                    exchg_signal.WaitOne(TimeoutMs);
                    result = exchg_result;
                }

                if (result != null)
                {
                    break;
                }
            }

            if(result == null)
            {
                // Every attempt went unanswered, so the exception built by makeTimeout is thrown.
                throw makeTimeout();
            }

            return result;
        }

        private void StreamReadReady()
        {
            byte[] pkt;

            // Every queued packet is consumed. Packets that do not answer the pending request, or
            // arrive when none is pending, are dropped.
            while ((pkt = k_stream.Read()) != null)
            {
                lock (local_lock)
                {
                    if (exchg_sent != null)
                    {
                        Address SendDest = (Address)exchg_sent[0];
                        // The reply address is the request address with bit 7 set, so 0x01 becomes
                        // 0x81.
                        if (pkt[0] == ((((byte)SendDest) & ~0x80) | 0x80))
                        {
                            exchg_result = pkt;
                            // Clearing exchg_sent makes any duplicate of this reply be ignored
                            // until the next request.
                            exchg_sent = null;
                            exchg_signal.Set();
                        }
                    }
                }
            }
        }

        private void StreamDisconnect()
        {
        }

        /// <summary>
        /// MinResponseLength counts the whole reply without CRC, header included, so 4 means at
        /// least one data byte after address, length and command.
        /// </summary>
        public byte[] ExchangeAndCheck(byte[] Pkt, int MinResponseLength, int Attempts = 0, int TimeoutMs = 0)
        {
            // Byte 2 holds the command code; a packet shorter than 3 bytes counts as command 0.
            int sent_command = (Pkt.Length > 2) ? Pkt[2] : 0;

            byte[] result = this.Exchange(Pkt, Attempts, TimeoutMs);

            int resp_length = result.Length;
            int resp_command = (resp_length > 2) ? result[2] : 0;

            // Sanity check response
            CommandValue cmd = (CommandValue)resp_command;
            // There are three outcomes. A matching echoed command has its length checked, an Error
            // code throws the exception built by makeError, and anything else throws
            // ProtocolException.
            if (sent_command == (int)cmd)
            {
                // Looks like a valid response to the indicated command
                if (resp_length < 2 || resp_length < MinResponseLength)
                {
                    throw new ProtocolException(string.Format("Response too short - expected >={0} bytes, got {1}", MinResponseLength, resp_length));
                }
            }
            else if (cmd == CommandValue.Error)
            {
                // Error response
                throw makeError("");
            }
            else
            {
                // Error condition
                throw new ProtocolException(string.Format("Unexpected packet type: {0:X}", (int)cmd));
            }

            return result;
        }

        public void SetOutputState(bool on_not_off, int Attempts = 0, int TimeoutMs = 0)
        {
            // Byte 1 is left zero here because KestrelPacketStream.Write fills in the length.
            byte[] cmd = new byte[3];
            cmd[0] = (byte) Address.ConnectedUnit;
            cmd[2] = on_not_off ? (byte) CommandValue.EnableOutputs : (byte) CommandValue.DisableOutputs;

            this.ExchangeAndCheck(cmd, 0, Attempts, TimeoutMs);
        }

        public void SetPolarity(PolarityMode Polarity, int Attempts = 0, int TimeoutMs = 0)
        {
            byte[] cmd = new byte[4];
            cmd[0] = (byte) Address.ConnectedUnit;
            cmd[2] = (byte) CommandValue.SetOutputMode;
            // The polarity is sent as one byte, 0 for positive and 1 for negative.
            cmd[3] = (byte) Polarity;

            this.ExchangeAndCheck(cmd, 0, Attempts, TimeoutMs);
        }

        public StatusFlag GetStatus(int Attempts = 0, int TimeoutMs = 0)
        {
            byte[] cmd = new byte[3];
            cmd[0] = (byte) Address.ConnectedUnit;
            cmd[2] = (byte) CommandValue.GetStatus;

            byte[] resp = this.ExchangeAndCheck(cmd, 4, Attempts, TimeoutMs);

            // The status is byte 3, the first byte after the command code.
            return (StatusFlag) resp[3];
        }

        public ErrorFlag GetFaults(int Attempts = 0, int TimeoutMs = 0)
        {
            byte[] cmd = new byte[3];
            cmd[0] = (byte) Address.ConnectedUnit;
            cmd[2] = (byte) CommandValue.GetFaults;

            byte[] resp = this.ExchangeAndCheck(cmd, 4, Attempts, TimeoutMs);

            // Faults are little-endian: byte 3 is the low byte and byte 4, when present, the high
            // byte. Bytes 0x01 and 0x04 give 0x0401, which is CrcError plus ParameterSizeError.
            uint faults = resp[3];
            if (resp.Length > 4)
            {
                faults |= ((uint)resp[4]) << 8;
            }
            return (ErrorFlag) (int) faults;
        }

        protected int GetInt16Value(CommandValue cmd, int Attempts, int TimeoutMs)
        {
            byte[] req = new byte[3];
            req[0] = (byte)Address.ConnectedUnit;
            req[2] = (byte)cmd;

            // Minimum of 5 bytes: three header bytes plus the 16-bit value.
            byte[] resp = this.ExchangeAndCheck(req, 5, Attempts, TimeoutMs);
            // The value is unsigned little-endian, 0 to 65535. Bytes 0x34 and 0x12 give 0x1234,
            // which is 4660.
            return resp[3] | (resp[4] << 8);        // ADC values
        }

        public double GetDynodeVoltage(int Attempts = 0, int TimeoutMs = 0)
        {
            return GetInt16Value(CommandValue.GetDynodeVoltage, Attempts, TimeoutMs);
        }

        public double GetPhosphorVoltage(int Attempts = 0, int TimeoutMs = 0)
        {
            return GetInt16Value(CommandValue.GetPhosphorVoltage, Attempts, TimeoutMs);
        }

        public double GetTemperature(int Attempts = 0, int TimeoutMs = 0)
        {
            // The raw value is scaled by 0.1, so 253 reads as 25.3.
            return 0.1 * GetInt16Value(CommandValue.GetTemperature, Attempts, TimeoutMs);
        }

        public void ClearFaults(int Attempts = 0, int TimeoutMs = 0)
        {
            byte[] cmd = new byte[3];
            cmd[0] = (byte)Address.ConnectedUnit;
            cmd[2] = (byte)CommandValue.ClearFaults;

            this.ExchangeAndCheck(cmd, 0, Attempts, TimeoutMs);
        }

        /// <summary>
        /// Copies bytes as characters, replacing non-printable ones with '.'. The count is clipped
        /// to the array, so offset 8 with count 5 on a 10-byte array yields 2 characters, and an
        /// offset past the end yields an empty string.
        /// </summary>
        protected static string ensurePrintable(byte[] src, int offset, int count)
        {
            int limit = src.Length;
            if (offset > limit)
            {
                count = 0;
            }
            else if (offset + count > limit)
            {
                count = limit - offset;
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder(count);

            for (int i = 0; i < count; i++)
            {
                byte ch = src[offset + i];
                char out_ch = ASCII.isPrintable(ch) ? (char)ch : '.';

                sb.Append(out_ch);
            }

            return sb.ToString();
        }

        public string GetSerialNumber(int Attempts = 0, int TimeoutMs = 0)
        {
            byte[] cmd = new byte[3];
            cmd[0] = (byte)Address.ConnectedUnit;
            cmd[2] = (byte)CommandValue.GetSerialNumber;

            // A minimum length of 3 accepts a reply with no serial text, which yields an empty
            // string. The array already lacks the CRC bytes, so the text runs to its end.
            byte[] resp = this.ExchangeAndCheck(cmd, 3, Attempts, TimeoutMs);

            // Response format
            // (PktAddr, PktLen, PktCommand) SerialNumberInASCII (Checksum X 2)

            return ensurePrintable(resp, 3, resp.Length - 3);
        }

        public DeviceInformation GetDeviceInformation(int Attempts = 0, int TimeoutMs = 0)
        {
            byte[] cmd = new byte[3];
            cmd[0] = (byte) Address.ConnectedUnit;
            cmd[2] = (byte) CommandValue.DeviceInformation;

            // Byte 5 holds the firmware revision, byte 6 the build code and byte 7 the text
            // length, so at least 8 bytes are required.
            byte[] resp = this.ExchangeAndCheck(cmd, 8, Attempts, TimeoutMs);

            // Response format
            // PktAddr, PktLen, PktCommand
            // ManufacturerCode (0=Unspecified, 7=Fennovan Power)
            // DeviceFamilyCode (0=Unspecified, 1=Kestrel)
            // FirmwareRevisionCode
            //     For non-development releases, one ASCII character.
            //     For development releases (ManufacturerCode==7, FirmwareRevisionCode bit 7,
            //     FirmwareBuildCode ASCII 0x7A), four ASCII characters of git build ID.
            // FirmwareBuildCode (0x01 for release build, 'z' for development build)
            // FirmwareTextlength
            //     For release builds, the length of the following FirmwareText.
            //     For development builds, this is the first character of the git build ID.
            // FirmwareText
            //     For release builds, this contains FirmwareTextLength bytes
            //     For development builds, this contains three ASCII characters
            //          of the git build ID, then the build date, then optional date
            //          and time code.
            // Checksum (computed by PIC)

            DeviceInformation result;

            {
                string Manufacturer;
                // Unknown codes stay visible as their number, so code 3 gives "Other (code 3)".
                byte mfrCode = resp[3];
                switch (mfrCode)
                {
                    case 0: Manufacturer = "Unspecified"; break;
                    case 7: Manufacturer = "FennoVan Power"; break;

                    default:
                        Manufacturer = string.Format("Other (code {0})", (int)mfrCode);
                        break;
                }
                result.Manufacturer = Manufacturer;
            }

            {
                string Family;
                byte famCode = resp[4];
                switch (famCode)
                {
                    case 0: Family = "Unspecified"; break;
                    case 1: Family = "Kestrel detector supply"; break;

                    default:
                        Family = string.Format("Other (code {0})", (int)famCode);
                        break;
                }
                result.Family = Family;
            }

            // Byte 5 is the firmware revision code and byte 6 the build code; both feed the
            // build-type test below.
            byte fwCode = resp[5];
            byte fwBuildCode = resp[6];
            {
                // Try to figure out if this is a development build
                if (resp[3] == 7 && ASCII.isLetter(fwCode) && ASCII.isLetter(fwBuildCode))
                {
                    // Development build
                    result.FirmwareRevision = "'z'";
                    // A reply counts as a development build when the manufacturer code is 7 and
                    // both codes are letters. Its text starts at byte 8 and runs to the end of the
                    // reply.
                    result.Description = ensurePrintable(resp, 8, resp.Length - 8);
                }
                else
                {
                    // Release build
                    string s;
                    // A printable code shows as a quoted character, so 0x42 becomes 'B'. Any other
                    // code shows in hex, so 10 becomes 0x0A.
                    if (ASCII.isPrintable(fwCode))
                    {
                        s = "'" + ((char)fwCode).ToString() + "'";
                    }
                    else
                    {
                        s = string.Format("0x{0:X2}", (int)fwCode);
                    }
                    result.FirmwareRevision = s;

                    // Build code 1 marks a release build, whose text follows from byte 8.
                    if(fwBuildCode == 1)
                    {
                        // Readable ASCII string
                        s = ensurePrintable(resp, 8,  resp.Length - 8);
                    }
                    else
                    {
                        // Any other build code leaves the text undecoded.
                        s = "Description in unsupported format";
                    }
                    result.Description = s;
                }
            }

            // Each path sets all four fields, which C# requires before the struct local can be
            // returned.
            return result;
        }

        public ulong GetModeSwitchCount(int Attempts = 0, int TimeoutMs = 0)
        {
            byte[] cmd = new byte[3];
            cmd[0] = (byte)Address.ConnectedUnit;
            cmd[2] = (byte)CommandValue.GetModeSwitchCount;

            // Minimum of 11 bytes: three header bytes plus the 8-byte count.
            byte[] resp = this.ExchangeAndCheck(cmd, 11, Attempts, TimeoutMs);

            // Response format
            // (PktAddr, PktLen, PktCommand) (8-byte unsigned count) (Checksum X 2)

            ulong result = 0;
            for (int i = 0; i < 8; i++)
            {
                // Little-endian: byte 3 is the least significant and byte 10 the most.
                result |= (ulong)resp[3 + i] << (i * 8);
            }

            return result;
        }

        protected byte[] GetExtendedParam4(ExtendedParameter xp, int Attempts = 0, int TimeoutMs = 0)
        {
            byte[] cmd = new byte[4];
            cmd[0] = (byte)Address.ConnectedUnit;
            cmd[2] = (byte) CommandValue.GetExtendedParameter;
            cmd[3] = (byte)xp;

            // Minimum of 8 bytes: the header, the parameter ID, then four data bytes at offsets 4
            // to 7.
            byte[] resp = this.ExchangeAndCheck(cmd, 8, Attempts, TimeoutMs);

            // Reply format
            // (PktAddr, PktLen, PktCommand) (1-byte param ID) (4 bytes parameter data) (Checksum X 2)

            if (resp[3] != (int)xp)
            {
                // The echoed ID in byte 3 must match the request, so a reply for another parameter
                // is rejected.
                throw new ProtocolException("Wrong extended parameter received");
            }

            return resp;
        }

        protected double GetExtendedFloat(ExtendedParameter xp, int Attempts = 0, int TimeoutMs = 0)
        {
            byte[] resp = GetExtendedParam4(xp, Attempts, TimeoutMs);

            // Reads the four data bytes from offset 4 through ByteOrdering.LittleEndian and
            // returns them widened to double.
            return ByteOrdering.LittleEndian.GetFloat32(resp, 4);
        }

        public double GetInternalPos15V(int Attempts = 0, int TimeoutMs = 0)
        {
            return GetExtendedFloat(ExtendedParameter.Pos15V, Attempts, TimeoutMs);
        }

        public double GetInternalNeg15V(int Attempts = 0, int TimeoutMs = 0)
        {
            return GetExtendedFloat(ExtendedParameter.Neg15V, Attempts, TimeoutMs);
        }

        public double GetInternalCpu3V3(int Attempts = 0, int TimeoutMs = 0)
        {
            return GetExtendedFloat(ExtendedParameter.CPU3V3, Attempts, TimeoutMs);
        }

        public double GetInternalSupply24V(int Attempts = 0, int TimeoutMs = 0)
        {
            return GetExtendedFloat(ExtendedParameter.Input24V, Attempts, TimeoutMs);
        }

        public double GetDynodeCurrent(int Attempts = 0, int TimeoutMs = 0)
        {
            return GetExtendedFloat(ExtendedParameter.DynodeCurrent, Attempts, TimeoutMs);
        }

        public double GetPhosphorCurrent(int Attempts = 0, int TimeoutMs = 0)
        {
            return GetExtendedFloat(ExtendedParameter.PhosphorCurrent, Attempts, TimeoutMs);
        }


        protected double GetExtendedUInt32(ExtendedParameter xp, int Attempts = 0, int TimeoutMs = 0)
        {
            byte[] resp = GetExtendedParam4(xp, Attempts, TimeoutMs);

            // Assembles bytes 4 to 7 little-endian into a uint before widening to double, so
            // values above 0x7FFFFFFF stay positive.
            return (uint) (resp[4] | (resp[5] << 8) | (resp[6] << 16) | (resp[7] << 24));
        }

        protected void SetExtendedUInt32(ExtendedParameter xp, uint v, int Attempts = 0, int TimeoutMs = 0)
        {
            // Request layout: address, length placeholder, command, parameter ID, then the value
            // low byte first in bytes 4 to 7.
            byte[] cmd = new byte[8];
            cmd[0] = (byte) Address.ConnectedUnit;
            cmd[2] = (byte)CommandValue.SetExtendedParameter;

            cmd[3] = (byte)xp;
            cmd[4] = (byte)(v);
            cmd[5] = (byte)(v >> 8);
            cmd[6] = (byte)(v >> 16);
            cmd[7] = (byte)(v >> 24);

            // Only the echoed parameter ID is checked, so the reply must carry at least that byte.
            byte[] resp = this.ExchangeAndCheck(cmd, 4, Attempts, TimeoutMs);
            if (resp[3] != (int)xp)
            {
                throw new ProtocolException("Wrong extended parameter updated");
            }
        }


        protected bool IsValidSerial(uint serial)
        {
            // Accepts 1 to 0x7FFFFFFF, excluding the reset key.
            return (serial > 0) && (serial <= 0x7FFFFFFF) && (serial != SerialResetKey);
        }

        public void SetSerialNumber(string NewSerial, int Attempts = 0, int TimeoutMs = 0)
        {
            uint new_serial;

            // uint.TryParse reads decimal text, so "1234" passes, while "abc", "-5" and "0" are
            // rejected before anything is sent.
            if (!uint.TryParse(NewSerial, out new_serial) || !IsValidSerial(new_serial))
            {
                throw new System.ArgumentException("Serial number not valid");
            }

            // Update timeout - writes to flash always take a long time (~130ms typical)
            if (TimeoutMs <= 0)
            {
                TimeoutMs = this.DefaultTimeout;
            }
            // A timeout of 0 becomes 250 and is then raised to 500, while a timeout of 800 is
            // kept.
            if (TimeoutMs < 500)
            {
                TimeoutMs = 500;
            }

            // Special key is needed because we definitely can't erase flash, then fly blind...
            this.SetExtendedUInt32(ExtendedParameter.SerialNumber, SerialResetKey, Attempts, TimeoutMs);

            // The value write runs only after the key write succeeds, since a failing key write
            // throws out of this method first.
            this.SetExtendedUInt32(ExtendedParameter.SerialNumber, new_serial, Attempts, TimeoutMs);
        }

        public void ClearModeSwitchCount(int Attempts = 0, int TimeoutMs = 0)
        {
            if (Attempts <= 0)
            {
                Attempts = this.DefaultRetries;
            }

            // Limit number of attempts (since this command has side effects)
            if (Attempts > 3)
            {
                // Attempts of 5 is cut to 3, while 0 takes DefaultRetries, which is then also
                // capped at 3.
                Attempts = 3;
            }

            // Update timeout - writes to flash always take a long time (~130ms typical)
            // Clearing the mode switch count can take forever, so allow longer timeout
            if (TimeoutMs <= 0)
            {
                TimeoutMs = this.DefaultTimeout;
            }
            if (TimeoutMs < 2000)
            {
                // Timeout floor of 2000 ms; a larger caller value is kept.
                TimeoutMs = 2000;
            }

            // Special key is needed because we definitely can't erase flash, then fly blind...
            this.SetExtendedUInt32(ExtendedParameter.ClearNvCount, NvCountResetKey, Attempts, TimeoutMs);
        }

        public ExtendedInformation GetExtendedInformation(int Attempts = 0, int TimeoutMs = 0)
        {
            byte[] cmd = new byte[3];
            cmd[0] = (byte) Address.ConnectedUnit;
            cmd[2] = (byte) CommandValue.GetExtendedInformation;

            // Minimum of 8 bytes: the header plus platform, processor, two firmware bytes and
            // hardware revision at offsets 3 to 7.
            byte[] resp = this.ExchangeAndCheck(cmd, 8, Attempts, TimeoutMs);

            // Response format
            // PktAddr, PktLen, PktCommand
            // Platform (0=Unspecified, 1=Bootloader, 2=Product)
            // Microprocessor (0=Unspecified, 1=PIC24FJ128GA010, 6=PIC24FJ64GA006)
            // FirmwareRevisionCode
            //     For non-development releases, one ASCII character (minor version in low 4 bits).
            //     For development releases, FirmwareRevisionCode should have bit #15 set.
            // HardwareRevision
            //
            // Checksum (computed by PIC)

            ExtendedInformation result;

            {
                string platform;
                byte platCode = resp[3];

                switch (platCode)
                {
                    case 0: platform = "Unspecified/experimental platform"; break;
                    case 1: platform = "Generic Kestrel bootloader"; break;
                    case 2: platform = "FennoVan kestrel"; break;

                    default:
                        platform = string.Format("Unknown platform (type {0})", (int)platCode);
                        break;
                }

                result.Platform = platform;
            }

            {
                string proc;
                byte procCode = resp[4];

                switch (procCode)
                {
                    case 0: proc = "Unspecified PIC24/dsPIC33"; break;
                    case 1: proc = "PIC24FJ128GA010 (Explorer-16)"; break;
                    case 6: proc = "PIC24FJ64GA006"; break;

                    default:
                        proc = string.Format("Other CPU (code {0})", (int)procCode);
                        break;
                }
                result.Microprocessor = proc;
            }

            {
                // A 16-bit little-endian firmware code: bit 15 marks development and the low 15
                // bits give the number. 0x8005 gives "z5" and 0x0012 gives "r18".
                int procFirmware = resp[5] | (resp[6] << 8);

                result.FirmwareRevision = string.Format("{0}{1}",
                    ((procFirmware & 0x8000) != 0) ? "z" : "r",
                    procFirmware & 0x7FFF);

                result.DevelopmentVersion = ((procFirmware & 0x8000) != 0);
            }

            // Byte 7 is taken as an unsigned number, 0 to 255.
            result.HardwareRevision = resp[7];

            return result;
        }

        public bool GetBootMode(int Attempts = 0, int TimeoutMs = 0)
        {
            byte[] cmd = new byte[3];
            cmd[0] = (byte)Address.ConnectedUnit;
            // Sends the boot-mode command code with no argument byte and reports whether byte 3 of
            // the reply is nonzero.
            cmd[2] = (byte)CommandValue.SetBootMode;

            byte[] resp = this.ExchangeAndCheck(cmd, 4, Attempts, TimeoutMs);

            return resp[3] != 0;
        }

        public bool SetBootMode(bool WantBootMode, int Attempts = 0, int TimeoutMs = 0)
        {
            byte[] cmd = new byte[4];
            cmd[0] = (byte)Address.ConnectedUnit;
            cmd[2] = (byte)CommandValue.SetBootMode;
            // An argument of 1 requests boot mode and 0 leaves it. The return value is the state
            // the device reports in byte 3, which may differ from the request.
            cmd[3] = (byte)(WantBootMode ? 1 : 0);

            byte[] resp = this.ExchangeAndCheck(cmd, 4, Attempts, TimeoutMs);

            return resp[3] != 0;
        }

        protected void WriteMemoryInternal(uint MemAddr, byte[] Data, int Offset, int Count, int Attempts, int TimeoutMs)
        {
            // The request is seven header bytes (address, length placeholder, command, 32-bit
            // address low byte first) followed by Count data bytes, so Count 64 gives a 71-byte
            // packet.
            byte[] cmd = new byte[Count + 7];
            cmd[0] = (byte)Address.ConnectedUnit;
            cmd[2] = (byte)CommandValue.WriteMemory;

            cmd[3] = (byte)MemAddr;
            cmd[4] = (byte)(MemAddr >> 8);
            cmd[5] = (byte)(MemAddr >> 16);
            cmd[6] = (byte)(MemAddr >> 24);

            if (Count > 0)
            {
                // With Count 0 nothing is copied, so Data may be null, as FlushMemory passes it.
                System.Array.Copy(Data, Offset, cmd, 7, Count);
            }

            // The reply must echo the address in bytes 3 to 6 and the count in bytes 7 and 8, both
            // little-endian; any mismatch throws.
            byte[] resp = this.ExchangeAndCheck(cmd, 9, Attempts, TimeoutMs);

            uint respMemAddr = (uint)( resp[3] | (resp[4] << 8) | (resp[5] << 16) | (resp[6] << 24) );
            int respMemCount = resp[7] | (resp[8] << 8);

            if (respMemAddr != MemAddr || respMemCount != Count)
            {
                throw new ProtocolException("Response does not match request");
            }
        }

        public int MaximumWriteBlock
        {
            get
            {
                return max_write_size;
            }
        }

        public void WriteMemory(uint MemAddr, byte[] Data, int Offset, int Count, int Attempts = 0, int TimeoutMs = 0)
        {
            // Only the size limit is checked here; a Count above 128 throws, so larger data has to
            // go in several calls.
            if(Count > max_write_size)
            {
                throw new System.ArgumentException("Write block too large");
            }

            this.WriteMemoryInternal(MemAddr, Data, Offset, Count, Attempts, TimeoutMs);
        }

        public void FlushMemory(uint MemAddr, int Attempts = 0, int TimeoutMs = 0)
        {
            // A zero-length write to MemAddr, whose reply is checked against a count of 0.
            this.WriteMemoryInternal(MemAddr, null, 0, 0, Attempts, TimeoutMs);
        }

        public byte[] ReadMemory(uint MemAddr, int Count = 0, int Attempts = 0, int TimeoutMs = 0)
        {
            byte[] cmd = new byte[9];
            
            // A Count of zero or less means 64, and anything above 240 is cut to 240. At 240 the
            // reply's length byte is 245, inside its one-byte range.
            if (Count <= 0)
            {
                Count = 64;
            }
            else if(Count > 240)
            {
                Count = 240;
            }

            cmd[0] = (byte)Address.ConnectedUnit;
            cmd[2] = (byte) CommandValue.ReadMemory;

            cmd[3] = (byte) MemAddr;
            cmd[4] = (byte) (MemAddr >> 8);
            cmd[5] = (byte) (MemAddr >> 16);
            cmd[6] = (byte) (MemAddr >> 24);

            cmd[7] = (byte)Count;
            // Count goes out as 16 bits, low byte first. After clamping, the high byte is always
            // 0.
            cmd[8] = (byte)(Count >> 8);

            byte[] resp = this.ExchangeAndCheck(cmd, 8, Attempts, TimeoutMs);

            uint respMemAddr = (uint)(resp[3] | (resp[4] << 8) | (resp[5] << 16) | (resp[6] << 24));
            // The data length comes from the reply itself, not from Count, so a shorter reply
            // yields a shorter array. Only the echoed address is checked.
            int respCount = resp.Length - 7;

            if (respMemAddr != MemAddr)
            {
                throw new ProtocolException("Response does not match request");
            }

            byte[] result = new byte[respCount];
            System.Array.Copy(resp, 7, result, 0, respCount);

            return result;
        }
    }
}
