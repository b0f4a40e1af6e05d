/*
 * The two levels that ILog.IsActive and ILog.Print are given.
 */
namespace VocomInterface.Logging;

public enum LogLevel {
    Detail,

    Verbose,
}
