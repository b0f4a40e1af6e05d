using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using MimeRex;
using MimeRex.AccessPoints;
using VocomInterface.Data;
using VocomInterface.Logging;
using VocomInterface.Settings;
using Xunit;

// The air, the settings and the log are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MimeRex.AccessPoints.Tests;

/// <summary>
/// Records every line; all levels are active.
/// </summary>
public sealed class TestLog : ILog {
    public List<(string Level, string Message, string? CallerName)> Lines { get; } = new();

    public bool IsActive(LogLevel logLevel) => true;

    public bool Print(LogLevel logLevel, string message, string? callerName) => Add(logLevel.ToString(), message, callerName);

    public bool Debug(string message, string? callerName) => Add("Debug", message, callerName);

    public bool Info(string message, string? callerName) => Add("Info", message, callerName);

    public bool Warning(string message, string? callerName) => Add("Warning", message, callerName);

    public bool Error(string message, string? callerName) => Add("Error", message, callerName);

    public bool Exception(string message, Exception ex, string? callerName) => Add("Exception", message, callerName);

    private bool Add(string level, string message, string? callerName) {
        lock (Lines) {
            Lines.Add((level, message, callerName));
        }
        return true;
    }
}

/// <summary>
/// Each test gets two new adapters, so the stand-in's profiles and connections of other tests
/// are out of its air, and the settings at their defaults.
/// </summary>
public abstract class AirTest {
    protected const string Std = "Vocom2T_7100001";
    protected const string DoIp = "Vocom2D_7300002";

    protected static readonly TestLog Log = new();
    private static readonly string AirPath = Path.Combine(Path.GetTempPath(), $"air-{Environment.ProcessId}.json");

    protected readonly Guid AdapterA = Guid.NewGuid();
    protected readonly Guid AdapterB = Guid.NewGuid();

    /// <summary>
    /// WIFI_AIR is set before anything reads VocomAccessPointHelper.IsWlanApiAvailable.
    /// </summary>
    [ModuleInitializer]
    internal static void Start() {
        File.WriteAllText(AirPath, """{ "adapters": [], "accessPoints": [] }""");
        Environment.SetEnvironmentVariable("WIFI_AIR", AirPath);
        Logger.SetInstance(Log);
    }

    protected AirTest() {
        Vocom2Registry.PreferredDevice = PreferredDevice.Empty;
        Vocom2Registry.PreferredWiFiAdapter = Guid.Empty;
        Vocom2Registry.IsAutoConnectEnabled = true;
        Vocom2Registry.TechToolClientId = null;
        lock (Log.Lines) {
            Log.Lines.Clear();
        }
        Air();
    }

    protected void Air(params object[] accessPoints) {
        var adapters = new[] { new { id = AdapterA, description = "Adapter A" }, new { id = AdapterB, description = "Adapter B" } };
        File.WriteAllText(AirPath, JsonSerializer.Serialize(new { adapters, accessPoints }));
    }

    /// <summary>
    /// An access point seen by the given adapters, or by all where none is given.
    /// </summary>
    protected static object Ap(string ssid, string passphrase, int signalQuality, params Guid[] adapters) {
        return new { ssid, passphrase, signalQuality, adapters = adapters.Length == 0 ? null : adapters };
    }

    /// <summary>
    /// No device is connected by other means.
    /// </summary>
    protected static VocomAccessPointManager Discover() {
        var manager = new VocomAccessPointManager(() => new List<int>());
        manager.ProcessNetworksAndDiscoverVocoms();
        return manager;
    }

    protected static VocomAccessPoint Find(VocomAccessPointManager manager, int serialNumber) {
        return manager.VocomAccessPoints.Single(ap => ap.SerialNumber == serialNumber);
    }
}
