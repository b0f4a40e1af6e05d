using VocomInterface.Settings;

namespace VocomInterface.Data;

/// <summary>
/// The device to connect to. Its default value is the empty device, with no serial number.
/// </summary>
public readonly record struct PreferredDevice(int SerialNumber, string? Ssid, string? Password) {

    public static PreferredDevice Empty => default;

    public bool IsEmpty => SerialNumber == 0;

    public bool IsSet => !IsEmpty;

    /// <summary>
    /// The device broadcasts an SSID of its own instead of its default SSID.
    /// </summary>
    public bool IsProtectedVocomAP => IsSet && !string.IsNullOrEmpty(Ssid) && Ssid != Vocom2Helper.GetDefaultVocomApSsid(SerialNumber);

    /// <summary>
    /// The device broadcasts its default SSID but takes a password of its own.
    /// </summary>
    public bool IsRedUnprotectedVocomAP => IsSet && !IsProtectedVocomAP && Ssid == Vocom2Helper.GetDefaultVocomApSsid(SerialNumber) && !string.IsNullOrWhiteSpace(Password);

    /// <summary>
    /// The password is left out, so the text can be logged.
    /// </summary>
    public override string ToString() => $"{nameof(SerialNumber)}: {SerialNumber}, {nameof(Ssid)}: {Ssid}";
}
