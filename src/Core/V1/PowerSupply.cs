using System;
using System.Globalization;

namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// Base of every supply: the events of IPowerSupply and the CSV columns common to all of them.
    /// </summary>
    public abstract class PowerSupply : IPowerSupply
    {
        public event Action<ConnectionStates> ConnectionStateChange;

        public event Action<string> DebugMessage;

        public event Action<PowerSupply> MonitorReadbackComplete;

        public string DllVersion
        {
            get { return typeof(PowerSupply).Assembly.GetName().Version.ToString(); }
        }

        public abstract ConnectionStates ConnectionState { get; }

        public abstract void Open(string port);

        public abstract void Close();

        /// <summary>
        /// The common columns end in a comma, so a supply appends its own columns straight after.
        /// </summary>
        public virtual string ToCsvHeader()
        {
            return "Time,Connection,";
        }

        public virtual string ToCsv()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "," + ConnectionState + ",";
        }

        protected virtual void onMonitorChange()
        {
            MonitorReadbackComplete?.Invoke(this);
        }

        protected virtual void onDebugMessage(string message)
        {
            DebugMessage?.Invoke(message);
        }

        protected virtual void onConnectionChange(ConnectionStates state)
        {
            ConnectionStateChange?.Invoke(state);
        }
    }
}
