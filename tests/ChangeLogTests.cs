/*
 * Checks the change texts that ChangesToString gives for preferred devices, access points,
 * adapters and lists of them. Equal values give null, and a change is written as old => new, with
 * <empty> or <null> for a missing side. Lists are split into REMOVED, CHANGED and ADDED lines, and
 * a CHANGED line names the entry by its serial number or adapter id. The password is only ever
 * reported as set, not set or changed.
 */
using System;
using System.Threading.Tasks;
using MimeRex.AccessPoints;
using VocomInterface.Data;
using Xunit;

namespace MimeRex.AccessPoints.Tests;

public class ChangeLogTests : AirTest {

    [Fact]
    public void PreferredDevice_changes_never_print_the_password() {
        var device = new PreferredDevice(7100001, Std, null);
        var withPassword = device with { Password = "secret" };

        Assert.Null(PreferredDevice.Empty.ChangesToString(PreferredDevice.Empty));
        Assert.Null(withPassword.ChangesToString(withPassword));
        Assert.Equal($"<empty> => <SerialNumber: 7100001, Ssid: {Std}>", PreferredDevice.Empty.ChangesToString(withPassword));
        Assert.Equal($"<SerialNumber: 7100001, Ssid: {Std}> => <empty>", withPassword.ChangesToString(PreferredDevice.Empty));
        // Only the password differs, yet its value stays out of the text: no value to a value
        // shows as <NOT SET> => <SET>, and one value to another as <CHANGED>.
        Assert.Equal("Password: <NOT SET> => <SET>", device.ChangesToString(withPassword));
        Assert.Equal("Password: <CHANGED>", withPassword.ChangesToString(withPassword with { Password = "other" }));
        Assert.Equal($"SerialNumber: 7100001 => 7300002, Ssid: <{Std}> => <{DoIp}>", device.ChangesToString(new PreferredDevice(7300002, DoIp, null)));
    }

    [Fact]
    public async Task Access_point_and_adapter_changes_list_removed_changed_and_added() {
        Air(Ap(Std, "v2t7100001", 80), Ap(DoIp, "v2d7300002", 40));
        // before keeps the lists of the first pass, taken before the connect, so its 7100001 entry
        // has no connected interface.
        var before = Discover();
        IVocomAccessPointManagerBase manager = before;
        Assert.True(await manager.ConnectAsync(Find(before, 7100001), AdapterA));
        // The second air drops 7300002 and brings 7100003, so the list diff below has one line of
        // each kind.
        Air(Ap(Std, "v2t7100001", 80), Ap("Vocom2T_7100003", "v2t7100003", 60));
        var after = Discover();
        var apBefore = Find(before, 7100001);
        var apAfter = Find(after, 7100001);

        Assert.Null(apBefore.ChangesToString(apBefore));
        Assert.Equal($"<null> => <{apAfter}>", ((VocomAccessPoint?)null).ChangesToString(apAfter));
        Assert.Equal($"ConnectedInterface: <empty> => <{AdapterA}>", apBefore.ChangesToString(apAfter));
        Assert.Equal(
            $"VAP REMOVED <{Find(before, 7300002)}>{Environment.NewLine}" +
            $"VAP CHANGED <SerialNumber: 7100001, ConnectedInterface: <empty> => <{AdapterA}>>{Environment.NewLine}" +
            $"VAP ADDED <{Find(after, 7100003)}>",
            before.VocomAccessPoints.ChangesToString(after.VocomAccessPoints));

        var adapterBefore = before.WlanInterfaces[0];
        var adapterAfter = after.WlanInterfaces[0];
        // Adapter A went from free to carrying the Std profile, which is named after its SSID, so
        // four fields change in one line.
        Assert.Equal(
            "InterfaceState: Disconnected => Connected, State: FreeInterface => ConnectedToVocomAP, " +
            $"ConnectedProfileName: <null> => <{Std}>, ConnectedVocomAP: <null> => <{apAfter}>",
            adapterBefore.ChangesToString(adapterAfter));
        Assert.Equal($"<{adapterAfter}> => <null>", adapterAfter.ChangesToString(null));
        // The removed adapter B is listed before the changed adapter A, and the CHANGED line names
        // A by its Id.
        Assert.Equal(
            $"VAP INTERFACE REMOVED <{before.WlanInterfaces[1]}>{Environment.NewLine}" +
            $"VAP INTERFACE CHANGED <Id: {AdapterA}, {adapterBefore.ChangesToString(adapterAfter)}>",
            before.WlanInterfaces.ChangesToString(new[] { adapterAfter }));
        Assert.Equal($"VAP INTERFACE ADDED <{adapterAfter}>", Array.Empty<WlanInterfaceInfo>().ChangesToString(new[] { adapterAfter }));
    }
}
