using System;
using System.Collections.Generic;
using System.Text;
using BriraDex.Power.Protocol.Core;

namespace BriraDex.Power.Protocol.Tests
{
    /// <summary>
    /// An in-memory byte stream: every written request is recorded and handed to Reply, whose
    /// answer is fed back as received bytes.
    /// </summary>
    internal class MemoryByteStream : ByteStream
    {
        private readonly Queue<byte> rx = new Queue<byte>();
        public readonly List<string> Written = new List<string>();
        public readonly StringBuilder Sent = new StringBuilder();   // every byte written, line ends included
        public Func<string, byte[]> Reply;

        public static byte[] Bytes(string s)
        {
            return Encoding.Latin1.GetBytes(s);
        }

        /// <summary>
        /// The text with "#HH" appended, HH the 8-bit sum of its bytes.
        /// </summary>
        public static string WithCrc(string s)
        {
            int sum = 0;
            foreach (byte b in Bytes(s))
                sum += b;
            return s + "#" + (sum & 0xff).ToString("X2");
        }

        public void Feed(byte[] data, bool raise = true)
        {
            lock (rx)
            {
                foreach (byte b in data)
                    rx.Enqueue(b);
            }
            if (raise)
                OnReadReadyEvent();
        }

        protected override void DoWrite(byte[] buffer, int offset, int count)
        {
            string line = Encoding.Latin1.GetString(buffer, offset, count);
            lock (Written)
            {
                Sent.Append(line);
                line = line.TrimEnd('\r', '\n');
                Written.Add(line);
            }
            byte[] reply = Reply?.Invoke(line);
            if (reply != null)
                Feed(reply);
        }

        protected override int DoRead(byte[] buffer, int offset, int count)
        {
            lock (rx)
            {
                int n = 0;
                while (n < count && rx.Count > 0)
                    buffer[offset + n++] = rx.Dequeue();
                return n;
            }
        }

        public override bool Connected { get { return true; } }

        public override void Close() { }
    }
}
