/*
 * Drives a request/reply protocol over a packet stream. Each public call builds a request whose
 * byte 0 is a node address and byte 1 a control field, then hands it to RunExchange. RunExchange
 * sends the request and blocks until PacketReady, running on the stream's read-ready callback,
 * delivers a packet from that address or the wait times out. One lock lets only one exchange run
 * at a time, and a second lock guards the fields both sides share. The Check methods turn
 * timeouts, error replies and malformed packets into exceptions, and packets that match no pending
 * exchange are raised through ReceivedUnexpected.
 */
using System;
using System.Threading;

namespace BriraDex.Power.Protocol.Core {
class EliteProtocol : FennovanProtocol {

    public delegate void PacketHandler(byte [] pkt);
    /// <summary>
    /// Raised from PacketReady, outside any lock, for each packet that arrives while no exchange is
    /// waiting or whose first byte is not the awaited address.
    /// </summary>
    public event PacketHandler ReceivedUnexpected;

    /// <summary>
    /// Used by RunExchange whenever a call passes zero or less; the timeout is in milliseconds, as
    /// given to WaitOne.
    /// </summary>
    public int DefaultRetries;
    public int DefaultTimeout;

  /// <summary>
  /// Masks and values for byte 1 of a packet: in requests the high five bits pick the operation and
  /// the low three the target, so SpecialCommand | SelectModule gives 0x0F; in replies the bits
  /// under 0xF8 are compared whole, with all five set meaning an error reply.
  /// </summary>
  [Flags]
    public enum ControlField : int {
        Operation       = 0xF8, // request only
        Selector        = 0x07, // request, select module or extended
        SelectModule    = 0x07, // request, address module
        SelectExtended  = 0x06, // request, extended command

        ProtocolEnquiry = 0x00, // unused
        SpecialCommand  = 0x08,
        SetFloat        = 0x20, // unused, deprecated

        ProtocolResponse= 0x80,
        SpecialResponse = 0x88,
        ErrorResponse   = 0xF8, // response only
    }

    public enum ErrorCode : int {
        NoError,
        NotImplemented,
        NoPsu,
        BadValue,
        ReadOnly,
        WriteOnly,
        Volatile,
        Failed,
        BadFormat,
        NoSuchValue,
        Internal,
        NoSpace
    }

    public enum SpecialCommand : int {
        ModuleInformation  = 0x01,
        SetOperatingMode   = 0x70,
        GetOperatingMode   = 0x71,
        WriteMemory        = 0x73,
        ReadMemory         = 0x74,
    }

    public enum OperatingMode : int {
        Application = 0x00,
        BootLoader  = 0x01,
    }

    public IModemControls ModemControls {
        get { return packet_stream.ModemControls; }
    }

    private ElitePacketStream packet_stream;

    public EliteProtocol(IByteStream Stream) {
      packet_stream = new ElitePacketStream(Stream, 0);
      exchg_lock = new object();
      local_lock = new object();
      exchg_signal = new EventWaitHandle(false, EventResetMode.ManualReset);
      exchg_active = false;
      DefaultTimeout = 300;
      DefaultRetries = 3;

      // The handler is attached before the first drain, so packets the stream queued earlier and
      // those arriving later all pass through PacketReady.
      packet_stream.ReadReadyEvent += PacketReady;
      PacketReady();
    }

    public void Close() {
        packet_stream.Close();
        exchg_signal.Dispose();
    }

    private object exchg_lock;
    private object local_lock;
    private bool exchg_active;
    private byte[] exchg_result;
    private byte exchg_address;
    private EventWaitHandle exchg_signal;

    /// <summary>
    /// Returns the first packet from the address, or null if every attempt timed out; each retry
    /// resends the whole request. Byte 0 of the caller's array is overwritten with the address, so
    /// builders leave it zero. With retries and timeout both 0, the defaults give up to three sends
    /// of up to 300 ms each.
    /// </summary>
    private byte[] RunExchange(byte address, byte[] request, int timeout, int retries) {
        int retry;

        byte[] result = null;

        if (retries <= 0) retries = DefaultRetries;
        if (timeout <= 0) timeout = DefaultTimeout;

        request[0] = address;

        for (retry = 0; retry < retries; ++retry) {

            // exchg_lock is held across send and wait so concurrent callers queue; local_lock is
            // held only briefly because PacketReady takes it too.
            lock(exchg_lock) {
                lock(local_lock) {
                    // Arming before the write keeps a fast reply from being treated as unexpected,
                    // and the reset stops an old signal from ending this wait early.
                    exchg_result = null;
                    exchg_address = address;
                    exchg_active = true;
                    exchg_signal.Reset();
                }

                packet_stream.Write(request);
                // The return value is ignored: a reply stored after the timeout but before
                // exchg_active is cleared below is still taken.
                exchg_signal.WaitOne(timeout);

                lock(local_lock) {
                    result = exchg_result;
                    exchg_active = false;
                }
            }

            if (result != null) break;
        }


        return result;
    }

    protected void OnReceivedUnexpected(byte[] pkt) {
        PacketHandler ev;
        if ((ev = ReceivedUnexpected) != null) {
            ev(pkt);
        }
    }

    /// <summary>
    /// Exception here resolves to the nested FennovanProtocol.Exception inherited from the base
    /// class.
    /// </summary>
    private static Exception BadResponse() {
        return new ProtocolException("Badly formed response");
    }

    private static ErrorException makeError(ErrorCode e) {

        string str;
        switch (e) {
            case ErrorCode.NoError:         str = "no additional information"; break;
            case ErrorCode.NotImplemented:  str = "not implemented"; break;
            case ErrorCode.NoPsu:           str = "virtual device not present"; break;
            case ErrorCode.BadValue:        str = "not allowed or out of range"; break;
            case ErrorCode.ReadOnly:        str = "read-only"; break;
            case ErrorCode.WriteOnly:       str = "write-oinly"; break;
            case ErrorCode.Volatile:        str = "cannot be stored"; break;
            case ErrorCode.Failed:          str = "operation failed"; break;
            case ErrorCode.BadFormat:       str = "invalid format"; break;
            case ErrorCode.NoSuchValue:     str = "value does not exist"; break;
            case ErrorCode.Internal:        str = "internal error"; break;
            case ErrorCode.NoSpace:         str = "insufficient buffer space"; break;
            default:                        str = "unknown error, code " + ((int)e).ToString();  break;
        }

        return new ErrorException("Protocol reported error: " + str, str);
    }

    /// <summary>
    /// Accepts only a reply whose control byte masked with 0xF8 is 0x88, with at least min_length
    /// bytes and byte 2 echoing the command; null means a timeout. An error reply throws its code,
    /// except that with min_length 3 an error carrying NoError, or no code byte, counts as success.
    /// </summary>
    private void CheckSpecialOpResponse(byte [] rsp, SpecialCommand expected, int min_length) {
        if (rsp == null) throw makeTimeout();
        int rsp_length = rsp.Length;
        if (rsp_length < 2) throw BadResponse();

        ControlField cf = (ControlField)(rsp[1] & (byte)ControlField.Operation);

        if (cf == ControlField.Operation) {// error response
            ErrorCode e = (ErrorCode)((rsp_length >= 3) ? rsp[2] : 0);
            if (min_length != 3 || e != ErrorCode.NoError) throw makeError(e);
        } else if (cf == ControlField.SpecialResponse) { // response to special
            if (rsp_length < min_length || rsp[2] != (byte)expected) throw BadResponse();
        } else {
            throw BadResponse();
        }
    }

    /// <summary>
    /// Same rules as CheckSpecialOpResponse but matches any control value and does not check a
    /// command echo; an error reply always throws, since the caller reads byte 2 of the reply.
    /// </summary>
    private void CheckRelaxedResponse(byte [] rsp, ControlField expected, int min_length) {
        if (rsp == null) throw makeTimeout();
        int rsp_length = rsp.Length;
        if (rsp_length < 2) throw BadResponse();

        ControlField cf = (ControlField)(rsp[1] & (byte)ControlField.Operation);

        if (cf == ControlField.Operation) {// error response
            ErrorCode e = (ErrorCode)((rsp_length >= 3) ? rsp[2] : 0);
            throw makeError(e);
        } else if (cf == expected) { // response
            if (rsp_length < min_length) throw BadResponse();
        } else {
            throw BadResponse();
        }
    }

    /// <summary>
    /// Sends only address and control 0x07, with the operation bits zero, and maps byte 2 of the
    /// 0x80 reply to a name.
    /// </summary>
    public string GetVersion(byte Node, int Timeout = 0, int Retries = 0) {
        byte[] rq = new byte[] {
            0x00, (byte)ControlField.SelectModule // 0: address, 1: control
        };

        byte [] rsp = RunExchange(Node, rq, Timeout, Retries);

        CheckRelaxedResponse(rsp, ControlField.ProtocolResponse, 3);

        switch (rsp[2]) {
            case 0: return "Boot-loader";
            case 1: return "PSU output";
            case 2: return "Arc collector";
            default: return "Unknown";
        }
    }

    public OperatingMode GetOperatingMode(byte Node, int Timeout = 0, int Retries = 0) {
        byte[] rq = new byte[] {
            0x00, (byte)(ControlField.SpecialCommand | ControlField.SelectModule), // 0: address, 1: control
            (byte)SpecialCommand.GetOperatingMode // 2: command
        };

        byte [] rsp = RunExchange(Node, rq, Timeout, Retries);

        CheckSpecialOpResponse(rsp, SpecialCommand.GetOperatingMode, 4);

        // The byte is cast directly, so values outside OperatingMode pass through as numbers.
        return (OperatingMode)rsp[3];
    }

    public void SetOperatingMode(byte Node, OperatingMode mode, int Timeout = 0, int Retries = 0) {
        byte[] rq = new byte[] {
            0x00, (byte)(ControlField.SpecialCommand | ControlField.SelectModule), // 0: address, 1: control
            (byte)SpecialCommand.SetOperatingMode, (byte)mode // 2: command, 3: data
        };
        byte [] rsp = RunExchange(Node, rq, Timeout, Retries);

        // may return a timeout error if node doesn't switch operating modes right away
        CheckSpecialOpResponse(rsp, SpecialCommand.SetOperatingMode, 3);
    }

    // returns number of bytes acknowledged by the node

    protected int WriteMemoryInternal(byte Node, uint Address,
                                    byte [] Data, int Offset, int Count,
                                    int Timeout, int Retries) {
        // Layout: address, control 0x0F, command 0x73, the address little-endian in bytes 3–6
        // (0x12345678 gives 78 56 34 12), then Count bytes from Data[Offset]. Data is not read
        // when Count is 0, so null is allowed then.
        byte[] rq = new byte[Count + 7];

        rq[1] = (byte)(ControlField.SpecialCommand | ControlField.SelectModule);
        rq[2] = (byte)SpecialCommand.WriteMemory;
        rq[3] = (byte)Address;
        rq[4] = (byte)(Address >> 8);
        rq[5] = (byte)(Address >> 16);
        rq[6] = (byte)(Address >> 24);

        if (Count > 0) Array.Copy(Data, Offset, rq, 7, Count);

        byte [] rsp = RunExchange(Node, rq, Timeout, Retries);

        CheckSpecialOpResponse(rsp, SpecialCommand.WriteMemory, 9);

        // The reply must echo the address and carry a 16-bit little-endian accepted count, which
        // may be below Count but not above it.
        int rspAddress = rsp[3] | (rsp[4] << 8) | (rsp[5] << 16) | (rsp[6] << 24);
        int rquestAck = rsp[7] | (rsp[8] << 8);

        if (rspAddress != (int)Address || rquestAck > Count) throw BadResponse();

        return rquestAck;
    }

    // throw exception even if sucessful write (real or fake) is 0 bytes
    public int WriteMemory(byte Node, uint Address,
                           byte [] Data, int Offset, int Count,
                           int Timeout = 0, int Retries = 0) {

        int w = WriteMemoryInternal(Node, Address, Data, Offset, Count, Timeout, Retries);

        // A reply that accepts no bytes becomes an error.
        if (w <= 0) throw BadResponse();

        return w;
    }

    public void FlushMemory(byte Node, uint Address,
                                        int Timeout = 0, int Retries = 0) {

        // A zero-length write that the node must acknowledge with a count of exactly zero.
        if (WriteMemoryInternal(Node, Address, null, 0, 0, Timeout, Retries) != 0)
                        throw BadResponse();
    }

    // returns the bytes actually read
    public byte [] ReadMemory(byte Node, uint Address, int Count = 0,
                                int Timeout = 0, int Retries = 0) {
        const int DefaultChunkSize = 64;

        byte[] rq = new byte[9];
        // A Count of 0 or less means 64, and the length is capped at 16384; it is sent
        // little-endian in bytes 7–8, so 300 gives 2C 01.
        if (Count <= 0) Count = DefaultChunkSize;
        else if (Count > 16384) Count = 16384;

        rq[1] = (byte)(ControlField.SpecialCommand | ControlField.SelectModule);
        rq[2] = (byte)SpecialCommand.ReadMemory;
        rq[3] = (byte)Address;
        rq[4] = (byte)(Address >> 8);
        rq[5] = (byte)(Address >> 16);
        rq[6] = (byte)(Address >> 24);
        rq[7] = (byte)Count;
        rq[8] = (byte)(Count >> 8);

        byte [] rsp = RunExchange(Node, rq, Timeout, Retries);

        CheckSpecialOpResponse(rsp, SpecialCommand.ReadMemory, 8);

        int rspAddress = rsp[3] | (rsp[4] << 8) | (rsp[5] << 16) | (rsp[6] << 24);
        // The data follows a seven-byte header and may be shorter than requested; the length check
        // above and the test below require at least one byte.
        int actual = rsp.Length - 7;

        if (rspAddress != (int)Address || actual < 1) throw BadResponse();

        byte [] re = new byte[actual];
        Array.Copy(rsp, 7, re, 0, actual);
        return re;
    }

    /// <summary>
    /// Pulls every queued packet. Clearing exchg_active when a packet is taken means a second
    /// packet from the same node in one exchange is reported as unexpected and does not replace the
    /// first.
    /// </summary>
    private void PacketReady() {
        byte [] pkt;
        while ((pkt = packet_stream.Read()) != null) {
            int rsp_length = pkt.Length;
            bool handled = false;

            lock(local_lock) {
                if (exchg_active && rsp_length >= 1 && pkt[0] == exchg_address) {

                    exchg_active = false;
                    exchg_result = pkt;
                    exchg_signal.Set();
                    handled = true;
                }
            }

            if (!handled) OnReceivedUnexpected(pkt);
        }
    }
}
}
