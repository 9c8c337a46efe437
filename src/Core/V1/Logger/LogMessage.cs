/*
 * An immutable log entry holding a timestamp, a severity level and message text, with a fixed
 * single-line text form.
 */
namespace BriraDex.Power.Protocol.Core.V1.Logger
{
    public class LogMessage
    {
        private LogLevel _logLevel;
        private double _timestamp;
        private string _message;

        public LogMessage(double timestamp, LogLevel level, string message)
        {
            _timestamp = timestamp;
            _logLevel = level;
            _message = message;
        }

        public double Timestamp
        { get { return _timestamp; } }

        public LogLevel Level
        { get { return _logLevel; } }

        public string Message
        { get { return _message; } }

        public override string ToString()
        {
            // The timestamp is zero-padded to six integer and six fractional digits in the current
            // culture. For example, 12.5 with Information and "x" prints
            // 000012.500000:Information:x.
            return string.Format("{0:000000.000000}:{1}:{2}", Timestamp, Level, Message);
        }

    }
}
