/*
 * Holds one process-wide ILog, set through SetInstance, and forwards each level-specific call to
 * it. Each call passes along the caller's member name, captured by CallerMemberName. The
 * forwarding methods read the stored instance directly, so SetInstance is expected to be called
 * before any of them.
 */
using System;
using System.Runtime.CompilerServices;
using VocomInterface.Logging;

namespace MimeRex;

/// <summary>
/// Provides access to the currently used instance of ILog (<see cref="VocomInterface.Logging.ILog"/>).
/// </summary>
public static class Logger {
    /// <summary>
    /// Shared by every caller; SetInstance replaces it for all later log calls.
    /// </summary>
    private static ILog? loggerInstance;

    public static void SetInstance(ILog logger) {
        loggerInstance = logger;
    }

    internal static ILog? GetInstance() {
        return loggerInstance;
    }

    internal static bool IsActive(LogLevel logLevel) {
        return loggerInstance.IsActive(logLevel);
    }

    /// <summary>
    /// The compiler fills callerName with the calling member's name unless the caller passes one
    /// explicitly.
    /// </summary>
    internal static bool Log(LogLevel logLevel, string message, [CallerMemberName] string? callerName = null) {
        return loggerInstance.Print(logLevel, message, callerName);
    }

    internal static bool Debug(string message, [CallerMemberName] string? callerName = null) {
        return loggerInstance.Debug(message, callerName);
    }

    internal static bool Info(string message, [CallerMemberName] string? callerName = null) {
        return loggerInstance.Info(message, callerName);
    }

    internal static bool Warning(string message, [CallerMemberName] string? callerName = null) {
        return loggerInstance.Warning(message, callerName);
    }

    internal static bool Error(string message, [CallerMemberName] string? callerName = null) {
        return loggerInstance.Error(message, callerName);
    }

    internal static bool Exception(string message, Exception ex, [CallerMemberName] string? callerName = null) {
        return loggerInstance.Exception(message, ex, callerName);
    }

}
