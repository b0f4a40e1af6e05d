// Lists the Vocom access points in the air that WIFI_AIR names and, given a serial number as the
// preferred device, connects it: WIFI_AIR=stubs/air.json dotnet run --project example -- 7100001
using System;
using System.Collections.Generic;
using MimeRex;
using MimeRex.AccessPoints;
using VocomInterface.Data;
using VocomInterface.Logging;
using VocomInterface.Settings;

Logger.SetInstance(new ConsoleLog());
if (args.Length > 0) {
    Vocom2Registry.PreferredDevice = new PreferredDevice(int.Parse(args[0]), null, null);
}

// No device is connected by other means.
var manager = new VocomAccessPointManager(() => new List<int>());
manager.VocomAccessPointManagerStateChanged += (_, e) => Console.WriteLine($"State changed: {e}");
manager.NewVocomAccessPointDetected += (_, e) => Console.WriteLine($"Detected: {e}");

await manager.ScanForNetworksAsync();
manager.ProcessNetworksAndDiscoverVocoms();
Print(manager);

if (Vocom2Registry.PreferredDevice.IsSet) {
    bool connected = await manager.AutoConnectPreferredVocom();
    manager.ProcessNetworksAndDiscoverVocoms();
    Console.WriteLine($"AutoConnectPreferredVocom: {connected}");
    Print(manager);
}

static void Print(VocomAccessPointManager manager) {
    Console.WriteLine($"State: {manager.State}");
    foreach (var adapter in manager.WlanInterfaces) {
        Console.WriteLine($"Adapter: {adapter}");
    }
    foreach (var accessPoint in manager.VocomAccessPoints) {
        Console.WriteLine($"Access point: {accessPoint}");
    }
}

/// <summary>
/// Writes warnings and errors to the console; the rest of the log is left out.
/// </summary>
class ConsoleLog : ILog {
    public bool IsActive(LogLevel logLevel) => false;

    public bool Print(LogLevel logLevel, string message, string? callerName) => false;

    public bool Debug(string message, string? callerName) => false;

    public bool Info(string message, string? callerName) => Write("INFO", message, callerName);

    public bool Warning(string message, string? callerName) => Write("WARNING", message, callerName);

    public bool Error(string message, string? callerName) => Write("ERROR", message, callerName);

    public bool Exception(string message, Exception ex, string? callerName) => Write("ERROR", $"{message} {ex.Message}", callerName);

    private static bool Write(string level, string message, string? callerName) {
        Console.WriteLine($"{level} {callerName}: {message}");
        return true;
    }
}
