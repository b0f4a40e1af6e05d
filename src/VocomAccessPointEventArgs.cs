/*
 * Carries a single access point to event handlers; ToString wraps it in angle brackets for
 * logging.
 */
using System;

namespace MimeRex.AccessPoints;

public class VocomAccessPointEventArgs : EventArgs {

    public VocomAccessPointEventArgs(VocomAccessPoint vocomAccessPoint) {
        VocomAccessPoint = vocomAccessPoint;
    }

    public VocomAccessPoint VocomAccessPoint { get; }

    public override string ToString() => $"VocomAccessPoint: <{VocomAccessPoint}>";
}
