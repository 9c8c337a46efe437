/*
 * Turns a byte stream into a stream of framed packets. Incoming bytes collect in a growable
 * buffer, are split at 0x7E flag bytes and unescaped in place, and a frame is queued without its
 * two trailing check bytes only if they verify. Filling is driven by the byte stream's
 * ReadReadyEvent and by each Read call, and it pauses while the queue holds the backlog count of
 * packets. Writes escape the payload, append the high then the low check byte, and wrap the result
 * in flags.
 */
using System;
using System.Collections.Generic;
using BriraDex.Power.Protocol.Core.Helpers;

//elite data stream 
namespace BriraDex.Power.Protocol.Core
{
    internal class ElitePacketStream : DataStream
    {
        private IByteStream byte_stream;

        private byte[] rx_buffer;
        private int rx_start;
        private int rx_end;
        /// <summary>
        /// The most decoded packets rx_queue holds before ReadByteStream stops pulling bytes; a
        /// Backlog of zero or less gives 3.
        /// </summary>
        private int rx_backlog;
        private Queue<byte[]> rx_queue;
        /// <summary>
        /// rx_lock guards the buffer, its indices and the queue between the event path and Read;
        /// tx_lock keeps the check generator and each frame write together so concurrent Write
        /// calls do not interleave frames.
        /// </summary>
        private object rx_lock;
        private object tx_lock;

        const byte FLAG = (byte)0x7E;
        const byte ESCAPE = (byte)0x7D;
        const byte ESCAPE_BIT = (byte)0x20;

        const int default_backlog = 3;

        
        /// <summary>
        /// XOR with 0x20, so a payload 0x7E is sent as 0x7D 0x5E and a 0x7D as 0x7D 0x5D;
        /// RemoveEscape undoes it with the same XOR.
        /// </summary>
        private byte ApplyEscape(byte c)
        {
            return (byte)(c ^ ESCAPE_BIT);
        }

        private byte RemoveEscape(byte c)
        {
            return (byte)(c ^ ESCAPE_BIT);
        }

        private CrcXmodem rx_crcgen = new CrcXmodem();
        private CrcXmodem tx_crcgen = new CrcXmodem();

        public ElitePacketStream(IByteStream Stream, int Backlog = 0)
        {
            byte_stream = Stream;

            rx_backlog = (Backlog > 0) ? Backlog : default_backlog;

            rx_buffer = new byte[128];
            rx_start = 0;
            rx_end = 0;
            rx_queue = new Queue<byte[]>();
            rx_lock = new object();
            tx_lock = new object();

            byte_stream.ReadReadyEvent += ByteStreamReady;
            byte_stream.DisconnectEvent += ByteStreamDisconnect;

            // Drains any bytes the byte stream may already hold from before the handlers were
            // attached.
            ByteStreamReady();
        }

        public override IModemControls ModemControls
        {
            get { return byte_stream.ModemControls; }
        }
       

        private void ReadByteStream()
        {
            while (rx_queue.Count < rx_backlog)
            {
                // When the buffer is full, the pending partial frame is moved to the front; if it
                // already starts at zero the buffer grows by half, e.g. 128 to 192, or by 32 below
                // 64 bytes, so a frame longer than the buffer can still be gathered.
                if (rx_end >= rx_buffer.Length)
                {
                    // if we have - copy to front
                    if (rx_start > 0)
                    {
                        Array.Copy(rx_buffer, rx_start, rx_buffer, 0, rx_end - rx_start);
                        rx_end -= rx_start;
                        rx_start = 0;
                    }
                    else
                    {
                        // bigger - create a bigger holding area to fill the data in  
                        int lengthy = rx_buffer.Length;
                        byte[] new_rx_buffer = new byte[lengthy < 64 ? lengthy + 32 : lengthy + lengthy / 2];
                        Array.Copy(rx_buffer, 0, new_rx_buffer, 0, lengthy);
                        rx_buffer = new_rx_buffer;
                    }
                }

                int n = byte_stream.Read(rx_buffer, rx_end, rx_buffer.Length - rx_end);
                if (n <= 0)
                    break;

                // Only the newly read bytes are scanned; the bytes from rx_start to the old rx_end
                // are a frame still waiting for its closing flag.
                int total_incoming = rx_end + n;
                int t;
                for (t = rx_end; t < total_incoming; t++)
                {
                    if (rx_buffer[t] == FLAG)
                    {
                        int tlen = t - rx_start;
                        // Back-to-back flags give a zero-length span and are skipped.
                        if (tlen > 0)
                        {
                            int from, to;
                            bool bail = false;
                            // Unescaping runs in place: to never passes from, so every write lands
                            // on a byte already read. For example, 01 7D 5E 02 becomes 01 7E 02.
                            for (from = to = rx_start; from < t; from++)
                            {
                                byte c = rx_buffer[from];
                                if (c == ESCAPE)
                                {
                                    // An escape that is the last byte before the flag, or an
                                    // escape followed by another escape, abandons the whole frame.
                                    if (t - from < 2 || (c = rx_buffer[++from]) == ESCAPE)
                                    {
                                        // bail out - pretend we never saw any of this
                                        // (bad escape sequence)
                                        bail = true;
                                        break;
                                    }
                                    else
                                    {
                                        rx_buffer[to++] = RemoveEscape(c);
                                    }
                                }
                                else
                                {
                                    rx_buffer[to++] = c;
                                }
                            }

                            if (!bail)
                            {
                                int mlen = to - rx_start;
                                // The check over the payload plus its two trailing bytes must give
                                // zero; spans shorter than two bytes are dropped.
                                if (mlen >= 2 && rx_crcgen.Calculate(rx_buffer, rx_start, mlen) == 0)
                                {
                                    byte[] rc = new byte[mlen - 2];

                                    Array.Copy(rx_buffer, rx_start, rc, 0, mlen - 2);
                                    rx_queue.Enqueue(rc);
                                }
                            }
                        }

                        // This is set for dropped frames too, so bad data between flags is
                        // discarded.
                        rx_start = t + 1;
                    }
                }

                rx_end = t;
                if (rx_start == rx_end)
                    rx_start = rx_end = 0;
            }
        }

        private void ByteStreamReady()
        {
            int n;

            lock (rx_lock)
            {
                ReadByteStream();
                n = rx_queue.Count;
            }

            if (n > 0)
                OnReadReadyEvent();
        }

        private void ByteStreamDisconnect()
        {
            OnDisconnectEvent();
        }


        public override bool Connected { get { return byte_stream.Connected; } }
        public override void Close() { byte_stream.Close(); }


        public byte[] Read()
        {
            byte[] pkt;

            lock (rx_lock)
            {
                // Returns null when nothing is queued; ReadByteStream then refills the slot just
                // freed, since it stops at the backlog.
                pkt = (rx_queue.Count > 0) ? rx_queue.Dequeue() : null;
                ReadByteStream();
            }

            return pkt;
        }


        public void Write(byte[] str, int offset, int count)
        {
            // Largest frame: the opening flag, each payload byte escaped to two, the two check
            // bytes escaped to four, and the closing flag, so 2*count+6 bytes.
            byte[] pkt = new byte[count * 2 + 4 + 2];  // worst-case scenario: double length with escapes, replicated header, crc
            int at = 0;

            pkt[at++] = FLAG;
            Action<byte> Esc = (c) =>
            {
                if (c == FLAG || c == ESCAPE)
                {
                    pkt[at++] = ESCAPE;
                    pkt[at++] = ApplyEscape(c);
                }
                else
                {
                    pkt[at++] = c;
                }
            };

            for (int t = 0; t < count; t++)
                Esc(str[offset + t]);

            lock (tx_lock)
            {
                // The check covers the unescaped payload only.
                uint crc = tx_crcgen.Calculate(str, offset, count);
                Esc((byte)(crc >> 8));
                Esc((byte)(crc & 255));
                pkt[at++] = FLAG;

                byte_stream.Write(pkt, 0, at);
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
