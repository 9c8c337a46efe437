using System;

namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// A command the caller asks for from any thread; the polling thread runs it once.
    /// </summary>
    public class Param_Command
    {
        private readonly string name;
        private bool requested;
        private readonly object request_lock = new object();

        public Param_Command(string name)
        {
            this.name = name;
        }

        public void SendCommand()
        {
            lock (request_lock)
            {
                requested = true;
            }
        }

        /// <summary>
        /// Runs the command if asked for. The request is cleared before running, so a command the
        /// unit never acknowledges is not sent again.
        /// </summary>
        public void SendIfChanged(Action<string, int, int> runner, string command)
        {
            lock (request_lock)
            {
                if (!requested)
                    return;
                requested = false;
            }
            runner(command, -1, -1);
        }
    }
}
