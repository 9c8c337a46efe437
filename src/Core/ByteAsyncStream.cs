using System;

//byte stream - the lowest layer of the phyical port
namespace BriraDex.Power.Protocol.Core
{
    /// <summary>
    /// Keeps one asynchronous read outstanding into a holding buffer and hands buffered bytes to
    /// DoRead callers; rx_start..rx_end is the unread span.
    /// </summary>
    internal abstract class ByteAsyncStream : ByteStream
    {
        private byte[] rx_holding;
        private int rx_start, rx_end;

        private IAsyncResult read_pending;
        // lock sequence to change any of these fields:
        // 1.) take rx_lock
        // 2.) increment rx_nesting
        // 3.) release rx_lock
        // 4.) do stuff outside the lock (e.g. call code that might update the fields)
        // 5.) retake rx_lock
        // 6.) decrement rx_nesting to 0
        //     revert start=end=0 if nothing left over
        //     copyup leftover data if start > 0
        //     start a new read if appropriate
        // 7.) release rx_lock
        private object rx_lock; // hard lock for modifying fields, short-term use only

        private int rx_nesting;

        protected bool connected;

        protected abstract IAsyncResult DoBeginRead(byte[] buffer, int offset, int count, AsyncCallback callback);
        protected abstract int DoEndRead(IAsyncResult ar);


        protected ByteAsyncStream(int bufsize = 0)
        {
            // A bufsize of 0 means the default of 128 bytes.
            if (bufsize == 0)
                bufsize = 128;

            rx_holding = new byte[bufsize];
            rx_start = 0;
            rx_end = 0;

            read_pending = null;
            rx_lock = new object();
            rx_nesting = 0;

            connected = false;
        }


        public override bool Connected
        { get { return connected; } }


        protected void StartRead()
        {
            lock (rx_lock)
            {
                // No new read starts while one is pending or while a callback is running its
                // handlers, so at most one read is ever in flight.
                if (read_pending == null && rx_nesting == 0)
                {
                    int size = rx_holding.Length;

                    // When all data is consumed the span resets to the front; leftover data is
                    // moved to the front only when the buffer end is reached.
                    if (rx_end <= rx_start)
                        rx_start = rx_end = 0;
                    else if (rx_end >= size && rx_start > 0)
                    {
                        Array.Copy(rx_holding, rx_start, rx_holding, 0, rx_end - rx_start);
                        rx_end -= rx_start;
                        rx_start = 0;
                    }

                    // If the buffer is full of unread data, no read is started until DoRead
                    // consumes some.
                    if (rx_end < size)
                        read_pending = DoBeginRead(rx_holding, rx_end, size - rx_end, ReadCallback);
                }
            }
        }


        protected void ReadCallback(IAsyncResult ar)
        {
            int n;

            lock (rx_lock)
            {
                rx_nesting++;

                try
                {
                    n = DoEndRead(ar);
                }
                catch
                {
                    // An exception from the end of the read counts as zero bytes, which is handled
                    // as a disconnect.
                    n = 0;
                }

                read_pending = null;
                rx_end += n;
            }

            // Handlers run outside the lock so they may call DoRead; the raised nesting count
            // stops those calls from starting a read meanwhile.
            if (n > 0)
                OnReadReadyEvent();
            else
            {
                connected = false;
                OnDisconnectEvent();
            }

            lock (rx_lock)
            {
                rx_nesting--;
                // start a read here if there's more data, otherwise
                // the StartRead will not do it (due to nesting level)
                if (n > 0)
                    StartRead();
            }
        }


        protected override int DoRead(byte[] buffer, int offset, int count)
        {
            int n;

            lock (rx_lock)
            {
                n = rx_end - rx_start;
                if (n > count)
                    n = count;

                if (n > 0)
                {
                    Array.Copy(rx_holding, rx_start, buffer, offset, n);
                    rx_start += n;
                }
            }

            // Reading frees buffer space, so a new read is started if none is pending.
            StartRead();  // this will grab more data at this time - somebody should consume it

            return n;
        }
    }
}
