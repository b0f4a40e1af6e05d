using System;

namespace VocomInterface.Logging;

/// <summary>
/// The log of the host application, handed in with MimeRex.Logger.SetInstance. Each call is given
/// the name of the member that logged and tells whether the line was written.
/// </summary>
public interface ILog {

    bool IsActive(LogLevel logLevel);

    bool Print(LogLevel logLevel, string message, string? callerName);

    bool Debug(string message, string? callerName);

    bool Info(string message, string? callerName);

    bool Warning(string message, string? callerName);

    bool Error(string message, string? callerName);

    bool Exception(string message, Exception ex, string? callerName);
}
