/*
 * Frames packets over a byte stream. Outgoing packets get a start byte and a trailing CRC, high
 * byte first. Incoming bytes run through a state machine that starts a frame on ACK or NACK, sizes
 * it from its first byte, checks the trailing CRC and queues good frames. Byte-stream reads and
 * the receive queue share rx_lock, and a read-ready event is raised once frames are queued.
 */
using System;
using System.Collections.Generic;

using BriraDex.Power.Protocol.Core.Helpers;

namespace BriraDex.Power.Protocol.Core {
class ZentetorPacketStream : DataStream {

	List<byte> rx_packet = new List<byte>(256);
	/// <summary>
	/// 255 is idle, 254 and 253 await a frame's first byte after ACK or NACK, and smaller values
	/// count the bytes still to come, with 1 meaning the last CRC byte is next.
	/// </summary>
	int parseState = 0xFF;

	CrcXmodem rx_crcgen = new CrcXmodem();
	CrcXmodem tx_crcgen = new CrcXmodem();

	public ZentetorPacketStream(IByteStream Stream) {
		byte_stream = Stream;
		rx_backlog = 3;
		rx_chunk_in = new byte[256];
		rx_queue = new Queue<byte[]>();

		rx_lock = new object();
		tx_lock = new object();

		byte_stream.ReadReadyEvent += this.ByteStreamReady;
		byte_stream.DisconnectEvent += this.ByteStreamDisconnect;

		ByteStreamReady();
	}

	public override IModemControls ModemControls {
		get {
			return byte_stream.ModemControls;
		}
	}

	const byte ACK = 0x06;

	const byte NACK = 0x15;

	const byte SOF = 0x02;

	IByteStream byte_stream;
	byte [] rx_chunk_in;
	int rx_backlog;
	Queue<byte []> rx_queue;
	object rx_lock;
	object tx_lock;

	void ReadByteStream() {

        int chunk_length = byte_stream.Read(rx_chunk_in, 0, rx_chunk_in.Length);

        if (chunk_length <= 0) return;

        for (int i = 0; i < chunk_length; ++i)
            ParseByte(rx_chunk_in[i]);

        Array.Clear(rx_chunk_in, 0, rx_chunk_in.Length);
    }

	private void ParseByte(byte byte_val) {

		if (parseState == 255) {

			if (byte_val == ACK) {

				parseState = 254;

                rx_packet.Clear();
			} else if (byte_val == NACK) {
			    rx_packet.Clear();

			    parseState = 253;
			}

			return;

		}
		// After the first byte, state N means N more bytes, CRC included. A first byte below 0x20
		// sets 4, giving a five-byte frame with three bytes left once the CRC is stripped; an
		// unlisted first byte returns to idle.
		switch (parseState) {
		case 254:
			if (byte_val == 0x20) {
			parseState = 70; rx_packet.Add(byte_val);
			return;
			}
			if (byte_val == 0x21) {
				parseState = 64; rx_packet.Add(byte_val);
			return;
			}
			if (byte_val == 0x24) {
				parseState = 66; rx_packet.Add(byte_val);
			return;
			}
			if (byte_val == 0x25) {
				parseState = 45; rx_packet.Add(byte_val);
			return;
			}
			if (byte_val == 0x26) {
				parseState = 88; rx_packet.Add(byte_val);
			return;
			}
			if (byte_val == 0x30) {
				parseState = 42; rx_packet.Add(byte_val);
			return;
			}
			if (byte_val < 0x20) {
				parseState = 4; 
			 rx_packet.Add(byte_val); return; 
			}

			if ((byte_val >= 0xA0) && (byte_val <= 0xEF)) {
				parseState = 6; rx_packet.Add(byte_val);
			return;

			}
			parseState = 255;
			return;

		case 253:
			rx_packet.Add(byte_val);
			if (byte_val >= 0xA0) {
				parseState = 6;
				return;
			} else {
				parseState = 4; 
                return;
			}

		case 1:
			rx_packet.Add(byte_val);

			uint crcdata;
			byte LSB;
			byte MSB;

            if (rx_packet.Count >= 4) {
                MSB = rx_packet[rx_packet.Count - 2];
                LSB = rx_packet[rx_packet.Count - 1];
                crcdata = (uint)(MSB) << 8 | LSB;
            } else {
						parseState = 255;
						return;
            }

		rx_packet.RemoveAt(rx_packet.Count - 1);
		rx_packet.RemoveAt(rx_packet.Count - 1);

		byte [] final = new byte[rx_packet.Count];
		rx_packet.CopyTo(final);

		// The CRC covers every frame byte before the two CRC bytes, the first byte included; a
		// frame that fails the check is dropped without notice.
		if (rx_crcgen.Calculate(final) == crcdata) rx_queue.Enqueue(final);

		parseState  = 255;
		break;

		default:

			rx_packet.Add(byte_val);

			parseState--;

			break;

		}

	}
		void ByteStreamReady() {
        int q;

        lock(rx_lock) {
            ReadByteStream();
            q = rx_queue.Count;
        }

        if (q > 0) OnReadReadyEvent();
    }

    void ByteStreamDisconnect() {
        OnDisconnectEvent();
    }

    public override bool Connected {
        get { return byte_stream.Connected; }
    }

    public override void Close() {
        byte_stream.Close();
    }


    public byte [] Read() {
        byte [] p;

        lock(rx_lock) {
            // Dequeues first, then pulls more from the byte stream so the next call can see newly
            // arrived frames; null means the queue was empty.
            p = (rx_queue.Count > 0) ? rx_queue.Dequeue() : null;
            ReadByteStream();
        }

        return p;
    }

    public void Write(byte [] pkt) {
        int l = pkt.Length;

        if (l < 2 || l > 257) throw new ArgumentException("Invalid packet length");

        byte [] buf = new byte[l + 3];
        Array.Copy(pkt, 0, buf, 1, l);

        buf[0] = SOF;

        lock(tx_lock) {
            // The CRC covers pkt alone, not SOF, and is written under tx_lock so frames from
            // concurrent writers do not interleave.
            uint crc = tx_crcgen.Calculate(pkt);
            buf[l + 1] = (byte)(crc >> 8);
            buf[l + 2] = (byte)(crc);
            byte_stream.Write(buf);
        }
    }
  }
}
