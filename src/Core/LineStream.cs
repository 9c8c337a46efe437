using System;
using System.Collections.Generic;

namespace BriraDex.Power.Protocol.Core
{
    /// <summary>
    /// Splits bytes from an IByteStream into lines and queues them, one byte array per line, with
    /// the terminator stripped. Comment lines keep their leading ';', and command lines keep any
    /// '^' binary payload and '#' checksum text.
    /// </summary>
    internal class LineStream : DataStream
    {
        public enum ModeSelect
        {
            /// <summary>
            /// Default takes the value of Normal, so both names compare equal.
            /// </summary>
            Default = Normal,
            Normal = 0,
            Raw = 1,
        }

        private enum parsestateEnum
        {
            STATE_UNKNOWN = 0,
            IDLE = 1,
            READ_COMMENT = 2,
            READ_ASCII = 3,
            READ_BINARY_SIZE1 = 4,
            READ_BINARY_SIZE2 = 5,
            READ_BINARY_GETBUFF = 6,
            READ_HASH = 7,
            READ_CS1 = 8,
            READ_CS2 = 9,
            READ_CS_ENDOF = 10,
        }

        private IByteStream byte_stream;

        private byte[] rx_buffer; // Receive buffer for message collecting data from byte stream
        private int    rx_start;  // Beginning index of last partial messages
        private int    rx_end;    // End index of last partial messages
        private int rx_backlog; // Number of new lines received before checking rx queue
                                // [1..highestpossible]: check rx queue after every [rx_backlog] line receive, this is used to avoid continually raising evemt on
                                // highspeed interface so hight level protocol will have a chance to do something before new line is available
                                // Bigger number will increase latency somehow but acceptable in most cases

        private Queue<byte[]> rx_queue; // Receive queue for multiple messages

        private object rx_lock;

       

        private const byte CR = 0x0d;
        private const byte LF = 0x0a;
        private const int default_backlog = 3;

        private byte[] tx_eol; 

        public event Action<string> ParserDebugMessage;

        private void onParserDebugMessage(string message)
        {
            if(ParserDebugMessage != null)
                ParserDebugMessage(">FennovanParser:" + message);
        }

        private bool IsControl(byte c)
        { 
            return (c < ' ');
        }

        private ModeSelect mode;
       
        /// <summary>
        /// This is the initial receive buffer size. ReadByteStream grows the buffer past it once,
        /// and after that it drops a line that still fills the buffer.
        /// </summary>
        const int MAX_RECV_LINE = 128;
        /// <summary>
        /// These carry a binary length or a checksum across calls, because either one may be split
        /// between two reads from the byte stream.
        /// </summary>
        UInt32 bytes_to_read=0, incomin_checksum=0;






        public ModeSelect Mode
        {
            get
            {
                return mode;
            }

            set
            {
                SetMode(value);
            }
        }

        private parsestateEnum state = parsestateEnum.IDLE;



        public LineStream(IByteStream Stream, int Backlog = 0)
        {
            byte_stream = Stream;
            // A Backlog of zero or less falls back to default_backlog, so at least one line is
            // always read before the queue stops reading.
            rx_backlog = (Backlog > 0) ? Backlog : default_backlog;

            rx_buffer = new byte[MAX_RECV_LINE];
            rx_start = 0;
        
                rx_end = 0;
            

            rx_queue =new Queue<byte[]>();
            rx_lock = new object();

            // This sets tx_eol to CR LF, which Write appends to every line.
            SetMode(ModeSelect.Normal);

            byte_stream.ReadReadyEvent +=new Action(ByteStreamReady);
            byte_stream.DisconnectEvent += new Action(ByteStreamDisconnect);
            // This reads any bytes that arrived before the handlers were attached, so data already
            // waiting is not left unread until the next ready event.
            ByteStreamReady();
        }

        public override IModemControls ModemControls
        {
            get { return byte_stream.ModemControls; }
        }

        /// <summary>
        /// This only validates and stores the mode, leaving tx_eol untouched. The Mode setter goes
        /// through SetMode(value), so Normal mode keeps its CR LF line end.
        /// </summary>
        protected void SetModeOnly(ModeSelect NewMode)
        {
            if (NewMode == ModeSelect.Normal
            || NewMode == ModeSelect.Raw)
            {
                mode = NewMode;
            }
            else
                throw (new ArgumentException("Invalid line mode specificied"));
        }

        public void SetMode(ModeSelect NewMode)
        {
            SetModeOnly(NewMode);

            switch (mode)
            {
                case ModeSelect.Normal:
                    // An existing CR LF array is kept rather than reallocated.
                    if ((tx_eol == null) || (tx_eol.Length != 2) || (tx_eol[0] != CR) || (tx_eol[1] != LF))
                    {
                        tx_eol = new byte[2];
                        tx_eol[0] = CR;
                        tx_eol[1] = LF;
                    }
                    break;

                default:
                    tx_eol = null;
                    break;
            }
        }

        /// <summary>
        /// The LineEnd bytes are copied, so later changes by the caller do not affect them. A null
        /// or empty LineEnd means Write adds no terminator.
        /// </summary>
        public void SetMode(ModeSelect NewMode, byte[] LineEnd)
        {
            SetModeOnly(NewMode);

            int length;
            if (LineEnd != null && (length = LineEnd.Length) > 0)
            {
                tx_eol = new byte[length];
                Array.Copy(LineEnd, tx_eol, length); 
            }
            else
            {
                tx_eol = null;
            }
        }
        /// <summary>
        ///     Read packet from stream , then separates into messages based on protocol settings, 
        ///      messages are queued for further reading.Parser state is continued if
        ///         user still in READ - ASCII or READ - BINARY STATE
        /// </summary>
        private void ReadByteStream()
        {


            // This stops reading once rx_backlog lines are queued. Unread bytes stay in the byte
            // stream until Read dequeues a line and calls this again.
            while (rx_queue.Count < rx_backlog)
            {
                int available, total;
                int src;

                // The buffer is full. Shifting reclaims consumed space first. Growing happens only
                // when nothing can be reclaimed, so growth happens at most once, from 128 to 192.
                // A full buffer already past 128 means one partial line has filled it.
                if (rx_end >= rx_buffer.Length)
                {
                    //Expand/Shift buffer

                    if (rx_start > 0)
                    {
                        //Shift data left
                        Array.Copy(rx_buffer, rx_start, rx_buffer, 0, rx_end - rx_start);
                        rx_end -= rx_start;
                        rx_start = 0;
                    }
                    else if (rx_buffer.Length > MAX_RECV_LINE)
                    {
                        //Line too long, drop collected data and restart decode
                        onParserDebugMessage("Line exceeds receive buffer, Message rejected, length=" + (rx_end - rx_start).ToString());
                        state = parsestateEnum.IDLE;
                        // Dropping the whole partial line also discards any checksum or binary
                        // count in progress, since state returns to IDLE.
                        rx_start = 0;
                        rx_end = 0;
                    }
                    else
                    {
                        //Resize buffer
                        int length = rx_buffer.Length;
                        // Small buffers grow by 32 bytes and larger ones by half. For example, 128
                        // grows to 192.
                        byte[] buffer2 = new byte[(length < 64) ? (length + 32) : length + length / 2];
                        Array.Copy(rx_buffer, 0, buffer2, 0, length);
                        rx_buffer = buffer2;
                    }
                }

                //Append bytes from stream to buffer
                available = byte_stream.Read(rx_buffer, rx_end, rx_buffer.Length - rx_end);
                if (available <= 0)
                    break;

                // The bytes from rx_end to total are new. Parsing resumes in the saved state, so a
                // line split across reads continues correctly. src marks the start of the line
                // still being collected.
                total = rx_end + available;
                src = rx_start;
                for (int cur = rx_end; cur < total; cur++)
                {
                    byte c = rx_buffer[cur];
                    parsestateEnum next_state=parsestateEnum .STATE_UNKNOWN;

                    switch (state)
                    {
                        case parsestateEnum.IDLE:
                            // In Raw mode any byte, including CR or LF, starts an ASCII line. Line
                            // ends are still detected in READ_ASCII.
                            if ( ASCII.isLetter( c)||Mode == ModeSelect.Raw)
                            {
                                next_state = parsestateEnum.READ_ASCII;
                             
                            }
                            else if (c == ';') //Comment line
                            {
                                next_state = parsestateEnum.READ_COMMENT;
                            }
                              
                            else
                            {
                                if (c != CR && c != LF)  // Unexpected char
                                {
                                    onParserDebugMessage(string.Format("IDLE:Unexpected char received:0x{0:X} | {1}", c,ASCII.isPrintable(c)?Convert.ToChar(c):' '));
                                }

                                next_state = parsestateEnum.IDLE;
                                // Skipped bytes move src past themselves, so stray CR, LF or junk
                                // never becomes part of the next line.
                                src = cur+1;
                            }
                            break;
                        case parsestateEnum.READ_COMMENT:
                            if (ASCII.isPrintable(c))
                            {
                                next_state = parsestateEnum.READ_COMMENT;
                                
                            }
                               
                            else
                            {

                                next_state = parsestateEnum.IDLE;
                                // The comment ends at the first non-printable byte. That byte is
                                // excluded from the queued line and is not re-examined.
                                CollectLine(rx_buffer, src, cur);
                                src = cur + 1;
                            }
                            break;

                        case parsestateEnum.READ_ASCII:
                            if (ASCII.isPrintable(c))
                            {
                                // The line is not split at '^'. The two size bytes and the payload
                                // stay inside the current line and are collected with it when the
                                // line ends.
                                if (c == 0x5e)  // ^ found , read bynary next
                                {
                                    next_state = parsestateEnum.READ_BINARY_SIZE1;
                                }
                                else   if (c == 0x3b) //Comment line found when collecting command, close one command and  next line as comment
                                {
                                    // The command before the ';' is queued without the ';'. The
                                    // comment that follows starts at the ';' itself.
                                    CollectLine(rx_buffer, src, cur);
                                    src = cur;
                                    next_state = parsestateEnum.READ_COMMENT;
                                }
                                  else   if (c == 0x23) // # found , Read checksum
                                {
                                    next_state = parsestateEnum.READ_CS1;
                                }
                                else
                                {
                                    next_state = parsestateEnum.READ_ASCII;
                                }
                            }
                           
                            else
                            {
                               
                                if (c == CR || c == LF)  // Newline , request for check sum , this time no checksum is in received buffer 
                                {
                                
                                    CollectLine(rx_buffer, src, cur);
                                    src = cur + 1;

                                }
                                else
                                {
                                    onParserDebugMessage(string.Format("Unexpected char received:0x{0:X} Reject:{1}", c, CollectString(rx_buffer, src, cur)));
                                }
                                // Both paths reset src, so a rejected line is discarded. A line
                                // already handed to CollectLine keeps its copy.
                                next_state = parsestateEnum.IDLE;  // any unexpected chars , ( control chars are expected)will reset decode and collect nothing
                                src = cur + 1;
                            }
                            break;

                        case parsestateEnum.READ_CS1:
                            if (ASCII.isHex(c))
                            {
                                // The checksum is only assembled here and never compared with the
                                // line content. The whole line, including "#xx", is queued as
                                // received.
                                incomin_checksum = ASCII.ByteToHex (c) * 16;
                                next_state = parsestateEnum.READ_CS2;
                            }
                            else
                            {
                                onParserDebugMessage(string.Format("READ_CS1:Unexpected char received:0x{0:X} Reject:{1}", c, CollectString(rx_buffer, src, cur)));
                                next_state = parsestateEnum.IDLE;
                                src = cur + 1;
                            }
                            break;
                       
                        case parsestateEnum .READ_CS2:
                            if (ASCII.isHex(c))
                            {
                                incomin_checksum += ASCII.ByteToHex(c);
                                next_state = parsestateEnum.READ_CS_ENDOF;
                            }
                            else
                            {
                                onParserDebugMessage(string.Format("READ_CS2:Unexpected char received:0x{0:X} Reject:{1}", c, CollectString(rx_buffer, src, cur)));
                                next_state = parsestateEnum.IDLE;
                                src = cur + 1;
                            }
                            break;


                        case parsestateEnum .READ_CS_ENDOF :

                            // After the two checksum digits, only CR or LF completes the line. Any
                            // other byte drops the line without a message.
                            if(c == LF || c == CR)
                            {
                                CollectLine(rx_buffer, src, cur);
                                
                            }
                            src = cur + 1;
                            next_state = parsestateEnum.IDLE;
                            break;

                        case parsestateEnum.READ_BINARY_SIZE1:
                            // The payload length is big-endian: the high byte comes first. For
                            // example, 0x00 0x10 gives 16.
                            bytes_to_read = (UInt32)c << 8;
                            next_state = parsestateEnum.READ_BINARY_SIZE2;
                            break;
                        case parsestateEnum.READ_BINARY_SIZE2:
                            bytes_to_read += c;
                            // Only 1 to 118 bytes are accepted, which keeps a binary line inside
                            // the receive buffer limits.
                            if (bytes_to_read <= 118 && bytes_to_read >= 1)
                            {
                                next_state = parsestateEnum.READ_BINARY_GETBUFF;
                            }
                            else
                            {
                                onParserDebugMessage("BYTES to read="+bytes_to_read.ToString() + ", Message rejected:" + CollectString(rx_buffer, src, cur));
                                next_state = parsestateEnum.IDLE;
                                src = cur + 1;
                            }
                            break;

                        // The count is tested after the byte is consumed. With bytes_to_read = 2,
                        // two payload bytes are taken, and the third byte is examined as text in
                        // READ_ASCII, so a line end right after the payload ends the line. Payload
                        // bytes may be any value, including CR, LF or '^'.
                        case parsestateEnum.READ_BINARY_GETBUFF:
                           
                            if (--bytes_to_read == 0 )
                            {
                                next_state = parsestateEnum.READ_ASCII;
                            }
                            
                            else
                            {
                                next_state = parsestateEnum.READ_BINARY_GETBUFF;
                            }
                            break;

                        default:
                            onParserDebugMessage("Unhandled StateT=" + state.ToString() );
                            break;
                           
                    

                    } // end of switch( state )
                    // This catches any state path that did not choose a successor, and resets
                    // decoding to IDLE.
                    if (next_state == parsestateEnum.STATE_UNKNOWN)
                    {
                        onParserDebugMessage("NO NEXT STATE : PRESENT=" + state.ToString());
                        next_state = parsestateEnum.IDLE;

                    }

                    state = next_state;
                } 

                //Store remainder of buffer

                if (src == total)
                {
                    // No extra data remains
                    rx_start = 0;
                    rx_end = 0;
                }
                else
                {
                    rx_start = src;
                    rx_end = total;
                }
            }
        }

        private void CollectLine(byte[] buffer, int start_offset, int end_offset)
        {
            // end_offset is exclusive, so the terminating byte is never copied. A CR immediately
            // after the previous line end gives an empty line, but IDLE skips such bytes before
            // they reach here.
            int count = end_offset - start_offset;
            byte[] line_buffer = new byte[count];

            Array.Copy(buffer, start_offset, line_buffer, 0, count);
            rx_queue.Enqueue(line_buffer);
        }

        private string CollectString(byte[] buffer, int start_offset, int end_offset)
        {
          
            return System.Text.Encoding.UTF8.GetString(buffer, start_offset, (end_offset-start_offset));
        }

        private void ByteStreamReady()
        {
            int count;
            // The lock keeps parsing from the stream event and from Read apart, since both change
            // the buffer indexes and the queue.
            lock (rx_lock)
            {
                ReadByteStream();
                count = rx_queue.Count;
            }

            // The event is raised outside the lock so handlers can call Read without blocking. It
            // fires while any line is queued, not only for new ones.
            if (count > 0)  // Raise event only if we have a line collected
                OnReadReadyEvent();
        }

        private void ByteStreamDisconnect()
        { 
            OnDisconnectEvent();
        }

        public override bool Connected
        {
            get
            {
                return byte_stream.Connected;
            }
        }

        public override void Close()
        {
            byte_stream.Close();
        }

        public byte[] Read()
        {
            lock (rx_lock)
            {
                // Dequeuing first frees a backlog slot, so the following ReadByteStream can pull
                // more bytes. A line those bytes complete is returned too, since their ready event
                // may already have been spent. This returns null when no line is queued.
                byte[] line = (rx_queue.Count > 0) ? rx_queue.Dequeue() : null;
                ReadByteStream();
                if (line == null && rx_queue.Count > 0)
                    line = rx_queue.Dequeue();
                return line;
            }
        }

        public void Write(byte[] str, int offset, int count)
        {
            // The bytes appended are those tx_eol holds, as long as it is not null.
            if (tx_eol != null)
            {
                byte[] buffer = new byte[count + tx_eol.Length];

                Buffer.BlockCopy(str, offset, buffer, 0, count);
                Buffer.BlockCopy(tx_eol, 0, buffer, count, tx_eol.Length);

                byte_stream.Write(buffer, 0, buffer.Length);
            }
            else
            {
                byte_stream.Write(str, offset, count);
            }
        }

        public void Write(byte[] str)
        {
            Write(str, 0, str.Length);
        }

        public override void Reset()
        {
            byte_stream.Reset();
        }
    }
}
