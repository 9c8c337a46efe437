/*
 * Sends requests one at a time and matches the replies that arrive on the line stream's ready
 * event. RunExchange records the pending request under local_lock, writes the line and waits on a
 * manual-reset signal. LineReady hands each line to processResponse, which checks the name, kind
 * and checksum and, under the same lock, stores the result and sets the signal. Exchange turns an
 * error reply into makeError and an exchange where every attempt timed out into makeTimeout. The
 * typed getters and setters convert through invariant-culture text, and the getters throw
 * FormatException when the reply has the wrong shape.
 */
using System;
using System.Globalization;
using System.Text;

namespace BriraDex.Power.Protocol.Core
{
    /// <summary>
    /// One request line at a time over a LineStream in Normal mode: "NAME?" reads, "NAME=value"
    /// writes and "NAME!" runs a command. Replies are "NAME=value" (or "NAME=^" with a two byte
    /// big-endian length and a binary payload), "NAME!" to confirm, and "NAME!code" to refuse.
    /// With RequireCrc every request ends in "#HH", the 8-bit sum of the bytes before '#'.
    /// </summary>
    internal class SimplePsuProtocol : FennovanProtocol
    {
        private LineStream line_stream;
        /// <summary>
        /// exchg_lock is held for a whole exchange including its retries, so only one request is
        /// outstanding at a time. local_lock guards the pending fields below, which LineReady also
        /// touches from the ready event.
        /// </summary>
        private object exchg_lock;
        private object local_lock;
        /// <summary>
        /// Name and kind of the pending request; null and None mean nothing is pending, and every
        /// reply is then rejected.
        /// </summary>
        private string exchg_parameter;
        private LineType exchg_request;
        private LineType exchg_response;
        private string exchg_result;
        private byte[] exchg_buffer;
        /// <summary>
        /// Manual reset: once set it stays set until the next attempt resets it, so a reply that
        /// lands before WaitOne starts is not missed.
        /// </summary>
        private System.Threading.EventWaitHandle exchg_signal;
        /// <summary>
        /// Counts total attempts, not extra ones: with 2 the request is written at most twice. With
        /// a 500 ms timeout that is at most about 1000 ms of waiting.
        /// </summary>
        public int DefaultRetries;
        public int DefaultTimeout;

        /// <summary>
        /// True: requests carry a checksum and replies must carry a valid one.
        /// </summary>
        public bool RequireCrc = true;

        /// <summary>
        /// Carries the line stream's parser messages plus checksum failures found here.
        /// </summary>
        public event Action<string> ParserMessage;
        /// <summary>
        /// Lines starting with ';', passed on without the ';'.
        /// </summary>
        public event Action<string> ReceivedComment;
        /// <summary>
        /// Any non-comment line that processResponse rejects.
        /// </summary>
        public event Action<string> ReceivedFaulty;

        public SimplePsuProtocol(IByteStream Stream)
        {
            line_stream = new LineStream(Stream);
            exchg_lock = new object();
            local_lock = new object();
            exchg_signal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
            exchg_parameter = null;
            exchg_request = LineType.None;
            DefaultTimeout = 500;
            DefaultRetries = 2;
            line_stream.ParserDebugMessage += s => ParserMessage?.Invoke(s);
            // Subscribed before the direct call below, which drains any lines already buffered
            // before the handler was attached.
            line_stream.ReadReadyEvent += LineReady;
            LineReady();
        }

        public IModemControls ModemControls
        {
            get { return line_stream.ModemControls; }
        }

        public void Close()
        {
            line_stream.Close();
        }

        private enum LineType { None, Set, Get, Command, Result, Confirm, Error };

        /// <summary>
        /// 8-bit sum of count bytes, as two upper-case hex digits.
        /// </summary>
        private static string Checksum(byte[] data, int count)
        {
            // Summed in an int and masked to the low byte. For example, "V?" is 0x56 + 0x3F =
            // 0x95, so the request is sent as "V?#95".
            int sum = 0;
            for (int i = 0; i < count; i++)
                sum += data[i];
            return (sum & 0xff).ToString("X2");
        }

        /// <summary>
        /// Only a timed-out exchange is retried; a reply, whether a confirm or an error, ends it.
        /// A value of zero or less for timeout or retries means the defaults.
        /// </summary>
        private LineType RunExchange(string pname, LineType type, string value, out string result, out byte[] buffer, int timeout, int retries)
        {
            LineType rc = LineType.None;
            int attempts = 0;
            result = null;
            buffer = null;
            if (retries <= 0)
                retries = DefaultRetries;
            if (timeout <= 0)
                timeout = DefaultTimeout;

            string line;
            if (type == LineType.Get)
                line = pname + "?";
            else if (type == LineType.Set)
                line = pname + "=" + value;
            else
                line = pname + "!";
            // The checksum covers only the bare request, and then the whole line is encoded again
            // with "#HH" appended.
            byte[] request = Encoding.ASCII.GetBytes(line);
            if (RequireCrc)
                request = Encoding.ASCII.GetBytes(line + "#" + Checksum(request, request.Length));

            lock (exchg_lock)
            {
                do
                {
                    lock (local_lock)
                    {
                        // The request is recorded before the write, so a fast reply finds it.
                        exchg_signal.Reset();
                        exchg_parameter = pname;
                        exchg_request = type;
                        exchg_response = LineType.None;
                        exchg_result = null;
                        exchg_buffer = null;
                    }
                    line_stream.Write(request);
                    // The return value is not used; exchg_response decides. A reply that is stored
                    // after the timeout but before the lock below is taken still counts.
                    exchg_signal.WaitOne(timeout);
                    lock (local_lock)
                    {
                        rc = exchg_response;
                        result = exchg_result;
                        buffer = exchg_buffer;
                        // Clearing the pending request makes a late reply to this attempt fail the
                        // match in processResponse.
                        exchg_parameter = null;
                        exchg_request = LineType.None;
                    }
                    // Any reply (Result, Confirm or Error) ends the loop; only a timeout leads to
                    // another attempt.
                    if (rc != LineType.None)
                        break;
                } while (++attempts < retries);
            }
            return rc;
        }

        private LineType Exchange(string pname, LineType type, string value, out string result, out byte[] buffer, int timeout, int retries)
        {
            LineType rc = RunExchange(pname, type, value, out result, out buffer, timeout, retries);
            // An error reply carries its code in result, for example "NAME!3" gives "3".
            if (rc == LineType.Error)
                throw makeError(result);
            if (rc == LineType.None)
                throw makeTimeout();
            return rc;
        }

        public string GetParameter(string PName, int Timeout = -1, int Retries = -1)
        {
            string value;
            byte[] buffer;
            Exchange(PName, LineType.Get, null, out value, out buffer, Timeout, Retries);
            // A binary reply to a text read is a format error; GetBuffer is the binary
            // counterpart.
            if (buffer != null)
                throw new FormatException("string", "binary data");
            return value;
        }

        public void SetParameter(string PName, string Value, int Timeout = -1, int Retries = -1)
        {
            string result;
            byte[] buffer;
            Exchange(PName, LineType.Set, Value, out result, out buffer, Timeout, Retries);
        }

        public void RunCommand(string PName, int Timeout = -1, int Retries = -1)
        {
            string result;
            byte[] buffer;
            Exchange(PName, LineType.Command, null, out result, out buffer, Timeout, Retries);
        }

        /// <summary>
        /// Reads a binary ("^") reply; a text reply is a format error.
        /// </summary>
        public byte[] GetBuffer(string PName, int Timeout = -1, int Retries = -1)
        {
            string value;
            byte[] buffer;
            Exchange(PName, LineType.Get, null, out value, out buffer, Timeout, Retries);
            if (buffer == null)
                throw new FormatException("binary", value);
            return buffer;
        }

        public string GetString(string PName, int Timeout = -1, int Retries = -1)
        {
            return GetParameter(PName, Timeout, Retries);
        }

        public void SetString(string PName, string Value, int Timeout = -1, int Retries = -1)
        {
            SetParameter(PName, Value, Timeout, Retries);
        }

        public float GetFloat(string PName, int Timeout = -1, int Retries = -1)
        {
            string value = GetParameter(PName, Timeout, Retries);
            float f;
            // NumberStyles.Float accepts a sign, a decimal point and an exponent, so "1.5E3" reads
            // as 1500.
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out f))
                throw new FormatException("float", value);
            return f;
        }

        public void SetFloat(string PName, float Value, int Timeout = -1, int Retries = -1)
        {
            // "R" gives enough digits for the unit's text to parse back to this same float.
            SetParameter(PName, Value.ToString("R", CultureInfo.InvariantCulture), Timeout, Retries);
        }

        public int GetInteger(string PName, int Timeout = -1, int Retries = -1)
        {
            string value = GetParameter(PName, Timeout, Retries);
            int i;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                throw new FormatException("integer", value);
            return i;
        }

        public uint GetUInteger(string PName, int Timeout = -1, int Retries = -1)
        {
            string value = GetParameter(PName, Timeout, Retries);
            uint u;
            // NumberStyles.None accepts digits only, so "-1", "+5" or " 5" are format errors.
            if (!uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out u))
                throw new FormatException("unsigned integer", value);
            return u;
        }

        public void SetInteger(string PName, uint Value, int Timeout = -1, int Retries = -1)
        {
            SetParameter(PName, Value.ToString(CultureInfo.InvariantCulture), Timeout, Retries);
        }

        /// <summary>
        /// A register is sent as hex digits, for example "1A0F".
        /// </summary>
        public uint GetRegister(string PName, int Timeout = -1, int Retries = -1)
        {
            string value = GetParameter(PName, Timeout, Retries);
            uint u;
            // AllowHexSpecifier takes bare hex digits without a "0x" prefix: "1A0F" gives 6671.
            if (!uint.TryParse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out u))
                throw new FormatException("register", value);
            return u;
        }

        public bool GetBool(string PName, int Timeout = -1, int Retries = -1)
        {
            string value = GetParameter(PName, Timeout, Retries);
            // Only the exact texts "1" and "0" are accepted; "true" or " 1" are format errors.
            if (value == "1")
                return true;
            if (value == "0")
                return false;
            throw new FormatException("bool", value);
        }

        public void SetBool(string PName, bool Value, int Timeout = -1, int Retries = -1)
        {
            SetParameter(PName, Value ? "1" : "0", Timeout, Retries);
        }

        private void LineReady()
        {
            byte[] line;
            // Read returns null when no complete line is left, so one event drains every finished
            // line.
            while ((line = line_stream.Read()) != null)
            {
                if (line.Length == 0)
                    continue;
                if (line[0] == ';')
                    ReceivedComment?.Invoke(Encoding.ASCII.GetString(line, 1, line.Length - 1));
                else if (!processResponse(line))
                    ReceivedFaulty?.Invoke(Encoding.ASCII.GetString(line));
            }
        }

        /// <summary>
        /// Matches a reply with the pending request. Returns false for a line that answers no
        /// pending request or fails its checksum.
        /// </summary>
        private bool processResponse(byte[] line)
        {
            int n = line.Length;
            // Trailing CR and LF are left out of n, the length used for every check below.
            while (n > 0 && (line[n - 1] == '\r' || line[n - 1] == '\n'))
                n--;
            // The first '=' or '!' ends the name. No mark at all (-1) or an empty name (0) rejects
            // the line.
            int mark = Array.FindIndex(line, 0, n, c => c == '=' || c == '!');
            if (mark <= 0)
                return false;
            string name = Encoding.ASCII.GetString(line, 0, mark);

            // The body ends where the checksum starts; a binary body is measured by its length,
            // since its bytes may hold a '#'.
            int body_end;
            byte[] buffer = null;
            // Binary form "NAME=^" is followed by a length, high byte first. For example, bytes
            // 0x01 0x02 give 258 payload bytes, which must fit within n.
            if (line[mark] == '=' && mark + 1 < n && line[mark + 1] == '^')
            {
                if (mark + 4 > n)
                    return false;
                int size = (line[mark + 2] << 8) | line[mark + 3];
                body_end = mark + 4 + size;
                if (body_end > n)
                    return false;
                buffer = new byte[size];
                Array.Copy(line, mark + 4, buffer, 0, size);
            }
            else
            {
                // A text body ends at the first '#' after the mark, or at the end of the line when
                // there is none.
                body_end = Array.IndexOf(line, (byte)'#', mark, n - mark);
                if (body_end < 0)
                    body_end = n;
            }

            // For example, "V=12.5" sums to 0x159, so its checksum text is "59". A lower-case
            // "#59" also matches because the received digits are upper-cased first.
            if (body_end < n)
            {
                // A checksum is present: it must be '#' and two hex digits that match.
                if (n - body_end != 3 || line[body_end] != '#'
                    || Encoding.ASCII.GetString(line, body_end + 1, 2).ToUpperInvariant() != Checksum(line, body_end))
                {
                    ParserMessage?.Invoke("Checksum error:" + Encoding.ASCII.GetString(line, 0, n));
                    return false;
                }
            }
            else if (RequireCrc)
            {
                // Without RequireCrc a line with no checksum is accepted as it is.
                ParserMessage?.Invoke("Checksum missing:" + Encoding.ASCII.GetString(line, 0, n));
                return false;
            }

            // The text between the mark and the checksum; for "V=12.5#59" it is "12.5".
            string text = (buffer == null) ? Encoding.ASCII.GetString(line, mark + 1, body_end - mark - 1) : null;
            lock (local_lock)
            {
                // A reply counts only for the pending request with the same name; anything else
                // goes to ReceivedFaulty.
                if (exchg_request == LineType.None || exchg_parameter != name)
                    return false;
                // "NAME!code" is an error for any request kind. A bare "NAME!" confirms a set or
                // command, but not a read.
                if (line[mark] == '!')
                {
                    if (text.Length > 0)
                        setResponse(LineType.Error, text, null);
                    else if (exchg_request != LineType.Get)
                        setResponse(LineType.Confirm, null, null);
                    else
                        return false;
                }
                else if (exchg_request == LineType.Get)
                    setResponse(LineType.Result, text, buffer);
                else
                    return false;
            }
            return true;
        }

        private void setResponse(LineType type, string value, byte[] buffer)
        {
            // Called with local_lock held. Clearing the pending request makes a duplicate reply
            // fail the match, and setting the signal releases the waiting RunExchange.
            exchg_response = type;
            exchg_result = value;
            exchg_buffer = buffer;
            exchg_parameter = null;
            exchg_request = LineType.None;
            exchg_signal.Set();
        }
    }
}
