namespace BriraDex.Power.Protocol.Core
{
    /// <summary>
    /// Base of the byte streams. Read never blocks: it returns the bytes the subclass has ready,
    /// which may be none.
    /// </summary>
    internal abstract class ByteStream : DataStream, IByteStream
    {
        protected abstract int DoRead(byte[] buffer, int offset, int count);

        protected abstract void DoWrite(byte[] buffer, int offset, int count);

        public int Read(byte[] buffer, int offset, int size)
        {
            return DoRead(buffer, offset, size);
        }

        public int Read(byte[] buffer)
        {
            return DoRead(buffer, 0, buffer.Length);
        }

        public void Write(byte[] buffer, int offset, int size)
        {
            DoWrite(buffer, offset, size);
        }

        public void Write(byte[] buffer)
        {
            DoWrite(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Drops every byte received and not yet read.
        /// </summary>
        public override void Reset()
        {
            byte[] discard = new byte[128];
            while (DoRead(discard, 0, discard.Length) > 0)
            {
            }
        }
    }
}
