/*
 * A level-filtered logger that turns each write into a LogMessage and raises LogNotification. The
 * Trace, Debug, Information, Warning and Error helpers all funnel into WriteLogMessage, which
 * drops messages below MinLevel before notifying.
 */
using System;

namespace BriraDex.Power.Protocol.Core.V1.Logger
{
    class PsuLoggerSimulated : IPsuLoggerWrite, IPsuLogger
    {
        public event Action<LogMessage> LogNotification;

        /// <summary>
        /// Holds the enum's default zero value until MinLevel is assigned.
        /// </summary>
        private LogLevel _loglevel;
        private object locker = new object();


        public LogLevel MinLevel { get { return _loglevel; } set { _loglevel = value; } }
        public void Trace(double timestamp, string message)
        {
            WriteLogMessage(timestamp, LogLevel.Trace, message);
        }
        public void Debug(double timestamp, string message)
        {
            WriteLogMessage(timestamp, LogLevel.Debug, message);
        }
        public void Information(double timestamp, string message)
        {
            WriteLogMessage(timestamp, LogLevel.Information, message);
        }
        public void Warning(double timestamp, string message)
        {
            WriteLogMessage(timestamp, LogLevel.Warning, message);
        }
        public void Error(double timestamp, string message)
        {
            WriteLogMessage(timestamp, LogLevel.Error, message);
        }

        public void WriteLogMessage(double timestamp, LogLevel level, string message)
        {
            // Filtering uses the numeric order of LogLevel, so a message passes only when its
            // level is at or above MinLevel.
            if (level < _loglevel)
                return;
            // Subscribers run inside the lock, which keeps notifications from concurrent writers
            // one at a time. A slow handler therefore delays every other logging thread.
            lock (locker) LogNotification?.Invoke(new LogMessage(timestamp, level, message));
        }
    }
}
