/*
 * Implements a line-based request and reply exchange with the meter over a byte stream. The typed
 * Set, Get and Command helpers all go through RunExchange, which writes one command line and, for
 * queries only, waits for the reader side to deliver a reply. Incoming lines arrive through
 * LineReady on the stream's read-ready event, and processResultResponse gives each one to the
 * waiting query, or reports it through ReceivedFaulty when none is waiting. The fields describing
 * the pending request and its reply are written by both sides only while holding local_lock.
 */
using BriraDex.Power.Protocol.Core;
using System;
using System.Globalization;
using System.Text;

namespace BriraDex.Power.Protocol.Keithley2000 {
    internal class SimpleKeithleyProtocol : FennovanProtocol {

        private LineStream line_stream;
        /// <summary>
        /// exchg_lock is held for a whole exchange, including the wait, so concurrent callers queue
        /// one exchange at a time. local_lock only guards the shared request and reply fields
        /// against the reader side.
        /// </summary>
        private object exchg_lock;
        private object local_lock;
        private string exchg_parameter;
        private LineType exchg_request;
        private LineType exchg_response;
        private string exchg_result;
        private System.Threading.EventWaitHandle exchg_signal;
        public int DefaultRetries;
        public int DefaultTimeout;
        public event LineHandler ReceivedFaulty;

        public delegate void LineHandler(String s);

        public SimpleKeithleyProtocol(IByteStream Stream) {
            line_stream = new LineStream(Stream, 5);
            line_stream.SetMode(LineStream.ModeSelect.Raw);
            exchg_lock = new object();
            local_lock = new object();
            exchg_signal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset);
            exchg_parameter = null;
            exchg_request = LineType.None;
            DefaultTimeout = 1500;
            DefaultRetries = 2;
            line_stream.ReadReadyEvent += LineReady;
            // Handles any lines already buffered. With no query pending, they are reported as
            // faulty.
            LineReady();
        }


        public IModemControls ModemControls {
            get { return line_stream.ModemControls; }
        }

        public void Close() {
            line_stream.Close();
        }

        /// <summary>
        /// A timeout or retry count of zero or less selects the defaults, 1500 ms and 2. Set and
        /// Command lines are written and reported as Confirm without waiting for any reply. A query
        /// writes the name with '?' appended and waits up to the timeout; with the defaults, an
        /// unanswered query is written twice over about 3000 ms before None is returned.
        /// </summary>
        private LineType RunExchange(string pname, LineType type, string value, out string result, int timeout, int retries) {
            LineType rc = LineType.None;
            int attempts = 0;
            result = null;
            if (retries <= 0) {
                retries = DefaultRetries;
            }
            if (timeout <= 0) {
                timeout = DefaultTimeout;
            }
            do {
                lock (exchg_lock) {
                    lock (local_lock) {
                        String line;
                        // The signal is reset and the request recorded under local_lock before the
                        // line is written, so the reader cannot match a reply to this query before
                        // the query is registered.
                        exchg_signal.Reset();
                        exchg_parameter = pname;
                        exchg_request = type;
                        exchg_response = LineType.None;
                        exchg_result = null;
                        switch (type) {
                            case LineType.Set:
                                // Example: SetString(":INIT:CONT", "OFF") writes ":INIT:CONT
                                // OFF\r". An empty value, as sent by SetCommand, writes just the
                                // name and "\r".
                                if (String.IsNullOrEmpty(value))
                                    line = pname + "\r";
                                else
                                    line = pname + " " + value.ToString() + "\r";
                                rc = LineType.Confirm;
                                break;
                            case LineType.Get:
                                line = pname + "?\r";
                                break;
                            default:
                                line = pname + "\r";
                                rc = LineType.Confirm;
                                break;
                        }
                        line_stream.Write(System.Text.Encoding.ASCII.GetBytes(line));
                    }
                    if (type == LineType.Get) {
                        exchg_signal.WaitOne(timeout);
                        // Clearing the request after the wait means a reply arriving after a
                        // timeout, before the next request is recorded, is reported through
                        // ReceivedFaulty.
                        lock (local_lock) {
                            rc = exchg_response;
                            result = exchg_result;
                            exchg_parameter = null;
                            exchg_request = LineType.None;
                        }
                        if (rc != LineType.None) break;
                    }
                    else {
                        break;
                    }
                }
            } while (++attempts < retries);
            return rc;
        }

        protected void OnReceivedFaulty(byte[] line) {
            OnReceivedFaulty(line, line.Length);
        }

        protected void OnReceivedFaulty(byte[] line, int len) {
            if (ReceivedFaulty != null)
                ReceivedFaulty.Invoke(System.Text.Encoding.ASCII.GetString(line));
        }

        /// <summary>
        /// Succeeds whenever RunExchange returns Confirm, which it does for every Set once the line
        /// is written. Other results throw the exceptions built by makeError or makeTimeout.
        /// </summary>
        public void SetParameter(string PName, string Value, int Timeout = -1, int Retries = -1) {
            string result;
            LineType rc = RunExchange(PName, LineType.Set, Value, out result, Timeout, Retries);
            if (rc == LineType.Confirm)
            { }
            else if (rc == LineType.Error) {
                throw makeError(result);
            }
            else {
                throw makeTimeout();
            }
        }

        /// <summary>
        /// Returns the reply line as received. A query still unanswered after all attempts throws
        /// the exception built by makeTimeout.
        /// </summary>
        public string GetString(string PName, int Timeout = -1, int Retries = -1) {
            string value;
            LineType rc = RunExchange(PName, LineType.Get, null, out value, Timeout, Retries);
            if (rc == LineType.Result) {
            }
            else if (rc == LineType.Error) {
                throw makeError(value);
            }
            else {
                throw makeTimeout();
            }
            return value;
        }

        /// <summary>
        /// The default of 0 for Timeout and Retries maps to the protocol defaults inside
        /// RunExchange.
        /// </summary>
        public void RunCommand(string PName, int Timeout = 0, int Retries = 0) {
            string value;
            LineType rc = RunExchange(PName, LineType.Command, null, out value, Timeout, Retries);
            if (rc == LineType.Confirm) {
            }
            else if (rc == LineType.Error) {
                throw makeError(value);
            }
            else {
                throw makeTimeout();
            }
        }

        /// <summary>
        /// Sends '\r\n\r\n' over serial to flush the device
        /// </summary>
        public void FlushDevice() {
            line_stream.Write(System.Text.Encoding.ASCII.GetBytes("\r\n\r\n"));
        }

        public void SetInteger(string PName, uint Value, int Timeout = 0, int Retries = 0) {
            SetParameter(PName, Value.ToString(), Timeout, Retries);
        }


        public void SetNumber(string PName, double Value, int Timeout = -1, int Retries = -1) {
            SetParameter(PName, Value.ToString(CultureInfo.InvariantCulture), Timeout, Retries);
        }


        public void SetString(string PName, string Value, int Timeout = -1, int Retries = -1) {
            SetParameter(PName, Value, Timeout, Retries);
        }


        /// <summary>
        /// A reply that Convert.ToUInt32 rejects is rethrown as a FormatException carrying
        /// "integer" and the raw reply.
        /// </summary>
        public uint GetInteger(string PName, int Timeout = 0, int Retries = 0) {
            string value = GetString(PName, Timeout, Retries);
            try {return Convert.ToUInt32(value);}
            catch { throw new FormatException("integer", value); }
        }


        /// <summary>
        /// Same result as GetInteger, but it tests the reply with UInt32.TryParse instead of
        /// catching an exception.
        /// </summary>
        public uint GetIntegerUsingTryParse(string PName, int Timeout = 0, int Retries = 0) {
            string value = GetString(PName, Timeout, Retries);
            uint ivalue;
            if (!UInt32.TryParse(value, out ivalue)) {
                throw new FormatException("integer", value);
            }
            return ivalue;
        }


        /// <summary>
        /// Parsed with the invariant culture, so '.' is the decimal separator whatever the
        /// machine's locale.
        /// </summary>
        public double GetNumber(string PName, int Timeout = -1, int Retries = -1) {
            string value = GetString(PName, Timeout, Retries);
            try {return Convert.ToDouble(value, CultureInfo.InvariantCulture);}
            catch { throw new FormatException("double", value); }
        }


        /// <summary>
        /// processResultResponse runs once per line: with a query pending the line completes it,
        /// otherwise it is reported as faulty.
        /// </summary>
        private void LineReady() {
            byte[] line;
            while ((line = line_stream.Read()) != null) {
                int n = line.Length;
                if (n != 0) {
                    processResultResponse(line, 0, n);
                }
            }
        }

        private enum LineType { None, Set, Get, Command, Result, Confirm, Error, Other };



        /// <summary>
        /// Clearing the request here means only the first line after a query counts as its reply,
        /// and any further lines go to ReceivedFaulty.
        /// </summary>
        private void setResponse(LineType type, string value) {
            exchg_response = type;
            exchg_result = value;
            // Note this function, and others, assume lock is in effect
            exchg_parameter = null;
            exchg_request = LineType.None;
            exchg_signal.Set();
        }

        private void processResultResponse(byte[] line, int marker_offset, int len) {
            lock (local_lock) {
                if (exchg_request == LineType.Get) {
                    setResponse(LineType.Result, System.Text.Encoding.ASCII.GetString(line));
                }
                else {
                    OnReceivedFaulty(line);
                }
            }
        }
    }
}
