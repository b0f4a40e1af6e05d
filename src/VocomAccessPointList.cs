using System;
using System.Collections.Generic;
using System.Linq;
using ManagedNativeWifi;
using VocomInterface.Data;
using VocomInterface.Extensions;
using VocomInterface.Settings;

namespace MimeRex.AccessPoints;

/// <summary>
/// A wrapper around cleaned and filtered "raw" data from WiFi Native API.
/// </summary>
public class VocomAccessPointList {

    private readonly IEnumerable<AvailableNetworkPack> networks;

    /// <summary>
    /// The native query runs once here and its result is cached; later enumerations never query the
    /// adapters again.
    /// </summary>
    public VocomAccessPointList() {
        var preferredDevice = Vocom2Registry.PreferredDevice;

        // Stays empty if the native call fails inside SafeInvokeNativeWifi, so the list then
        // reports no devices instead of throwing.
        IEnumerable<AvailableNetworkPack> networks = Array.Empty<AvailableNetworkPack>();

        VocomAccessPointHelper.SafeInvokeNativeWifi(() => {
            // Cache the list of APs 
            networks = (from item in NativeWifi.EnumerateAvailableNetworks()
                       where item.BssType == BssType.Infrastructure && string.IsNullOrEmpty(item.ProfileName) && VocomAccessPointHelper.IsVocomApSsid(item.Ssid, preferredDevice)
                       orderby item.SignalQuality
                       select item).ToArray();
        });

        this.networks = networks;
    }

    /// <summary>
    /// Check if the WLAN Api is available in the current system.
    /// </summary>
    public static bool IsWlanApiAvailable => VocomAccessPointHelper.IsWlanApiAvailable;

    /// <summary>
    /// Return a user friendly name of the specified WiFi adapter.
    /// </summary>
    /// <param name="id">GUID of the WiFi adapter, see <see cref="WlanInterfaceInfo.Id"/></param>
    public static string GetWiFiAdapterFriendlyName(Guid id) => VocomAccessPointHelper.GetWiFiAdapterFriendlyName(id);

    /// <summary>
    /// Returns information if the preferred device is connected.
    /// </summary>
    public static bool IsPreferredDeviceConnected(PreferredDevice preferredDevice) => VocomAccessPointHelper.IsPreferredDeviceConnected(preferredDevice);

    /// <summary>
    /// Return the distinct serial numbers of all detected devices.
    /// </summary>
    public IEnumerable<int> EnumerateDeviceSerialNumbers(PreferredDevice preferredDevice) {
        // Duplicates are removed because several adapters can each report the same access point.
        return networks.ConvertEach(ap => VocomAccessPointHelper.GetDeviceSerialNumber(ap.Ssid.ToString()!, preferredDevice)).Distinct();
    }

    public IEnumerable<KeyValuePair<int, WlanQuality>> EnumerateDeviceWlanQualities(PreferredDevice preferredDevice) {
        foreach(var ap in networks) {
            var serialNumber = VocomAccessPointHelper.GetDeviceSerialNumber(ap.Ssid.ToString()!, preferredDevice);
            // Zero is skipped so that networks whose SSID yields no serial number are left out.
            if(serialNumber != 0) {
                yield return new KeyValuePair<int, WlanQuality>(serialNumber, VocomAccessPointHelper.SignalQuality2WlanQuality(ap.SignalQuality));
            }
        }
    }

}
