/*
 * Turns a raw byte stream into framed packets and back. Each outgoing packet gets its length byte
 * filled in and a two-byte CRC appended. Incoming bytes gather in a growable buffer, are split
 * into frames by their length byte, checked by CRC and queued for Read. The byte stream's
 * ReadReadyEvent drives decoding, and this class raises its own ReadReadyEvent once a packet is
 * queued. A one-shot timer drops a partial frame that is not completed within 200 ms. local_lock
 * guards the buffer, the queue, the timer flags and writes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BriraDex.Power.Protocol.Core.Helpers;

namespace BriraDex.Power.Protocol.Core
{
    class KestrelPacketStream : DataStream
    {
        private IByteStream byte_stream;
        private object local_lock;
        // Completed received packets are copied to this queue.
        Queue<byte[]> rx_queue;
        // Timeout is used to check for packet fragments.
        Timer rx_timer;
        // Data is collected in "rx_buffer".
        private CrcCcitt16 crcgen;
        private byte[] rx_buffer;
        /// <summary>
        /// rx_offset is the start of undecoded data and rx_end is the end of received data. The
        /// bytes between them are a partial frame.
        /// </summary>
        private int rx_offset;
        private int rx_end;
        /// <summary>
        /// Set while a partial frame is waiting, so the timeout is armed once per frame rather than
        /// on every read.
        /// </summary>
        private bool rx_in_packet;
        /// <summary>
        /// True while the timer is armed. RxTimeout acts only while this is still set, so a
        /// callback that races a cancel does nothing.
        /// </summary>
        private bool rx_timing;

        public KestrelPacketStream(IByteStream bs)
        {
            byte_stream = bs;
            local_lock = new object();
            rx_queue = new Queue<byte[]>();
            rx_timer = new Timer(this.RxTimeout);
            crcgen = new CrcCcitt16();
            rx_buffer = new byte[32];
            rx_offset = 0;
            rx_end = 0;
            rx_in_packet = false;
            rx_timing = false;

            byte_stream.DisconnectEvent += this.ByteStreamDisconnect;
            byte_stream.ReadReadyEvent += this.ByteStreamReady;
            // Drains any data that arrived before the handler was attached.
            this.ByteStreamReady();
        }

        public byte[] Read()
        {
            byte[] result;
            lock (local_lock)
            {
                // Returns null when no packet is queued. Each packet is handed out once, in
                // arrival order.
                result = (rx_queue.Count > 0) ? rx_queue.Dequeue() : null;
            }
            return result;
        }

        public void Write(byte[] pkt)
        {
            int len = pkt.Length;
            // The length field is one byte holding len - 2, so lengths of 2 to 257 keep it within
            // 0 to 255.
            if (len < 2 || len > 257)
            {
                throw new ArgumentException("Invalid packet length");
            }

            // The frame is the packet plus two CRC bytes. For a packet {1, 0, 8}, the frame is 5
            // bytes and byte 1 becomes 1.
            byte[] buf = new byte[len + 2];
            Array.Copy(pkt, buf, len);

            // Insert length field
            buf[1] = (byte) (len - 2);

            // Lock access to the byte stream
            lock (local_lock)
            {
                // The CRC covers address, length and body, and its low byte is sent first. The
                // lock keeps frames from concurrent writers from interleaving on the byte stream.
                uint crcval = crcgen.Calculate(buf, 0, len);
                buf[len] = (byte) crcval;
                buf[len + 1] = (byte) (crcval >> 8);

                byte_stream.Write(buf, 0, len + 2);
            }
        }

        private void RxTimeout(object context)
        {
            lock (local_lock)
            {
                if (rx_timing)
                {
                    rx_timing = false;
                    // Drops the partial frame by marking every buffered byte as consumed. Decoding
                    // restarts at the next byte received.
                    rx_offset = rx_end;
                    rx_in_packet = false;
                }
            }
        }


        // Received bytes...
        private void ByteStreamReady()
        {
            bool ready;

            // Force byte_stream.Read to wait until complete
            lock(local_lock)
            {
                int n;

                while(true)
                {
                    // Before each read, makes room: data is compacted to the front if bytes there
                    // were consumed, otherwise the buffer grows.
                    if (rx_end >= rx_buffer.Length)
                    {
                        if (rx_offset > 0)
                        {
                            // Move data to beginning of buffer
                            Array.Copy(rx_buffer, rx_offset, rx_buffer, 0, rx_end - rx_offset);
                            rx_end -= rx_offset;
                            rx_offset = 0;
                        }
                        else
                        {
                            // Expand the receive buffer - wasteful of memory
                            int hfsz = rx_buffer.Length;
                            // The buffer grows 32, 64, 96, 144 and so on: it adds 32 bytes while
                            // below 64, and half its size after that.
                            byte[] new_stash = new byte[hfsz < 64 ? (hfsz + 32) : (hfsz + hfsz/2)];
                            Array.Copy(rx_buffer, new_stash, hfsz);
                            rx_buffer = new_stash;
                        }
                    }

                    // The outer loop keeps reading until the byte stream returns no data.
                    n = byte_stream.Read(rx_buffer, rx_end, rx_buffer.Length - rx_end);
                    if(n <= 0)
                    {
                        // Underlying byte stream has no data - usual case
                        break;
                    }

                    // Received a few bytes
                    rx_end += n;

                    // Try decoding the incoming packet
                    n = rx_end - rx_offset;
                    // The address and length bytes are needed before the frame size is known. A
                    // frame is length + 4 bytes (address, length, body, two CRC bytes), so a
                    // length byte of 1 means 5 bytes.
                    while (n > 2)
                    {
                        int len = rx_buffer[rx_offset + 1];
                        if(n < len + 4)
                        {
                            break;
                        }

                        // Complete packet, move it to the output queue
                        if (crcgen.Calculate(rx_buffer, rx_offset, len + 4) == 0)
                        {
                            // CRC OK - move packet to receive queue
                            byte[] output = new byte[len + 2];
                            // A frame is valid when the CRC over all of it, CRC bytes included, is
                            // zero. The queued copy keeps address, length and body but drops the
                            // two CRC bytes.
                            Array.Copy(rx_buffer, rx_offset, output, 0, len + 2);
                            rx_queue.Enqueue(output);
                        }

                        // A frame that fails the CRC is skipped too, by advancing past its whole
                        // stated length without queuing it.
                        rx_offset += len + 4;
                        n -= len + 4;
                        rx_in_packet = false;
                    }
                }

                // Out of data, and counting characters...
                if(!rx_in_packet)
                {
                    // Leftover bytes start the 200 ms timer only if no partial frame is already
                    // being timed, so the deadline runs from the first fragment.
                    if (rx_end > rx_offset)
                    {
                        rx_in_packet = true;        // No longer counting bytes
                        rx_timer.Change(200, -1); // Expect more data within 200 milliseconds
                        rx_timing = true;
                    }
                    else if (rx_timing)
                    {
                        rx_timer.Change(-1, -1);    // Cancel timeout (avoid being called when Read is running)
                        rx_timing = false;
                    }
                }

                ready = (rx_queue.Count > 0);
            }

            // The event is raised after local_lock is released, so handlers run without holding
            // the lock that Write and the receive path need.
            if (ready)
            {
                this.OnReadReadyEvent();
            }
        }

        private void ByteStreamDisconnect()
        {
            this.OnDisconnectEvent();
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
            // Handlers are detached first, so later byte-stream events no longer reach this object
            // while the timer and stream are closed.
            byte_stream.DisconnectEvent -= this.ByteStreamDisconnect;
            byte_stream.ReadReadyEvent -= this.ByteStreamReady;
            rx_timer.Dispose();
            byte_stream.Close();
        }
    }
}
