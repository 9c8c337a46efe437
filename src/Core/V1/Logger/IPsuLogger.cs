using System;

namespace BriraDex.Power.Protocol.Core.V1.Logger
{
    /// <summary>
    /// LogLevel
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Most verbose logging level.
        /// </summary>
        Trace,

        /// <summary>
        /// Debug Log Level
        /// </summary>
        Debug,

        /// <summary>
        ///  Information messages.
        /// </summary>
        Information,

        /// <summary>
        /// Warning messages.
        /// </summary>
        Warning,

        /// <summary>
        /// Error Messages
        /// </summary>
        Error
    }

    /// <summary>
    /// Write capable interface to the logger.
    /// </summary>
    public interface IPsuLogger
    {
        /// <summary>
        /// Invokes an event when the log object has logged an event. Provides
        /// the Log Message object as part of the event arguments.
        /// </summary>
        event Action<LogMessage> LogNotification;

        /// <summary>
        /// Gets/sets the minimum logging level.
        /// </summary>
        LogLevel MinLevel { get; set; }

        /// <summary>
        /// Write a standard format log messages.
        /// </summary>
        /// <param name="timestamp">timestamp associated with the message.</param>
        /// <param name="level">The loglevel associated with the message.</param>
        /// <param name="message">The log message.</param>
        void WriteLogMessage(double timestamp, LogLevel level, string message);
    }

    /// <summary>
    /// Write IPsuLogger interface.
    /// </summary>
    public interface IPsuLoggerWrite
    {
        /// <summary>
        /// Send logmessage at the LogLevel Trace.
        /// </summary>
        /// <param name="timestamp">timestamp associated with the message.</param>
        /// <param name="message">The log message.</param>
        void Trace(double timestamp, string message);

        /// <summary>
        /// Send logmessage at the LogLevel Debug.
        /// </summary>
        /// <param name="timestamp">timestamp associated with the message.</param>
        /// <param name="message">The log message.</param>
        void Debug(double timestamp, string message);

        /// <summary>
        /// Send logmessage at the LogLevel Information.
        /// </summary>
        /// <param name="timestamp">timestamp associated with the message.</param>
        /// <param name="message">The log message.</param>
        void Information(double timestamp, string message);

        /// <summary>
        /// Send logmessage at the LogLevel Warning.
        /// </summary>
        /// <param name="timestamp">timestamp associated with the message.</param>
        /// <param name="message">The log message.</param>
        void Warning(double timestamp, string message);

        /// <summary>
        /// Send logmessage at the LogLevel Error.
        /// </summary>
        /// <param name="timestamp">timestamp associated with the message.</param>
        /// <param name="message">The log message.</param>
        void Error(double timestamp, string message);
    }
}
