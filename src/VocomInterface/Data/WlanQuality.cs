namespace VocomInterface.Data;

/// <summary>
/// The signal quality of a device's access point, graded by the Vocom2Registry thresholds.
/// </summary>
public enum WlanQuality {
    None,

    Insufficient,

    Reasonable,

    Good,

    Excellent,
}
