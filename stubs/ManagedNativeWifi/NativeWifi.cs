// Stand-in for the NuGet package ManagedNativeWifi and the Wi-Fi hardware (Windows only). The radio
// environment, the air, is the JSON file named by the environment variable WIFI_AIR: the adapters
// and the access points in range. It is read on every call; without it every call throws, as the
// real API does when the WLAN service is not running. Profiles and connections live in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace ManagedNativeWifi;

public static class NativeWifi {

    private sealed record Air(List<AirAdapter> Adapters, List<AirAccessPoint> AccessPoints);

    private sealed record AirAdapter(Guid Id, string Description);

    /// <summary>
    /// Adapters lists the ids of the adapters that see the access point; null means all of them.
    /// </summary>
    private sealed record AirAccessPoint(string Ssid, string Passphrase, int SignalQuality, List<Guid>? Adapters);

    private sealed record Profile(string Ssid, string Key);

    private static readonly XNamespace ProfileNamespace = "http://www.microsoft.com/networking/WLAN/profile/v1";
    private static readonly object sync = new();
    private static readonly Dictionary<Guid, Dictionary<string, Profile>> profiles = new();
    private static readonly Dictionary<Guid, string> connections = new();

    private static Air ReadAir() {
        string path = Environment.GetEnvironmentVariable("WIFI_AIR") ?? throw new InvalidOperationException("The WLAN service is not running: WIFI_AIR is not set.");
        return JsonSerializer.Deserialize<Air>(File.ReadAllText(path), JsonSerializerOptions.Web)!;
    }

    private static IEnumerable<AirAccessPoint> InRange(Air air, Guid adapterId) {
        return air.Adapters.Any(adapter => adapter.Id == adapterId)
            ? air.AccessPoints.Where(ap => ap.Adapters?.Contains(adapterId) ?? true)
            : [];
    }

    private static Dictionary<string, Profile> ProfilesOf(Guid adapterId) {
        if (!profiles.TryGetValue(adapterId, out var stored)) {
            profiles[adapterId] = stored = new Dictionary<string, Profile>();
        }
        return stored;
    }

    private static InterfaceConnectionInfo[] ReadInterfaces(Air air) {
        lock (sync) {
            return air.Adapters.Select(adapter => {
                string? profileName = connections.GetValueOrDefault(adapter.Id);
                var state = profileName is null ? InterfaceState.Disconnected : InterfaceState.Connected;
                return new InterfaceConnectionInfo(new InterfaceInfo(adapter.Id, adapter.Description, state), profileName);
            }).ToArray();
        }
    }

    public static IEnumerable<InterfaceInfo> EnumerateInterfaces() => ReadInterfaces(ReadAir());

    public static IEnumerable<InterfaceConnectionInfo> EnumerateInterfaceConnections() => ReadInterfaces(ReadAir());

    /// <summary>
    /// Each access point an adapter sees is listed once without a profile name, and once more for
    /// each profile stored on that adapter for its SSID.
    /// </summary>
    public static IEnumerable<AvailableNetworkPack> EnumerateAvailableNetworks() {
        var air = ReadAir();
        var interfaces = ReadInterfaces(air);
        lock (sync) {
            return (from info in interfaces
                    from ap in InRange(air, info.Id)
                    from profileName in ProfilesOf(info.Id).Where(profile => profile.Value.Ssid == ap.Ssid).Select(profile => profile.Key).Prepend(string.Empty)
                    select new AvailableNetworkPack(info, ap.Ssid, profileName, ap.SignalQuality)).ToArray();
        }
    }

    public static Task<IEnumerable<Guid>> ScanNetworksAsync(TimeSpan timeout) {
        return Task.Run(() => ReadAir().Adapters.Select(adapter => adapter.Id));
    }

    /// <summary>
    /// Stores the profile that the XML names, with its SSID and key material.
    /// </summary>
    public static bool SetProfile(Guid interfaceId, ProfileType profileType, string profileXml, string? profileSecurity, bool overwrite) {
        var air = ReadAir();
        XElement root;
        try {
            root = XElement.Parse(profileXml);
        } catch (XmlException) {
            return false;
        }
        string? name = (string?)root.Element(ProfileNamespace + "name");
        string? ssid = (string?)root.Element(ProfileNamespace + "SSIDConfig")?.Element(ProfileNamespace + "SSID")?.Element(ProfileNamespace + "name");
        string key = (string?)root.Descendants(ProfileNamespace + "keyMaterial").FirstOrDefault() ?? string.Empty;
        if (name is null || ssid is null || air.Adapters.All(adapter => adapter.Id != interfaceId)) {
            return false;
        }
        lock (sync) {
            var stored = ProfilesOf(interfaceId);
            if (!overwrite && stored.ContainsKey(name)) {
                return false;
            }
            stored[name] = new Profile(ssid, key);
            return true;
        }
    }

    public static bool DeleteProfile(Guid interfaceId, string profileName) {
        ReadAir();
        lock (sync) {
            return ProfilesOf(interfaceId).Remove(profileName);
        }
    }

    /// <summary>
    /// Connects where the adapter holds the profile and sees its SSID with the profile's key as
    /// passphrase.
    /// </summary>
    public static Task<bool> ConnectNetworkAsync(Guid interfaceId, string profileName, BssType bssType, TimeSpan timeout) {
        return Task.Run(() => {
            var air = ReadAir();
            lock (sync) {
                bool success = ProfilesOf(interfaceId).TryGetValue(profileName, out var profile)
                    && InRange(air, interfaceId).Any(ap => ap.Ssid == profile.Ssid && ap.Passphrase == profile.Key);
                if (success) {
                    connections[interfaceId] = profileName;
                }
                return success;
            }
        });
    }

    public static Task<bool> DisconnectNetworkAsync(Guid interfaceId, TimeSpan timeout) {
        return Task.Run(() => {
            var air = ReadAir();
            lock (sync) {
                connections.Remove(interfaceId);
            }
            return air.Adapters.Any(adapter => adapter.Id == interfaceId);
        });
    }
}
