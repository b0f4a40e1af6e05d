namespace MimeRex.AccessPoints
{
  /// <summary>
  /// A wireless LAN interface states.
  /// </summary>
  public enum InterfaceState
  {
    /// <summary>
    /// The wireless LAN interface is not ready.
    /// </summary>
    NotReady = 0,

    /// <summary>
    /// The wireless LAN interface is connected to a network.
    /// </summary>
    Connected = 1,

    /// <summary>
    /// The wireless LAN interface is the first node in an ad hoc network. No peer has connected.
    /// </summary>
    AdHocNetworkFormed = 2,

    /// <summary>
    /// The wireless LAN interface is disconnecting from a network.
    /// </summary>
    Disconnecting = 3,

    /// <summary>
    /// The wireless LAN interface is not connected to any network.
    /// </summary>
    Disconnected = 4,

    /// <summary>
    /// The wireless LAN interface is attempting to associate with a network.
    /// </summary>
    Associating = 5,

    /// <summary>
    /// Auto configuration is discovering the settings for the network.
    /// </summary>
    Discovering = 6,

    /// <summary>
    /// The wireless LAN interface is being authenticated.
    /// </summary>
    Authenticating = 7,
  }
}
