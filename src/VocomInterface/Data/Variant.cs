namespace VocomInterface.Data;

/// <summary>
/// The device variant, told by the serial number.
/// </summary>
public enum Variant {
    /// <summary>
    /// The serial number is no device serial number.
    /// </summary>
    Unknown,

    STD,

    DoIp,
}
