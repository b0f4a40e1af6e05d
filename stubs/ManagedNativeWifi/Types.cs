// Stand-in for the NuGet package ManagedNativeWifi and the Wi-Fi hardware (Windows only): the
// types that the library reads, filled by NativeWifi from the simulated air.
using System;

namespace ManagedNativeWifi;

public enum InterfaceState {
    NotReady = 0,
    Connected = 1,
    AdHocNetworkFormed = 2,
    Disconnecting = 3,
    Disconnected = 4,
    Associating = 5,
    Discovering = 6,
    Authenticating = 7,
}

public enum BssType {
    Infrastructure,
}

public enum ConnectionMode {
    Invalid,
    Profile,
    Auto,
}

public enum ProfileType {
    AllUser,
}

public class NetworkIdentifier(string ssid) {
    public override string ToString() => ssid;
}

public class InterfaceInfo(Guid id, string description, InterfaceState state) {
    public Guid Id { get; } = id;

    public string Description { get; } = description;

    public InterfaceState State { get; } = state;
}

public class InterfaceConnectionInfo(InterfaceInfo info, string? profileName) : InterfaceInfo(info.Id, info.Description, info.State) {
    public bool IsConnected => ProfileName is not null;

    public ConnectionMode ConnectionMode => IsConnected ? ConnectionMode.Profile : ConnectionMode.Invalid;

    /// <summary>
    /// Null while the adapter is not connected.
    /// </summary>
    public string? ProfileName { get; } = profileName;
}

public class AvailableNetworkPack(InterfaceInfo info, string ssid, string profileName, int signalQuality) {
    public InterfaceInfo Interface { get; } = info;

    public NetworkIdentifier Ssid { get; } = new(ssid);

    public BssType BssType => BssType.Infrastructure;

    public string ProfileName { get; } = profileName;

    public int SignalQuality { get; } = signalQuality;
}
