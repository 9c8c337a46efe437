/*
 * Base class holding the protocol's exception types, all derived from the nested Exception so
 * callers can catch one type, plus static factories for timeout and error-code exceptions used by
 * derived protocols.
 */
using System;

namespace BriraDex.Power.Protocol.Core {
class FennovanProtocol {
public static FennovanProtocol.ErrorException makeError(string ecode) {
    return new FennovanProtocol.ErrorException("Protocol reported error code '" + ecode + "'", ecode);
}

public static FennovanProtocol.TimeoutException makeTimeout() {
    return new FennovanProtocol.TimeoutException("No valid response received within timeout");
}

public class Exception : System.Exception {
    public Exception(string s) : base(s) {}
}

public class TimeoutException : FennovanProtocol.Exception {
    public TimeoutException(string s) : base(s) {}
}

public class ErrorException : FennovanProtocol.Exception {
    /// <summary>
    /// Short error text or code, kept apart from the full message.
    /// </summary>
    public string Error;
    public ErrorException(string s, string ecode) : base(s) {
        Error = ecode;
    }
}

public class FormatException : FennovanProtocol.Exception {

    public string Value;
    public FormatException(string t, string v) : base("Cannot convert '" + v + "' to type '" + t + "'") {
        Value = v;
    }
}

public class ProtocolException : FennovanProtocol.Exception {
    public ProtocolException(string s) : base(s) {}
}
}
}
