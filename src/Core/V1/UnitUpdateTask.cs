using System;
using System.Threading;

namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// Runs one unit on its own thread: Disconnected, then (after Open) the unit is opened and
    /// AwaitingConnection probes it until it answers, Connecting reads its parameters, and
    /// Connected polls it back to back. Every exception becomes a debug message and a retry after
    /// a short wait, so the thread never dies.
    /// </summary>
    internal class UnitUpdateTask
    {
        private const int retry_wait_ms = 250;

        private readonly IUnitControlForPollingTask unit;
        private readonly Action<ConnectionStates> onChange;
        private readonly object state_lock = new object();
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private Thread thread;
        private string port;        // null while closed
        private int generation;     // counts Open and Close calls, so a step begun before one is dropped
        private ConnectionStates state = ConnectionStates.Disconnected;

        public event Action<string> DebugMessage;

        public UnitUpdateTask(IUnitControlForPollingTask unit, Action<ConnectionStates> onChange)
        {
            this.unit = unit;
            this.onChange = onChange;
        }

        public ConnectionStates Connectionstate
        {
            get { lock (state_lock) { return state; } }
        }

        /// <summary>
        /// Starts the background thread, which waits until Open gives it a port.
        /// </summary>
        public void Start()
        {
            thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Name = "UnitUpdateTask";
            thread.Start();
        }

        public void Open(string port)
        {
            int gen;
            lock (state_lock)
            {
                this.port = port;
                gen = ++generation;
            }
            SetState(gen, ConnectionStates.Disconnected);
            wake.Set();
        }

        public void Close()
        {
            int gen;
            lock (state_lock)
            {
                port = null;
                gen = ++generation;
            }
            unit.Close();
            SetState(gen, ConnectionStates.Disconnected);
            wake.Set();
        }

        /// <summary>
        /// Changes the state unless an Open or Close came since the step began, and tells onChange.
        /// </summary>
        private bool SetState(int gen, ConnectionStates next)
        {
            lock (state_lock)
            {
                if (gen != generation)
                    return false;
                if (state == next)
                    return true;
                state = next;
            }
            onChange?.Invoke(next);
            return true;
        }

        private void Run()
        {
            while (true)
            {
                string p;
                int gen;
                ConnectionStates current;
                lock (state_lock)
                {
                    p = port;
                    gen = generation;
                    current = state;
                }
                if (p == null)
                {
                    wake.WaitOne();
                    continue;
                }
                try
                {
                    switch (current)
                    {
                        case ConnectionStates.Disconnected:
                            unit.Open(p);
                            SetState(gen, ConnectionStates.AwaitingConnection);
                            break;

                        case ConnectionStates.AwaitingConnection:
                            if (unit.CheckForUnitResponse())
                                SetState(gen, ConnectionStates.Connecting);
                            else
                                wake.WaitOne(retry_wait_ms);
                            break;

                        case ConnectionStates.Connecting:
                            unit.Connect();
                            SetState(gen, ConnectionStates.Connected);
                            break;

                        default:
                            SetState(gen, unit.Poll());
                            break;
                    }
                }
                catch (Exception ex)
                {
                    DebugMessage?.Invoke(current + ":" + ex.Message);
                    wake.WaitOne(retry_wait_ms);
                }

                // A Close that came during the step may have seen the unit before this step
                // opened it again.
                bool closed;
                lock (state_lock)
                {
                    closed = (gen != generation && port == null);
                }
                if (closed)
                {
                    try { unit.Close(); }
                    catch (Exception ex) { DebugMessage?.Invoke("Close:" + ex.Message); }
                }
            }
        }
    }
}
