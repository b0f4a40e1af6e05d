/*
 * Turns one raw network entry from the native Wi-Fi API into a device record. The constructor
 * resolves the serial number, preferred status, variant and first-time flag through
 * VocomAccessPointHelper, and gathers every interface that sees the same SSID. Instances are
 * read-only except for ConnectedInterface, which SetConnected updates. Clone copies all fields
 * through a private constructor. Value equality and hashing cover every property, so the
 * change-reporting extensions can detect any difference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManagedNativeWifi;
using VocomInterface.Data;
using VocomInterface.Extensions;
using VocomInterface.Settings;

namespace MimeRex.AccessPoints;

/// <summary>
/// A cleaned and filtered data from WiFi Native API.
/// </summary>
public class VocomAccessPoint : ICloneable, IEquatable<VocomAccessPoint> {

    /// <summary>
    /// knownAccessPointCache decides FirstTime, and networks supplies the other sightings of the
    /// same SSID. connectedInterface is Guid.Empty when the access point is not connected.
    /// </summary>
    public VocomAccessPoint(AvailableNetworkPack rawAP, IList<int> knownAccessPointCache, PreferredDevice preferredDevice, Guid connectedInterface, IEnumerable<AvailableNetworkPack> networks) {
        // We have to match AP serial number via SSID before we are connected. After the connection is established we can use GetSerialNumber data.
        if (preferredDevice.IsProtectedVocomAP || preferredDevice.IsRedUnprotectedVocomAP) {
            // On an exact SSID match with a protected or red unprotected preferred device, the
            // serial number and PreferredDevice are taken from that device rather than derived
            // from the SSID. PreferredDevice is assigned only on this path; otherwise it keeps its
            // default value.
            if (rawAP.Ssid.ToString()! == preferredDevice.Ssid) {
                Ssid = preferredDevice.Ssid;
                SerialNumber = preferredDevice.SerialNumber;
                IsPreferred = true;
                PreferredDevice = preferredDevice;
            } else {
                Ssid = rawAP.Ssid.ToString()!;
                SerialNumber = VocomAccessPointHelper.GetDeviceSerialNumber(Ssid, PreferredDevice.Empty);
                // A protected preferred device is recognised only by the exact SSID match above,
                // so a serial-number match alone does not mark this entry as preferred.
                IsPreferred = !preferredDevice.IsProtectedVocomAP && SerialNumber == preferredDevice.SerialNumber;
            }
        } else {
            Ssid = rawAP.Ssid.ToString()!;
            SerialNumber = VocomAccessPointHelper.GetDeviceSerialNumber(Ssid, PreferredDevice.Empty);
            IsPreferred = !preferredDevice.IsProtectedVocomAP && SerialNumber == preferredDevice.SerialNumber;
        }
        
        Variant = VocomAccessPointHelper.GetVariant(SerialNumber);
        FirstTime = VocomAccessPointHelper.IsFirstTime(knownAccessPointCache, SerialNumber);
        SignalQuality = rawAP.SignalQuality;
        ConnectedInterface = connectedInterface;

        // Only entries with no saved profile and the same SSID are included. Sorting by interface
        // description keeps the order stable for the order-sensitive comparisons in Equals and the
        // diff extensions.
        DetectedByInterfaces = networks.Where(item => string.IsNullOrEmpty(item.ProfileName) && item.Ssid.ToString()! == Ssid)
            .OrderBy(item => item.Interface.Description)
            .ConvertEach(network => network.Interface.Id)
            .ToArray();
    }

    private VocomAccessPoint(VocomAccessPoint other) {
        Ssid = other.Ssid;
        SerialNumber = other.SerialNumber;
        Variant = other.Variant;
        FirstTime = other.FirstTime;
        IsPreferred = other.IsPreferred;
        PreferredDevice = other.PreferredDevice;
        ConnectedInterface = other.ConnectedInterface;
        SignalQuality = other.SignalQuality;
        // ToArray gives the clone its own array, so it does not share storage with the original.
        DetectedByInterfaces = other.DetectedByInterfaces.ToArray();
    }

    public object Clone() => new VocomAccessPoint(this);

    public int SerialNumber { get; }

    /// <summary>
    /// Note that each interface sees own instance of VAP (different quality level).
    /// </summary>
    public string? Ssid { get; }

    public Variant Variant { get; }

    public bool IsPreferred { get; }

    public PreferredDevice PreferredDevice { get; }

    internal bool FirstTime { get; }

    /// <summary>
    /// Note that each interface sees own instance of VAP (different quality level).
    /// </summary>
    public int SignalQuality { get; }

    /// <summary>
    /// WLAN interfaces where the VocomAccessPoint is detected. Ordered by <code>WlanInterfaceInfo.Description</code>.
    /// </summary>
    public IList<Guid> DetectedByInterfaces { get; }

    public Guid ConnectedInterface { get; private set; }

    /// <summary>
    /// Guid.Empty means there is no connection.
    /// </summary>
    public bool IsConnected => !ConnectedInterface.Equals(Guid.Empty);

    internal void SetConnected(Guid connectedInterface) => ConnectedInterface = connectedInterface;

    internal string GetPassphrase() => VocomAccessPointHelper.GetPassphrase(SerialNumber);

    public override string ToString() {
        // PreferredDevice, FirstTime and DetectedByInterfaces are left out here, which is why the
        // diff extensions compare them explicitly.
        return $"{nameof(SerialNumber)}: {SerialNumber}, {nameof(Ssid)}: {Ssid}, {nameof(Variant)}: {Variant}, {nameof(IsPreferred)}: {IsPreferred}, {nameof(SignalQuality)}: {SignalQuality}, {nameof(ConnectedInterface)}: {ConnectedInterface}";
    }

    #region Equality

    public bool Equals(VocomAccessPoint? other) {
        if (other is null) {
            return false;
        }

        if (ReferenceEquals(this, other)) {
            return true;
        }

        // Order matters for DetectedByInterfaces: the same Guids in a different order are not
        // equal.
        return Equals(SerialNumber, other.SerialNumber)
            && Equals(Ssid, other.Ssid)
            && Equals(Variant, other.Variant)
            && Equals(IsPreferred, other.IsPreferred)
            && Equals(PreferredDevice, other.PreferredDevice)
            && Equals(FirstTime, other.FirstTime)
            && Equals(SignalQuality, other.SignalQuality)
            && DetectedByInterfaces.SequenceEqual(other.DetectedByInterfaces)
            && Equals(ConnectedInterface, other.ConnectedInterface);
    }

    public override bool Equals(object? obj) {
        if (obj is null) {
            return false;
        }

        if (ReferenceEquals(this, obj)) {
            return true;
        }

        return obj is VocomAccessPoint other && Equals(other);
    }

    public override int GetHashCode() {
        // unchecked lets the multiply-xor chain wrap on overflow instead of throwing in a checked
        // build. The chain mixes the same fields that Equals compares, so equal objects get equal
        // hashes.
        unchecked {
            int hashCode = SerialNumber.GetHashCode();
            hashCode = (hashCode * 397) ^ (Ssid?.GetHashCode() ?? 0);
            hashCode = (hashCode * 397) ^ Variant.GetHashCode();
            hashCode = (hashCode * 397) ^ IsPreferred.GetHashCode();
            hashCode = (hashCode * 397) ^ PreferredDevice.GetHashCode();
            hashCode = (hashCode * 397) ^ FirstTime.GetHashCode();
            hashCode = (hashCode * 397) ^ SignalQuality;
            foreach(var guid in DetectedByInterfaces) {
                hashCode = (hashCode * 397) ^ guid.GetHashCode();
            }
            hashCode = (hashCode * 397) ^ ConnectedInterface.GetHashCode();
            return hashCode;
        }    
    }

    #endregion

}
