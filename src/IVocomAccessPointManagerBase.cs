using System;
using System.Threading.Tasks;
using VocomInterface.Data;

namespace MimeRex.AccessPoints
{
  /// <summary>
  /// Values are listed from least to most useful connection state.
  /// </summary>
  public enum VapState
  {
    /// <summary>
    /// There isn't any available interface!
    /// </summary>
    NoAvailableInterface,

    /// <summary>
    /// One or more interfaces are free but they are not in a connection process
    /// </summary>
    FreeInterface,

    /// <summary>
    /// One interface is connected to a Vocom AP
    /// </summary>
    ConnectedToVocomAP,

    /// <summary>
    /// One interface is connected to the preferred Vocom AP
    /// </summary>
    ConnectedToPreferredVocomAP
  }

  /// <summary>
  /// Connect, disconnect and profile removal, each reporting success as a bool.
  /// </summary>
  public interface IVocomAccessPointManagerBase
  {
    Task<bool> ConnectAsync(VocomAccessPoint vocomAP, Guid adapterId);
    Task<bool> DisconnectAsync(VocomAccessPoint vocomAP, bool deleteProfile = false);
    /// <summary>
    /// Works from the preferred device instead of a specific access point; deleteProfile also
    /// removes the stored profile.
    /// </summary>
    Task<bool> SafeDisconnectAsync(PreferredDevice preferredDevice, bool deleteProfile = false);
    bool DeleteProfile(VocomAccessPoint vocomAP, Guid adapterId);
    /// <summary>
    /// The overloads differ in how the profile is selected: by access point and adapter, by adapter
    /// and name, or by name alone.
    /// </summary>
    bool DeleteProfile(Guid adapterId, string profileName);
    bool DeleteProfile(string profileName);
  }
}
