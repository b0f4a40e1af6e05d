using System.Globalization;
using VocomInterface.Data;

namespace VocomInterface.Settings;

/// <summary>
/// Rules of the device serial numbers: 71xxxxx is an STD device, 73xxxxx a DoIp device.
/// </summary>
public static class Vocom2Helper {

    public static Variant GetVariant(int serialNumber) {
        return (serialNumber / 100000) switch {
            71 => Variant.STD,
            73 => Variant.DoIp,
            _ => Variant.Unknown,
        };
    }

    /// <summary>
    /// Only seven plain digits make a serial number.
    /// </summary>
    public static Variant GetVariant(string? serialNumber) {
        return serialNumber?.Length == 7 && int.TryParse(serialNumber, NumberStyles.None, CultureInfo.InvariantCulture, out int number) ? GetVariant(number) : Variant.Unknown;
    }

    public static bool IsVocomSN(int serialNumber) => GetVariant(serialNumber) != Variant.Unknown;

    public static bool IsVocomSN(string? serialNumber) => GetVariant(serialNumber) != Variant.Unknown;

    /// <returns>null if the serial number is no device serial number</returns>
    public static string? GetDefaultVocomApSsid(int serialNumber) {
        return GetVariant(serialNumber) switch {
            Variant.STD => $"Vocom2T_{serialNumber}",
            Variant.DoIp => $"Vocom2D_{serialNumber}",
            _ => null,
        };
    }

    /// <returns>null if the serial number is no device serial number</returns>
    public static string? GetDefaultVocomApSsid(string? serialNumber) {
        return IsVocomSN(serialNumber) ? GetDefaultVocomApSsid(int.Parse(serialNumber!, CultureInfo.InvariantCulture)) : null;
    }
}
