using System;
using ManagedNativeWifi;

namespace MimeRex.AccessPoints
{
  /// <summary>
  /// Snapshot of one wireless adapter taken when it is built; only the connected Vocom access
  /// point can change afterwards.
  /// </summary>
  public class WlanInterfaceInfo : IEquatable<WlanInterfaceInfo>
  {
    public WlanInterfaceInfo(InterfaceInfo interfaceInfo)
    {
      Id = interfaceInfo.Id;
      Description = interfaceInfo.Description;
      InterfaceState = (InterfaceState)interfaceInfo.State;

      // Only the connection-info subtype carries connection details; a plain interface info leaves
      // ConnectedProfileName null.
      var connectionInfo = interfaceInfo as InterfaceConnectionInfo;
      if (connectionInfo != null && connectionInfo.IsConnected)
      {
        // A profile name is recorded only for profile or automatic connections, so connections in
        // any other mode stay without one.
        if (connectionInfo.ConnectionMode == ConnectionMode.Profile 
          || connectionInfo.ConnectionMode == ConnectionMode.Auto)
        {
          if (!string.IsNullOrEmpty(connectionInfo.ProfileName))
          {
            ConnectedProfileName = connectionInfo.ProfileName;
          }
        }
      }
    }

    /// <summary>
    /// Gets the wireless LAN interface ID
    /// </summary>
    public Guid Id { get; }

    /// <summary>
    /// Gets the wireless LAN interface description.
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// Gets the state of the wireless LAN interface.
    /// </summary>
    public InterfaceState InterfaceState { get; }

    /// <summary>
    /// Gets the name of the connected network connection profile
    /// </summary>
    public string ConnectedProfileName { get; }

    /// <summary>
    /// Gets the connected Vocom AccessPoint
    /// </summary>
    public VocomAccessPoint ConnectedVocomAP { get; private set; }

    /// <summary>
    /// Gets the interface state
    /// </summary>
    public VapState State
    {
      // A linked Vocom access point decides the state first; only without one does the
      // adapter's raw state matter.
      get
      {
        if (ConnectedVocomAP != null)
        {
          return ConnectedVocomAP.IsPreferred ? VapState.ConnectedToPreferredVocomAP : VapState.ConnectedToVocomAP;
        }

        // Any raw state other than Disconnected, including Associating or Authenticating, counts
        // as no available interface.
        return IsFreeInterface ? VapState.FreeInterface : VapState.NoAvailableInterface;
      }
    }

    /// <summary>
    /// Gets a value indicating whether IPv6 is enabled on the network interface or not
    /// </summary>
    public bool IsIPv6Enabled => VocomAccessPointHelper.IsIPv6Enabled(Id);

    /// <summary>
    /// Gets a value indicating whether this interface is free or not
    /// </summary>
    public bool IsFreeInterface => InterfaceState == InterfaceState.Disconnected;

    /// <summary>
    /// Gets a value indicating whether this interface is connected to the Vocom AP or not
    /// </summary>
    public bool IsConnectedToVocomAP => ConnectedVocomAP != null;

    /// <summary>
    /// Gets a value indicating whether this interface is connected to the preferred Vocom AP or not
    /// </summary>
    public bool IsConnectedToPreferredVocomAP => State == VapState.ConnectedToPreferredVocomAP;

    /// <summary>
    /// Sets the connected Vocom AccessPoint
    /// </summary>
    public void SetConnected(VocomAccessPoint connectedVocomAP)
    {
      // Passing null unlinks the access point, so State falls back to free or unavailable.
      ConnectedVocomAP = connectedVocomAP;
    }

    public override string ToString()
    {
      return string.Format(
        "Id: {0}, Description: <{1}>, InterfaceState: {2}, State: {3}, ConnectedProfileName: {4}, ConnectedVocomAP: <{5}>",
        Id, Description, InterfaceState, State, ConnectedProfileName, ConnectedVocomAP
      );
    }

    #region Equality & GetHashCode

    /// <summary>
    /// checks if supplied instance is equal to this instance
    /// </summary>
    /// <param name="other">the instance to check</param>
    /// <returns>true if supplied instance is equal to this instance</returns>
    public bool Equals(WlanInterfaceInfo other)
    {
      bool value = true;

      if (null == other)
      {
        return false;
      }

      if (ReferenceEquals(this, other))
      {
        return true;
      }

      // All fields are compared without stopping early; any single difference makes the result
      // false.
      value &= Equals(Id, other.Id);
      value &= Equals(Description, other.Description);
      value &= Equals(InterfaceState, other.InterfaceState);
      value &= Equals(ConnectedProfileName, other.ConnectedProfileName);
      value &= Equals(ConnectedVocomAP, other.ConnectedVocomAP);
      // State is derived from the fields already compared, but it also depends on IsPreferred of
      // the access point, which the access point's own equality may not cover.
      value &= Equals(State, other.State);

      return value;
    }

    /// <summary>
    /// checks if supplied instance is equal to this instance
    /// </summary>
    /// <param name="obj">the instance to check</param>
    /// <returns>true if supplied instance is equal to this instance</returns>
    public override bool Equals(object obj)
    {
      if (null == obj)
      {
        return false;
      }

      if (ReferenceEquals(this, obj))
      {
        return true;
      }

      var other = obj as WlanInterfaceInfo;
      return null != other && Equals(other);
    }

    /// <summary>
    /// This function returns a hash code of this instance
    /// </summary>
    /// <returns>the integer representation of this instance</returns>
    public override int GetHashCode()
    {
      // Overflow while multiplying is expected, and unchecked keeps it from throwing.
      unchecked
      {
        // Each field is folded in as hash * 397 XOR field hash, in the same order as Equals; a
        // null string or access point adds 0.
        var hashCode = Id.GetHashCode();
        hashCode = (hashCode*397) ^ (Description != null ? Description.GetHashCode() : 0);
        hashCode = (hashCode*397) ^ InterfaceState.GetHashCode();
        hashCode = (hashCode*397) ^ (ConnectedProfileName != null ? ConnectedProfileName.GetHashCode() : 0);
        hashCode = (hashCode*397) ^ (ConnectedVocomAP != null ? ConnectedVocomAP.GetHashCode() : 0);
        hashCode = (hashCode*397) ^ State.GetHashCode();
        return hashCode;
      }
    }

    #endregion
  }
}
