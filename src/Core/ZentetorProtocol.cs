using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Diagnostics;

using BriraDex.Power.Protocol.Core.Helpers;
using BriraDex.Power.Protocol.Core.V1.Logger;

/*
 * This is the protocol as implemented by ZENTETOR with a few extra features.
 * It is opcode based, not operation-type based, where one opcode covers
 * both setting and reading things. The messages still have the same
 * general pkt format as the FennoVan scheme in that they have 3 bytes minimum
 * with an opcode and two data bytes.
 */

namespace BriraDex.Power.Protocol.Core
{
    /************************************************************************/
    /*                  A M A T   P R O T O C O L                           */
    /************************************************************************/
    // Derived from the winner3 code.

    internal class ZentetorProtocol : FennovanProtocol
    {
        #region commands

        [Flags]
        protected enum CommandValue : byte
        {
            SET_ACCEL = 1,
            SET_EXT = 2,
            SET_SUP = 3,
            PROTO_ERROR = 5,
            SET_HTR = 8,
            SET_AWOB = 9,
            SET_ENABLE = 0x0F,
            SET_BAUD = 0x10,
            SW_RESET = 0x11,
            SW_RESET_ALL = 0x12,
            DISABLE = 0x16,
            STATUS = 0x17,
            RESET = 0x1F,
            GET_STATUS = 0x20,
            GET_DEVID = 0x21,
            GET_FWREV = 0x22,
            GET_DCMVOLT = 0x23,
            GET_STATUS2 = 0x24,
            GET_STATUS3 = 0x25,
            GET_STATUS4 = 0x26,
            GET_ALL_DEMANDS = 0x30,
            SET_RAMP_ACCEL = (byte)'1',
            SET_RAMP_EXT = (byte)'2',
            SET_RAMP_SUP = (byte)'3',
            SET_RAMP_HTR = (byte)'8',
            SND_FLTMESG = 0x80,

            // data based operations
            DATA_4BYTE_START_MARKER = 0xA0,
            SET_FLT_ACCEL = 0xA1,
            SET_FLT_EXT = 0xA2,
            SET_FLT_SUP = 0xA3,
            SET_FLT_HTR = 0xA8,
            AC_SET_FLT_WOB_AMP = 0xA9,
            AC_SET_FLT_WOB_FREQ = 0xAA,
            SET_FLT_RAMP_ACCEL = 0xB1,
            SET_FLT_RAMP_EXT = 0xB2,
            SET_FLT_RAMP_SUP = 0xB3,
            SET_FLT_RAMP_HTR = 0xB8,
            DATA_4BYTE_END_MARKER = 0xEF,

            MAX = 0xF0,
            VOID = 0xFF
        }

        #endregion

        #region Public structs related to ZENTETOR in particular

        public struct Zentetor_Status
        {
            // samoa related status information
            public Boolean poweronreset;
            public Boolean gun_ilock_latching;
            public Boolean cha_ilock_latching;
            public Boolean gun_ilock_state;
            public Boolean cha_ilock_state;
            public Boolean acc_arc;
            public Boolean acc_arc_trip;
            public Boolean ext_arc;
            public Boolean sup_arc;
            public Boolean fil_opencircuit_trip;
            public Boolean acc_oc;
            public Boolean fil_overtemp_trip;
            public Boolean sup_oc_trip;
            public Boolean ext_oc_trip;
            public Boolean fil_overcurrent_trip;
            public Boolean fd_reset_trip;
            public Boolean power_fail_trip;
            public Boolean hvonflag;

            /// <summary>
            /// status1 and status2 are decoded as separate words. Interlock state bits come from
            /// status2, while the latching bits come from status1.
            /// </summary>
            public Zentetor_Status(UInt16 status1, UInt16 status2)
            {
                // notice that the documentation shows the field in order of status2, status1
                poweronreset = (status1 & 1) == 0 ? false : true;
                gun_ilock_latching = (status1 & 2) == 0 ? false : true;
                cha_ilock_latching = (status1 & 4) == 0 ? false : true;
                acc_arc = (status1 & 8) == 0 ? false : true;
                acc_arc_trip = (status1 & 16) == 0 ? false : true;
                ext_arc = (status1 & 32) == 0 ? false : true;
                sup_arc = (status1 & 64) == 0 ? false : true;
                fil_opencircuit_trip = (status1 & 128) == 0 ? false : true;
                acc_oc = (status1 & 256) == 0 ? false : true;
                fil_overtemp_trip = (status1 & 512) == 0 ? false : true;
                sup_oc_trip = (status1 & 1024) == 0 ? false : true;
                ext_oc_trip = (status1 & 2048) == 0 ? false : true;

                gun_ilock_state = (status2 & 4) == 0 ? false : true;
                cha_ilock_state = (status2 & 8) == 0 ? false : true;
                fil_overcurrent_trip = (status2 & 4096) == 0 ? false : true;
                fd_reset_trip = (status2 & 8192) == 0 ? false : true;
                power_fail_trip = (status2 & 16384) == 0 ? false : true;
                hvonflag = (status2 & 32768) == 0 ? false : true;
            }

        };

        public struct Zentetor_OnOff
        {

            public Boolean acc_enable;
            public Boolean fil_enable;
            public Boolean sup_enable;
            public Boolean ext_enable;
            public Boolean dcm_enable;

            /// <summary>
            /// Bits 0-3 map to accel, heater, suppressor and extractor, and bit 6 maps to dcm.
            /// SetEnable packs the flags with the same bit layout.
            /// </summary>
            public Zentetor_OnOff(UInt16 onoff_flags)
            {

                acc_enable = (onoff_flags & 1) == 0 ? false : true;
                fil_enable = (onoff_flags & 2) == 0 ? false : true;
                sup_enable = (onoff_flags & 4) == 0 ? false : true;
                ext_enable = (onoff_flags & 8) == 0 ? false : true;
                dcm_enable = (onoff_flags & 64) == 0 ? false : true;

            }
        };

        #endregion //Public structs related to ZENTETOR in particular

        #region Public structs related to the Winner3 in particular

        public struct SetPoints
        {
            public float Acc;           // Accelerator set-point — Kv
            public float Heater;        // Heater set-point — Ip
            public float Suppressor;    // Suppressor set-point — Kv
            public float Extractor;      // Extractor set-point — Ip
            public float WobbleAmp;    // Wobble Amplitude — %
            public float WobbleFreq;   // Wobble Frequency — msec
            public float Acc_ramp;          // Ramp Accelerator — Kv/sec
            public float Heater_ramp;       // Ramp Heater — mA/sec
            public float Suppressor_ramp;   // Ramp Suppressor — Kv/sec
            public float Extractor_ramp;    // Ramp Extractor — mA/sec
        }

        /// <summary>
        /// Amplitude is scaled by this value for the one-byte wobble encoding. For example, 0.01 *
        /// 12019.798 ≈ 120.2, which is sent as byte 120. GetStatus2 divides by the same value to
        /// get it back.
        /// </summary>
        private const float WOBBLESCALE = 12019.798f;
        private const float WOBBLE_GAIN_AT_1HZ = 1f;

        public struct StatusZentetor
        {
            // Not sure of the label on these. No reason they couldn't be shared for all the protocols.
            public float DemSetPoint_Acc;   // DemSetPoint[0] * WinnerDemand_s.av_cnv[2];
            public float DemSetPoint_Heater; // DemSetPoint[1] * WinnerDemand_s.av_cnv[3];
            public float DemSetPoint_Suppressor; // DemSetPoint[2] * WinnerDemand_s.av_cnv[4];
            public float DemSetPoint_Extractor; //DemSetPoint[3] * WinnerDemand_s.av_cnv[5];

            public float DemAct_Acc; // DemAct[0] * WinnerDemand_s.av_cnv[2];
            public float DemAct_Heater; // DemAct[1] * WinnerDemand_s.av_cnv[3];
            public float DemAct_Suppressor; // DemAct[2] * WinnerDemand_s.av_cnv[4];
            public float DemAct_Extractor; //DemAct[3] * WinnerDemand_s.av_cnv[5];

            public float Dem_WobbleAmp; //  Dem_WobbleAmp = Status[42] / WinnerDemand_s.av_cnv[1];
            public float Dem_WobbleFreq; //  Dem_WobbleFreq = Status[43] / WinnerDemand_s.av_cnv[0];

            // real units
            public float VMon_Acc;
            public float IMon_Heater;
            public float VMon_Suppressor;
            public float VMon_Extractor;

            public float IMon_Acc;
            public float VMon_Heater;
            public float IMon_Suppressor;
            public float IMon_Extractor;

            // what's on/off and what's faulted
            public Zentetor_OnOff Onoff;
            public Zentetor_Status Statflags;

            public float Temperature_ground;
            public float Temperature_float;

            public float VMon_DCM;
            public uint Count_Gnd;
            public uint Count_Fd;
            public uint ResetRegister;
            public uint LEDs;
        };

        public struct DeviceInformation {
            public UInt32 SysVersion;
            public String ZentetorPartNumber;
            public String FennoVanPartNumber;
            public String Serial;

            public UInt32 Firmware;
            public String Firmware_Grounded;
            public UInt32 Firmware_Grounded_hw;
            public String Firmware_Floating;
            public UInt32 Firmware_Floating_hw;
            public String Firmware_DCM;
            public UInt32 Firmware_DCM_hw;
        };

        #endregion

        #region members
        public int DefaultRetries;
        public int DefaultTimeout;

        private ZentetorPacketStream k_stream;
        //
        // To get around some race condition which was causing multithreading problems,
        // because of the way the byte stream gets data, I added the lock.  It worked OK
        // but there was still a looming issue.  The main thread waits on the signal object
        // for the stream read thread to get a packet.  The problem was the possibility that
        // two such calls could happen. This normally wouldn't be a problem, but since a
        // COM port has a worst case read timeout of two seconds, there's the possibility that
        // the first call to a function would time out BUT the actual read thread could come in
        // with a packet after the lock was released and the signal object reset in the blocked
        // call which would cause a packet to be returned to a call which didn't expect it.
        // The "fix" for this race condition is the exchg_sent stuff.
        object local_lock, exchg_lock;
        byte[] exchg_result;
        System.Threading.EventWaitHandle exchg_signal;
        byte[] exchg_sent;

        private BriraDex.Power.Protocol.Core.V1.Logger.IPsuLoggerWrite _logger;
        private Queue<string> message_log = new Queue<string>(100);
        private const int QUEUE_SIZE = 20;

        private DateTime PsuStartTime = System.DateTime.Now;

        #endregion

        #region logging
        private void LogProtocol(string str, byte[] buf)
        {
            TimeSpan elapsed = DateTime.Now - PsuStartTime;
            string entry = string.Format("|{0:000000.000}|{1} {2}", (DateTime.Now - PsuStartTime).TotalSeconds, str, BitConverter.ToString(buf));
            // The count is checked before the enqueue, so the queue holds up to QUEUE_SIZE + 1
            // (21) entries. The queue is locked because exchanges log outside exchg_lock.
            lock (message_log)
            {
                if (message_log.Count > QUEUE_SIZE)
                    message_log.Dequeue();
                message_log.Enqueue(entry);
            }
            _logger.Trace(elapsed.TotalSeconds, entry);
        }


        private void LogProtocolBuffer(string str)
        {
            StringBuilder sb = new StringBuilder(100);
            sb.AppendLine("=================================");
            sb.AppendLine("LogProtocolBuffer:" + str);
            // Dumping the buffer empties it, so each warning shows only the traffic since the
            // previous dump.
            lock (message_log)
            {
                while (message_log.Count > 0)
                    sb.AppendLine(message_log.Dequeue());
            }
            double time = (DateTime.Now - PsuStartTime).TotalSeconds;
            _logger.Warning(time, sb.ToString());
        }
        #endregion
        // ------------------------------------------------------------

        public ZentetorProtocol(IByteStream byte_stream, IPsuLoggerWrite logger) :
            base()
        {
            _logger = logger;
            k_stream = new ZentetorPacketStream(byte_stream);
            local_lock = new object();
            exchg_lock = new object();
            exchg_sent = null;
            exchg_result = null;
            // ManualReset keeps the handle signalled until Exchange resets it. Each attempt resets
            // it under local_lock before waiting.
            exchg_signal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
            //
            DefaultTimeout = 250;
            DefaultRetries = 3;
            //
            k_stream.ReadReadyEvent += StreamReadReady;
            k_stream.DisconnectEvent += StreamDisconnect;
            //
            StreamReadReady();
        } // ctor

        // ------------------------------------------------------------

        public Boolean Connected { get { return k_stream.Connected; } }

        // ------------------------------------------------------------

        public void Close()
        {
            k_stream.Close();
            exchg_signal.Dispose();
        }

        // ------------------------------------------------------------

        public Byte[] Exchange(Byte[] Pkt, Int32 Attempts = 0, Int32 TimeoutMs = 0)
        {
            int attempt;
            byte[] ret = null;
            Boolean sent = false;
            //
            if (Attempts <= 0) Attempts = DefaultRetries;
            if (TimeoutMs <= 0) TimeoutMs = DefaultTimeout;

            // attempt counts up from zero and appears in the TX/RX log tags. With the
            // defaults, a call makes at most 3 attempts of 250 ms each.
            for (attempt = 0; attempt < Attempts; attempt++)
            {
                // This lock is a *little* extra protection against
                // various and surprising race conditions which were
                // messing up the Winner3 demo program.
                lock (exchg_lock)
                {
                    LogProtocol("TX" + attempt + ">>", Pkt);

                    lock (local_lock)
                    {
                        // A packet is written only while no reply has arrived. After a reply with
                        // the wrong opcode, sent stays true and the next attempt waits for another
                        // reply without writing again.
                        if (!sent)
                            k_stream.Write(Pkt);
                        // Setting exchg_sent marks that a caller is waiting. StreamReadReady keeps
                        // a packet only while this is non-null, so a reply that comes late, after
                        // a timed-out call, cannot be handed to a later call.
                        exchg_sent = Pkt;
                        exchg_result = null;
                        // The reset happens under local_lock together with clearing exchg_result,
                        // so a packet already buffered for an earlier call cannot signal this one.
                        exchg_signal.Reset();
                    }
                    // The wait happens outside local_lock so the reader thread can take that lock
                    // and deliver the reply. A timeout leaves sent false, so the next attempt
                    // rewrites the same packet.
                    sent = exchg_signal.WaitOne(TimeoutMs);
                    if (sent)
                        ret = exchg_result;
                    else
                        ret = null;
                }
                //
                // It's not comfortable to discuss the reason for this. The
                // basic theory behind the fix was to get the packet I expect,
                // but in some fiendishly surprising race conditions, some of
                // the code was getting a packet of the expected type, but
                // not the "other" packet.  Was quite confusing.

                if (sent && ret != null)
                {
                    LogProtocol("RX" + attempt + "<<", ret);

                    // Only the opcode byte is compared. A reply with a matching opcode ends the
                    // loop, while a mismatch is logged and the next attempt waits again.
                    if (Pkt[0] == ret[0])
                        break;

                    string em = string.Format("Exchange:Unexpected packet type: {0:X}", ret[0]);
                    LogProtocolBuffer("Exchange:" + em);
                }
            }
            // if we ran out of tries, timeout
            if (ret == null)
                throw makeTimeout();
            return ret;
        } // Exchange

        // -----------------------------------------------

        void StreamReadReady()
        {
            byte[] buf;
            while ((buf = k_stream.Read()) != null)
            {
                lock (local_lock)
                {
                    // A packet that arrives when no exchange is pending is read and dropped. Only
                    // the first packet after each send is stored. Any later packets are discarded
                    // until the next exchange sets exchg_sent again.
                    if (exchg_sent != null)
                    {
                        exchg_result = buf;
                        exchg_sent = null;
                        exchg_signal.Set();
                    }
                } // lock
            } // while (some packet available)
        } // StreamReadReady

        // -----------------------------------------------

        void StreamDisconnect()
        {
        } // StreamDisconnect

        // -----------------------------------------------

        /// <summary>
        ///  Send a packet and wait for a response, raising an exception if
        ///  the response is not received in the specified number of retries
        ///  throw makeTimeout.
        /// </summary>

        public Byte[] ExchangeAndCheck(Byte[] Pkt, Int32 Attempts = 0, Int32 TimeoutMs = 0)
        {
            byte opcode = Pkt[0];

            Byte[] res = Exchange(Pkt, Attempts, TimeoutMs);
            // Should have no trailing data at all.
            int res_count = res.Length;
            CommandValue resp_opcode = (CommandValue)res[0];
            if (opcode != (byte)resp_opcode)
            {
                string em = string.Format("ExchangeAndCheck:Unexpected packet type: {0:X}", (byte)resp_opcode);
                LogProtocolBuffer("ExchangeAndCheck:" + em);
                throw new ProtocolException(em);
            }
            return res;
        }

        // ----------------------------------------------------------

        public byte[] GetAllMonitors(Int32 Attempts = 0, Int32 TimeoutMs = 0)
        {
            byte[] request = new byte[3];
            request[0] = (byte)CommandValue.GET_STATUS2;
            request[1] = 0;
            request[2] = 0;
            // send it
            byte[] response = ExchangeAndCheck(request, Attempts, TimeoutMs);
            // Should have no trailing data at all.
            int res_count = response.Length;
            return response;
        }

        // ----------------------------------------------------------

        /// <summary>
        ///  Used for the purpose of local (non-protocol)
        ///  strings fields such as serial numbers, part
        ///  numbers, etc
        /// </summary>
        ///
        protected static string ensurePrintable(byte[] src, int offset, int count)
        {
            int i;
            int buf_length = src.Length;
            // A longest 16 char string starting at buffer index 254 needs 2 more
            // bytes in a 256 buffer. 254 + 16 == 270 and overwrites the end of
            // the buffer by 14 bytes.
            if (offset > buf_length)
            {
                count = 0;
            }
            else if (offset + count > buf_length)
            {
                count = buf_length - offset;
            }
            StringBuilder sb = new StringBuilder(count);
            for (i = 0; i < count; i++)
            {
                byte ch = src[offset + i];
                // for the purpose of just these basic local 'strings',
                // a simple one-char terminator is good enough
                if (ch == 0)
                    break;
                // Save those high order bytes from going to AppendofChar
                char new_char = ASCII.isPrintable(ch) ? (char)ch : '.';

                sb.Append(new_char);
            }
            return sb.ToString();
        }
        // --------------------------------------------------------------

        public void EscapeFromDebugMenu()
        {
            // This is written without waiting for a reply, since no reply packet is expected.
            byte[] request = new byte[] { 0x1B, 0x1B, 0x1B };
            // send it, and ignore the results
            k_stream.Write(request);
        }
        // ----------------------------------------------------------

        public DeviceInformation GetDeviceInformation(Int32 Attempts = 0, Int32 TimeoutMs = 0)
        {
            byte[] request = new byte[3];
            request[0] = (byte)CommandValue.GET_DEVID;
            request[1] = 0;
            request[2] = 0;
            // send it
            byte[] response = ExchangeAndCheck(request, Attempts, TimeoutMs);

            // there's no reason not to return this information
            DeviceInformation di = new DeviceInformation();
            UInt32 t32;
            // The layout is opcode, firmware (3), serial (3), two 16-byte part numbers, SysVersion
            // (2), a skipped byte, the grounded hw byte, floating firmware (3), a skipped byte,
            // the floating hw byte, and DCM firmware (3). The reads assume a reply long enough for
            // all of these fields.
            int rel_index = 1;
            t32 = ByteOrdering.BigEndian.GetUInt24(response, rel_index);
            di.Firmware = t32;
            di.Firmware_Grounded = FirmwareToString(t32);
            rel_index += 3;
            t32 = ByteOrdering.BigEndian.GetUInt24(response, rel_index);
            // 0x7FFFFF is displayed as "-" instead of a serial number.
            di.Serial = (t32 == 0x7FFFFF) ? "-" : t32.ToString();
            rel_index += 3;
            di.ZentetorPartNumber = ensurePrintable(response, rel_index, 16);
            rel_index += 16;
            di.FennoVanPartNumber = ensurePrintable(response, rel_index, 16);
            if (di.FennoVanPartNumber.Contains("G703-103")) {
                di.FennoVanPartNumber = di.FennoVanPartNumber + "-NoFVC";
            }
            rel_index += 16;
            di.SysVersion = ByteOrdering.BigEndian.GetUInt16(response, rel_index);
            rel_index += 2;
            rel_index += 1; // Unused grounded LSB byte
            di.Firmware_Grounded_hw = response[rel_index++];
            t32 = ByteOrdering.BigEndian.GetUInt24(response, rel_index);
            di.Firmware_Floating = FirmwareToString(t32);
            rel_index += 3;
            rel_index += 1; // Unused floating LSB byte
            di.Firmware_Floating_hw = response[rel_index++];
            t32 = ByteOrdering.BigEndian.GetUInt24(response, rel_index);
            di.Firmware_DCM = FirmwareToString(t32);
            rel_index += 3;
            di.Firmware_DCM_hw = 0;
            return di;
        }
        // ---------------------------------------------------------------

        private string FirmwareToString(UInt32 in_24bit)
        {
            string retval = "";
            if (in_24bit != 0xFFFFFF) {
                // The top bit of the 24-bit value is a development flag. For example, 0x800064
                // gives "r100(DEV)", and 0xFFFFFF gives "-".
                retval = string.Format("r{0}", in_24bit & 0x7FFFFF);
                if ((in_24bit & 0x800000) != 0)
                    retval += "(DEV)";
            } else {
                retval = "-";
            }
            return retval;
        }

        // ----------------------------------------------------------

        public SetPoints GetDemandsAndSetpoints(Int32 Attempts = 0, Int32 TimeoutMs = 0)
        {
            byte[] request = new byte[3];
            request[0] = (byte)CommandValue.GET_ALL_DEMANDS;
            request[1] = 0;
            request[2] = 0;
            // send it
            byte[] response = ExchangeAndCheck(request, Attempts, TimeoutMs);

            SetPoints sp;
            // The reply holds twelve big-endian floats after the opcode. The sixth is a wobble
            // period, which is converted to a frequency.
            int rel_index = 1;
            sp.Acc = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.Heater = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.Suppressor = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.Extractor = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.WobbleAmp = ByteOrdering.BigEndian.GetFloat32(response, rel_index) / WOBBLE_GAIN_AT_1HZ;
            rel_index += 4;
            float WobblePeriod = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            // Only periods strictly between 0 and 1000 are inverted. For example, 0.5 gives 2. Any
            // other value, including 0 and NaN, gives the placeholder 1.111.
            if (WobblePeriod > 0.0f && WobblePeriod < 1000.0f)
            {
                sp.WobbleFreq = 1 / WobblePeriod;
            }
            else
            {
                sp.WobbleFreq = 1.111f;
            }
            sp.Acc_ramp = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.Heater_ramp = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.Suppressor_ramp = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.Extractor_ramp = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;

            return sp;
        }

        // ----------------------------------------------------------

        // Gets reported values which were set or measured by the ZENTETOR firmware.
        public StatusZentetor GetStatus2(Int32 Attempts = 0, Int32 TimeoutMs = 0)
        {
            byte[] request = new byte[3];
            request[0] = (byte)CommandValue.GET_STATUS2;
            request[1] = 0;
            request[2] = 0;
            // send it
            byte[] response = ExchangeAndCheck(request, Attempts, TimeoutMs);
            // The length check only guards the A5 test that follows. The field reads below assume
            // the full reply length, and a short reply fails inside ByteOrdering.
            if (response.Length < 10)
            {
                string em = "GetStatus2:InvalidRelpy = " + BitConverter.ToString(response);
                LogProtocolBuffer(em);
                throw new ProtocolException(em);
            }

            // The response[6..9] was seen on actual hardware
            // to contain A5A5A5A5 when """the unit is being updated""".
            // This is probably a device reset for the purpose of
            // activating a new code in flash.
            // In this case, return the NAN computed values from below
            // and a partial set of good data
            Boolean bogus_values = false;
            // A5A5A5A5 in bytes 6-9 marks values that should not be trusted. The affected readings
            // are replaced by NaN and the flags are cleared, while DemAct_Acc, VMon_Acc, IMon_Acc
            // and Temperature_ground are kept as received.
            if (response[6] == 0xA5 &&
                response[7] == 0xA5 &&
                response[8] == 0xA5 &&
                response[9] == 0xA5) {
                LogProtocolBuffer("GetStatus2|GetStatus4 0xA5");
                bogus_values = true;
            }


            StatusZentetor sp;

            int rel_index = 1;
            sp.DemAct_Acc = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.DemAct_Heater = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.DemAct_Suppressor = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.DemAct_Extractor = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;

            // Opcode 0x24 does not carry set points, so they are always NaN here. GetStatus4 reads
            // them.
            sp.DemSetPoint_Acc = Single.NaN;
            sp.DemSetPoint_Heater = Single.NaN;
            sp.DemSetPoint_Suppressor = Single.NaN;
            sp.DemSetPoint_Extractor = Single.NaN;
            // In this reply, wobble amplitude and frequency are single bytes. Amplitude is divided
            // by WOBBLESCALE, and frequency is in tenths. For example, byte 50 becomes 5.0.
            sp.Dem_WobbleAmp = response[rel_index++] / WOBBLESCALE;
            sp.Dem_WobbleFreq = response[rel_index++] / 10.0f;

            // real units
            sp.VMon_Acc = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.IMon_Heater = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.VMon_Suppressor = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.VMon_Extractor = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;

            sp.IMon_Acc = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.VMon_Heater = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.IMon_Suppressor = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.IMon_Extractor = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;

            // The masking happens after all fields are parsed, so rel_index still advances past
            // the masked fields.
            if (bogus_values) {
                sp.DemAct_Heater = Single.NaN;
                sp.DemAct_Suppressor = Single.NaN;
                sp.DemAct_Extractor = Single.NaN;

                sp.IMon_Heater = Single.NaN;
                sp.VMon_Suppressor = Single.NaN;
                sp.VMon_Extractor = Single.NaN;
                sp.VMon_Heater = Single.NaN;
                sp.IMon_Suppressor = Single.NaN;
                sp.IMon_Extractor = Single.NaN;
            }

            // what's on/off and what's faulted
            ushort cur_val = ByteOrdering.BigEndian.GetUInt16(response, rel_index);
            rel_index += 2;
            sp.Onoff = new Zentetor_OnOff(cur_val);
            if (bogus_values) {
                sp.Onoff.dcm_enable = false;
                sp.Onoff.ext_enable = false;
                sp.Onoff.fil_enable = false;
                sp.Onoff.sup_enable = false;
            }

            ushort status1 = ByteOrdering.BigEndian.GetUInt16(response, rel_index);
            rel_index += 2;
            ushort status2 = ByteOrdering.BigEndian.GetUInt16(response, rel_index);
            rel_index += 2;

            sp.Statflags = new Zentetor_Status(status1, status2);
            if (bogus_values) {
                sp.Statflags.ext_arc = false;
                sp.Statflags.ext_oc_trip = false;
                sp.Statflags.fd_reset_trip = false;
                sp.Statflags.fil_opencircuit_trip = false;
                sp.Statflags.fil_overcurrent_trip = false;
                sp.Statflags.fil_overtemp_trip = false;
                sp.Statflags.sup_arc = false;
                sp.Statflags.sup_oc_trip = false;
            }

            // temps don't have a scalar
            sp.Temperature_ground = response[rel_index++];
            sp.Temperature_float = response[rel_index++];
            if (bogus_values) {
                sp.Temperature_float = 0;
            }

            // This value is signed, unlike the one-byte fields around it.
            sp.VMon_DCM = (float)ByteOrdering.BigEndian.GetInt16(response, rel_index);
            rel_index += 2;
            if (bogus_values) {
                sp.VMon_DCM = 0;
            }

            sp.Count_Gnd = response[rel_index++];
            sp.Count_Fd = response[rel_index++];
            sp.ResetRegister = response[rel_index++];
            if (bogus_values) {
                sp.ResetRegister = 0;
            }
            sp.LEDs = response[rel_index];

            return sp;
        }
        //

        // Gets reported values which were set or measured by the ZENTETOR firmware.
        public StatusZentetor GetStatus4(Int32 Attempts = 0, Int32 TimeoutMs = 0)
        {
            byte[] request = new byte[3];
            request[0] = (byte)CommandValue.GET_STATUS4;
            request[1] = 0;
            request[2] = 0;
            // send it
            byte[] response = ExchangeAndCheck(request, Attempts, TimeoutMs);
            if (response.Length < 10) {
                string em = "GetStatus4:InvalidRelpy = " + BitConverter.ToString(response);
                LogProtocolBuffer(em);
                throw new ProtocolException(em);
            }

            // The response[6..9] was seen on actual hardware
            // to contain A5A5A5A5 when """the unit is being updated""".
            // This is probably a device reset for the purpose of
            // activating a new code in flash.
            // In this case, return the NAN computed values from below
            // and a partial set of good data
            Boolean bogus_values = false;
            if (response[6] == 0xA5 &&
                response[7] == 0xA5 &&
                response[8] == 0xA5 &&
                response[9] == 0xA5) {
                LogProtocolBuffer("GetStatus4|GetStatus4 0xA5");
                bogus_values = true;
            }

            StatusZentetor sp;

            // Unlike 0x24, this reply starts with the four demand set points and carries the
            // wobble as two floats. All later offsets are therefore 16 bytes further along.
            int rel_index = 1;
            sp.DemSetPoint_Acc = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.DemSetPoint_Heater = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.DemSetPoint_Suppressor = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.DemSetPoint_Extractor = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.DemAct_Acc = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.DemAct_Heater = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.DemAct_Suppressor = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.DemAct_Extractor = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.Dem_WobbleAmp = ByteOrdering.BigEndian.GetFloat32(response, rel_index) / WOBBLE_GAIN_AT_1HZ;
            rel_index += 4;
            float WobblePeriod = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            // The period inversion matches GetDemandsAndSetpoints, but the fallback placeholder
            // here is 1.222.
            if (WobblePeriod > 0.0f && WobblePeriod < 1000.0f)
            {
                sp.Dem_WobbleFreq = 1 / WobblePeriod;
            }
            else
            {
                sp.Dem_WobbleFreq = 1.222f;
            }

            // real units
            sp.VMon_Acc = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.IMon_Heater = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.VMon_Suppressor = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.VMon_Extractor = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.IMon_Acc = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.VMon_Heater = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.IMon_Suppressor = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;
            sp.IMon_Extractor = ByteOrdering.BigEndian.GetFloat32(response, rel_index);
            rel_index += 4;

            if (bogus_values) {
                sp.DemSetPoint_Heater = Single.NaN;
                sp.DemSetPoint_Suppressor = Single.NaN;
                sp.DemSetPoint_Extractor = Single.NaN;
                sp.DemAct_Heater = Single.NaN;
                sp.DemAct_Suppressor = Single.NaN;
                sp.DemAct_Extractor = Single.NaN;
                sp.IMon_Heater = Single.NaN;
                sp.VMon_Suppressor = Single.NaN;
                sp.VMon_Extractor = Single.NaN;
                sp.VMon_Heater = Single.NaN;
                sp.IMon_Suppressor = Single.NaN;
                sp.IMon_Extractor = Single.NaN;
            }

            // what's on/off and what's faulted
            ushort cur_val = ByteOrdering.BigEndian.GetUInt16(response, rel_index);
            rel_index += 2;
            sp.Onoff = new Zentetor_OnOff(cur_val);
            if (bogus_values) {
                sp.Onoff.dcm_enable = false;
                sp.Onoff.ext_enable = false;
                sp.Onoff.fil_enable = false;
                sp.Onoff.sup_enable = false;
            }

            ushort status1 = ByteOrdering.BigEndian.GetUInt16(response, rel_index);
            rel_index += 2;
            ushort status2 = ByteOrdering.BigEndian.GetUInt16(response, rel_index);
            rel_index += 2;

            sp.Statflags = new Zentetor_Status(status1, status2);
            if (bogus_values) {
                sp.Statflags.ext_arc = false;
                sp.Statflags.ext_oc_trip = false;
                sp.Statflags.fd_reset_trip = false;
                sp.Statflags.fil_opencircuit_trip = false;
                sp.Statflags.fil_overcurrent_trip = false;
                sp.Statflags.fil_overtemp_trip = false;
                sp.Statflags.sup_arc = false;
                sp.Statflags.sup_oc_trip = false;
            }

            // temps don't have a scalar
            sp.Temperature_ground = response[rel_index++];
            sp.Temperature_float = response[rel_index++];
            if (bogus_values) {
                sp.Temperature_float = 0;
            }

            sp.VMon_DCM = (float)ByteOrdering.BigEndian.GetInt16(response, rel_index);
            rel_index += 2;
            if (bogus_values) {
                sp.VMon_DCM = 0;
            }

            sp.Count_Gnd = response[rel_index++];
            sp.Count_Fd = response[rel_index++];
            sp.ResetRegister = response[rel_index++];
            if (bogus_values) {
                sp.ResetRegister = 0;
            }
            sp.LEDs = response[rel_index];

            return sp;
        }
        //

        // ----------------------------------------------------------

        public void SetEnable(Boolean accel, Boolean heater, Boolean supp, Boolean extr, Boolean dcm)
        {
            byte[] request = new byte[3];

            request[0] = (byte)CommandValue.SET_ENABLE;
            // The flags use the same bit layout that Zentetor_OnOff decodes. With dcm set, the
            // value is 0x40, so request[1] is always 0 and request[2] holds every flag.
            int all_en = ((accel) ? 1 : 0)|((heater) ? 2 : 0)|((supp) ? 4 : 0)|((extr) ? 8 : 0)|((dcm) ? 64 : 0);
            request[1] = (byte) ((all_en / 0x100) & 0xFF);
            request[2] = (byte) ((all_en      ) & 0xFF);

            // send it
            byte[] response = ExchangeAndCheck(request);
            return;
        }

        // ----------------------------------------------------------

        ///////////////////////////////////////////////////////////////
        // SetDemandValue

        // output:  "A", "B" -- SET_FLT_ACCEL (0xA1)
        //          "H", "F" -- SET_FLT_HTR   (0xA8)
        //          "S"      -- SET_FLT_SUP   (0xA3)
        //          "E"      -- SET_FLT_EXT   (0xA2)
        //          anything else is ignored

        public void SetDemandValue(String output, float val)
        {
            byte[] request = new byte[5];

            // An unknown output name returns without sending anything, so the caller gets no error
            // and no device change.
            switch (output) {
                case "A": // Samoa A
                case "B": // Samoa B
                    request[0] = (byte)CommandValue.SET_FLT_ACCEL;
                    break;
                case "H": // Samoa H
                case "F": // Samoa F
                    request[0] = (byte)CommandValue.SET_FLT_HTR;
                    break;
                case "S": // Samoa S
                    request[0] = (byte)CommandValue.SET_FLT_SUP;
                    break;
                case "E": // Samoa E
                    request[0] = (byte)CommandValue.SET_FLT_EXT;
                    break;
                default:
                    return;
            }
            // copy the float -- Have to do the byte reversal
            // because ZENTETOR system on winners is i386 (PC standard)
            byte[] temp = BitConverter.GetBytes(val);
            request[1] = temp[3];
            request[2] = temp[2];
            request[3] = temp[1];
            request[4] = temp[0];

            // send it
            byte[] response = ExchangeAndCheck(request);
            return;

        }

        // ----------------------------------------------------------

        ///////////////////////////////////////////////////////////////
        // SetRampValue

        // output:  "A", "B" -- SET_FLT_RAMP_ACCEL (0xB1)
        //          "H", "F" -- SET_FLT_RAMP_HTR   (0xB8)
        //          "S"      -- SET_FLT_RAMP_SUP   (0xB3)
        //          "E"      -- SET_FLT_RAMP_EXT   (0xB2)
        //          anything else is ignored

        public void SetRampValue(String output, float val)
        {
            byte[] request = new byte[5];

            // Outputs map the same way as in SetDemandValue, but to the ramp opcodes. An unknown
            // name likewise sends nothing.
            switch (output) {
                case "A": // Samoa A
                case "B": // Samoa B
                    request[0] = (byte)CommandValue.SET_FLT_RAMP_ACCEL;
                    break;
                case "H": // Samoa H
                case "F": // Samoa F
                    request[0] = (byte)CommandValue.SET_FLT_RAMP_HTR;
                    break;
                case "S": // Samoa S
                    request[0] = (byte)CommandValue.SET_FLT_RAMP_SUP;
                    break;
                case "E": // Samoa E
                    request[0] = (byte)CommandValue.SET_FLT_RAMP_EXT;
                    break;
                default:
                    return;
            }
            // copy the float -- Have to do the byte reversal
            // because ZENTETOR system on winners is i386 (PC standard)
            byte[] temp = BitConverter.GetBytes(val);
            request[1] = temp[3];
            request[2] = temp[2];
            request[3] = temp[1];
            request[4] = temp[0];

            // send it
            byte[] response = ExchangeAndCheck(request);
            return;

        }

        // ----------------------------------------------------------

        public void ClearFaults()
        {
            byte[] request = new byte[3];
            request[0] = (byte)CommandValue.SW_RESET;
            request[1] = 0;
            request[2] = 0;

            // send it
            byte[] response = ExchangeAndCheck(request);
            return;

        }

        // ----------------------------------------------------------

        public void ClearFaultsAll()
        {
            byte[] request = new byte[3];
            request[0] = (byte)CommandValue.SW_RESET_ALL;
            request[1] = 0;
            request[2] = 0;

            // send it
            byte[] response = ExchangeAndCheck(request);
            return;

        }

        // ----------------------------------------------------------

        public void Reset()
        {
            byte[] request = new byte[3];
            request[0] = (byte)CommandValue.RESET;
            request[1] = 0;
            request[2] = 0;

            // send it
            byte[] response = ExchangeAndCheck(request);
            return;

        }

        // ----------------------------------------------------------

        public void SetWobbleOld(String output, float amplitude, float frequency)
        {

            // Both values are clamped to 0-255 before the byte cast, so an out-of-range input
            // saturates instead of wrapping. For example, frequency 30 gives 300, which is sent as
            // 255.
            float actamp = amplitude * WOBBLESCALE;
            if (actamp > 255.0f) actamp = 255.0f;
            if (actamp < 0.0f) actamp = 0.0f;

            float actfreq = frequency * 10.0f;
            if (actfreq > 255.0f) actfreq = 255.0f;
            if (actfreq < 0.0f) actfreq = 0.0f;

            byte[] request = new byte[3];
            request[0] = (byte)(CommandValue.SET_AWOB);
            request[1] = (byte)actamp;
            request[2] = (byte)actfreq;

            // send it
            byte[] response = ExchangeAndCheck(request);
            return;

        }

        // ----------------------------------------------------------

        public void SetWobbleAmplitude(String output, float amplitude)
        {
            byte[] request = new byte[5];
            request[0] = (byte)(CommandValue.AC_SET_FLT_WOB_AMP);
            // The output argument is not used for either wobble setting. The amplitude is sent as
            // a big-endian float after the gain multiplication.
            amplitude = WOBBLE_GAIN_AT_1HZ * amplitude;
            byte[] temp = BitConverter.GetBytes(amplitude);
            request[1] = temp[3];
            request[2] = temp[2];
            request[3] = temp[1];
            request[4] = temp[0];

            // send it
            byte[] response = ExchangeAndCheck(request);
            return;

        }

        // ----------------------------------------------------------

        public void SetWobbleFrequency(String output, float frequency)
        {
            byte[] request = new byte[5];
            request[0] = (byte)(CommandValue.AC_SET_FLT_WOB_FREQ);
            // The device takes a period, so frequencies between 1e-5 and 1e4 are inverted. For
            // example, 2 Hz is sent as 0.5. Any other value, including 0 and NaN, sends the
            // placeholder 1.333.
            if (frequency > 1e-5f && frequency < 1e4f) {
                frequency = 1.0f / frequency;
            } else {
                frequency = 1.333f;
            }
            byte[] temp = BitConverter.GetBytes(frequency);
            request[1] = temp[3];
            request[2] = temp[2];
            request[3] = temp[1];
            request[4] = temp[0];

            // send it
            byte[] response = ExchangeAndCheck(request);
            return;

        }

        // ----------------------------------------------------------
        // eof
    };


}
