using System;

namespace MimeRex.AccessPoints
{
  /// <summary>
  /// VocomAccessPointManager State Changed event arguments
  /// </summary>
  public class VocomAccessPointManagerStateChangedEventArgs : EventArgs
  {
    /// <summary>
    /// Carries the manager's state before and after a change, plus the preferred access point's
    /// serial before the change and the current preferred access point.
    /// </summary>
    public VocomAccessPointManagerStateChangedEventArgs(
      VapState oldState, VapState newState, int oldPreferredSN, VocomAccessPoint preferredVocomAccessPoint
    )
    {
      OldState                      = oldState;
      NewState                      = newState;
      OldPreferredVocomAccessPointSN = oldPreferredSN;
      PreferredVocomAccessPoint       = preferredVocomAccessPoint;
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
    /// Gets the old preferred Vocom AccessPoint serial number
    /// </summary>
    public int OldPreferredVocomAccessPointSN { get; }
    
    /// <summary>
    /// Gets the new preferred Vocom AccessPoint
    /// </summary>
    public VocomAccessPoint PreferredVocomAccessPoint { get; }

    public override string ToString()
    {
      // A missing preferred access point prints as "null" rather than an empty field, so a cleared
      // preference stays visible in logs.
      return string.Format(
        "OldState: {0}, NewState: {1}, OldPreferredVocomAccessPointSN: {2}, PreferredVocomAccessPoint: <{3}>",
        OldState, NewState, OldPreferredVocomAccessPointSN,
        PreferredVocomAccessPoint == null ? "null" : PreferredVocomAccessPoint.ToString()
      );
    }
  }
}
