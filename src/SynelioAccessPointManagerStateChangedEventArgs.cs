using System;

namespace MimeRex.AccessPoints
{
  /// <summary>
  /// SynelioAccessPointManager State Changed event arguments
  /// </summary>
  public class SynelioAccessPointManagerStateChangedEventArgs : EventArgs
  {
    /// <summary>
    /// Carries the manager's state before and after a change, plus the preferred access point's
    /// serial before the change and the current preferred access point.
    /// </summary>
    public SynelioAccessPointManagerStateChangedEventArgs(
      VapState oldState, VapState newState, int oldPreferredSN, SynelioAccessPoint preferredSynelioAccessPoint
    )
    {
      OldState                      = oldState;
      NewState                      = newState;
      OldPreferredSynelioAccessPointSN = oldPreferredSN;
      PreferredSynelioAccessPoint       = preferredSynelioAccessPoint;
    }

    /// <summary>
    /// Gets the old State
    /// </summary>
    public VapState OldState { get; }
    
    /// <summary>
    /// Gets the new State
    /// </summary>
    public VapState NewState { get; }
    
    /// <summary>
    /// Gets the old preferred Synelio AccessPoint serial number
    /// </summary>
    public int OldPreferredSynelioAccessPointSN { get; }
    
    /// <summary>
    /// Gets the new preferred Synelio AccessPoint
    /// </summary>
    public SynelioAccessPoint PreferredSynelioAccessPoint { get; }

    public override string ToString()
    {
      // A missing preferred access point prints as "null" rather than an empty field, so a cleared
      // preference stays visible in logs.
      return string.Format(
        "OldState: {0}, NewState: {1}, OldPreferredSynelioAccessPointSN: {2}, PreferredSynelioAccessPoint: <{3}>",
        OldState, NewState, OldPreferredSynelioAccessPointSN,
        PreferredSynelioAccessPoint == null ? "null" : PreferredSynelioAccessPoint.ToString()
      );
    }
  }
}
