using System;

namespace BriraDex.Power.Protocol.Core
{
    /// <summary>
    /// Base of every data stream: raises the ready and disconnect events for its subclasses, and
    /// holds the modem control levels for a stream that has no modem lines of its own.
    /// </summary>
    internal abstract class DataStream : IDataStream
    {
        public event Action ReadReadyEvent;

        public event Action DisconnectEvent;

        private readonly IModemControls modem_controls = new HeldModemControls();

        public abstract bool Connected { get; }

        public abstract void Close();

        /// <summary>
        /// A bare data stream buffers nothing itself; streams with buffers override this.
        /// </summary>
        public virtual void Reset()
        {
        }

        /// <summary>
        /// Streams with real modem lines override this; the default only holds the levels set.
        /// </summary>
        public virtual IModemControls ModemControls
        {
            get { return modem_controls; }
        }

        protected void OnReadReadyEvent()
        {
            ReadReadyEvent?.Invoke();
        }

        protected void OnDisconnectEvent()
        {
            DisconnectEvent?.Invoke();
        }

        private class HeldModemControls : IModemControls
        {
            public bool DTR { get; set; }

            public bool RTS { get; set; }

            public uint BaudRate { get; set; }
        }
    }
}
