using System;
using VocomInterface.Data;

namespace VocomInterface.Settings;

/// <summary>
/// The settings of the access point code. The host application sets them; they are held in memory.
/// </summary>
public static class Vocom2Registry {

    public static PreferredDevice PreferredDevice { get; set; }

    /// <summary>
    /// The last used WiFi adapter (or Guid.Empty).
    /// </summary>
    public static Guid PreferredWiFiAdapter { get; set; }

    public static bool IsAutoConnectEnabled { get; set; } = true;

    /// <summary>
    /// When set, protected access point SSIDs are built from it instead of the serial number.
    /// </summary>
    public static string? TechToolClientId { get; set; }

    /// <summary>
    /// Signal quality thresholds, on the Wi-Fi API's 0-100 scale.
    /// </summary>
    public static int VocomApExcellent { get; set; } = 75;

    public static int VocomApGood { get; set; } = 50;

    public static int VocomApReasonable { get; set; } = 25;
}
