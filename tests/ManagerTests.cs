/*
 * Drives VocomAccessPointManager through discovery passes, auto-connect, connect, disconnect,
 * profile deletion and suspension against the air file, checking its state, lists, events, the
 * registry values and the log lines. The tests change the air or the registry and then run a pass
 * of ProcessNetworksAndDiscoverVocoms before asserting on the lists and the state. The delegate
 * handed to the constructor lists the serial numbers of devices connected by other means.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MimeRex.AccessPoints;
using VocomInterface.Data;
using VocomInterface.Settings;
using Xunit;

namespace MimeRex.AccessPoints.Tests;

public class ManagerTests : AirTest {

    [Fact]
    public void Discovery_lists_devices_and_adapters_and_reports_each_new_device_once() {
        // Workshop has no device SSID, so only two devices are listed, and 7300002 is seen by
        // adapter B alone.
        Air(Ap(Std, "v2t7100001", 80), Ap(DoIp, "v2d7300002", 40, AdapterB), Ap("Workshop", "key", 90));
        var manager = new VocomAccessPointManager(() => new List<int>());
        var changes = new List<VocomAccessPointManagerStateChangedEventArgs>();
        var detected = new List<int>();
        manager.VocomAccessPointManagerStateChanged += (_, e) => changes.Add(e);
        manager.NewVocomAccessPointDetected += (_, e) => detected.Add(e.VocomAccessPoint.SerialNumber);

        manager.ProcessNetworksAndDiscoverVocoms();

        Assert.Equal(VapState.FreeInterface, manager.State);
        Assert.Equal(new[] { AdapterA, AdapterB }, manager.WlanInterfaces.Select(adapter => adapter.Id));
        Assert.Equal(new[] { 7100001, 7300002 }, manager.VocomAccessPoints.Select(ap => ap.SerialNumber));
        Assert.Equal(new[] { AdapterA, AdapterB }, Find(manager, 7100001).DetectedByInterfaces);
        Assert.Equal(new[] { AdapterB }, Find(manager, 7300002).DetectedByInterfaces);
        Assert.Equal(Variant.DoIp, Find(manager, 7300002).Variant);
        var change = Assert.Single(changes);
        // The first pass moves the state from NoAvailableInterface to FreeInterface, which is the
        // only state event of the test.
        Assert.Equal((VapState.NoAvailableInterface, VapState.FreeInterface), (change.OldState, change.NewState));
        // Detection events come in a different order from the list, 7300002 first.
        Assert.Equal(new[] { 7300002, 7100001 }, detected);

        // A quality change on 7100001 is no new detection, so only 7100003 is reported; the state
        // stays FreeInterface, so no second state event is raised.
        Air(Ap(Std, "v2t7100001", 70), Ap(DoIp, "v2d7300002", 40, AdapterB), Ap("Vocom2T_7100003", "v2t7100003", 60));
        detected.Clear();
        manager.ProcessNetworksAndDiscoverVocoms();

        Assert.Equal(new[] { 7100003 }, detected);
        Assert.Single(changes);
    }

    [Fact]
    public void Discovery_dismisses_only_devices_connected_by_other_means() {
        Air(Ap(Std, "v2t7100001", 80), Ap(DoIp, "v2d7300002", 40));

        // 7100001 is reported as connected by other means and is left out; the constructor without
        // a source lists both devices.
        var manager = new VocomAccessPointManager(() => new List<int> { 7100001 });
        manager.ProcessNetworksAndDiscoverVocoms();
        var withoutSource = new VocomAccessPointManager();
        withoutSource.ProcessNetworksAndDiscoverVocoms();

        Assert.Equal(new[] { 7300002 }, manager.VocomAccessPoints.Select(ap => ap.SerialNumber));
        Assert.Equal(new[] { 7100001, 7300002 }, withoutSource.VocomAccessPoints.Select(ap => ap.SerialNumber));
        Assert.Equal(VapState.FreeInterface, withoutSource.State);
    }

    [Fact]
    public async Task AutoConnect_connects_the_preferred_device_with_its_derived_passphrase() {
        Air(Ap(Std, "v2t7100001", 80), Ap(DoIp, "v2d7300002", 40));
        // With only a serial number set, the passphrase is derived from it as v2d7300002, which
        // the air accepts.
        Vocom2Registry.PreferredDevice = new PreferredDevice(7300002, null, null);
        var manager = new VocomAccessPointManager(() => new List<int>());
        var detected = new List<int>();
        manager.NewVocomAccessPointDetected += (_, e) => detected.Add(e.VocomAccessPoint.SerialNumber);
        manager.ProcessNetworksAndDiscoverVocoms();

        Assert.True(await manager.AutoConnectPreferredVocom());
        manager.ProcessNetworksAndDiscoverVocoms();

        Assert.Equal(VapState.ConnectedToPreferredVocomAP, manager.State);
        var preferred = Assert.Single(manager.VocomAccessPoints, ap => ap.IsPreferred);
        // Both adapters see 7300002; the test expects the connection on adapter A and A stored as
        // the registry's preferred adapter.
        Assert.Equal((7300002, AdapterA), (preferred.SerialNumber, preferred.ConnectedInterface));
        Assert.Equal(AdapterA, Vocom2Registry.PreferredWiFiAdapter);
        Assert.False(Find(manager, 7100001).IsConnected);
        // The preferred device was set before the first pass, and in this case the test expects no
        // detection event for any device.
        Assert.Empty(detected);
        // With the preferred device already connected, a second call gives false.
        Assert.False(await manager.AutoConnectPreferredVocom());
    }

    /// <summary>
    /// One case uses a protected SSID, the other the default SSID with a password of its own; the
    /// air accepts only the stored password.
    /// </summary>
    [Theory]
    [InlineData("Vocom2-7100001")]
    [InlineData(Std)]
    public async Task AutoConnect_connects_a_protected_or_red_unprotected_device_with_its_stored_password(string ssid) {
        Air(Ap(ssid, "stored-secret", 80));
        Vocom2Registry.PreferredDevice = new PreferredDevice(7100001, ssid, "stored-secret");
        var manager = Discover();

        Assert.True(await manager.AutoConnectPreferredVocom());
        manager.ProcessNetworksAndDiscoverVocoms();

        Assert.Equal(VapState.ConnectedToPreferredVocomAP, manager.State);
        // The serial number is found even behind the protected SSID, and the listed SSID is the
        // one broadcast.
        Assert.Equal(ssid, Find(manager, 7100001).Ssid);
    }

    [Fact]
    public async Task AutoConnect_gives_false_out_of_range_on_a_wrong_passphrase_and_without_a_free_adapter() {
        // The air holds 7100001 with a passphrase that does not match, and no 7300002 at all, so
        // the first call finds its device out of range.
        Air(Ap(Std, "not-the-passphrase", 80));
        Vocom2Registry.PreferredDevice = new PreferredDevice(7300002, null, null);
        var manager = Discover();
        Assert.False(await manager.AutoConnectPreferredVocom());

        Vocom2Registry.PreferredDevice = new PreferredDevice(7100001, null, null);
        manager.ProcessNetworksAndDiscoverVocoms();
        // 7100001 is in range, but its derived passphrase v2t7100001 is refused, so nothing
        // connects and the state stays FreeInterface.
        Assert.False(await manager.AutoConnectPreferredVocom());
        manager.ProcessNetworksAndDiscoverVocoms();
        Assert.Equal(VapState.FreeInterface, manager.State);

        // Turning auto-connect off suspends the manager, and a suspended manager does not
        // auto-connect.
        Vocom2Registry.IsAutoConnectEnabled = false;
        Assert.True(manager.IsSuspended);
        Assert.False(await manager.AutoConnectPreferredVocom());
    }

    [Fact]
    public async Task State_with_a_preferred_device_ranks_a_free_adapter_above_another_devices_connection() {
        Air(Ap(Std, "v2t7100001", 80), Ap(DoIp, "v2d7300002", 40, AdapterB));
        IVocomAccessPointManagerBase manager = Discover();
        var vocomManager = (VocomAccessPointManager)manager;
        // Only adapter B sees 7300002, so connecting it there leaves A as the only free adapter.
        Assert.True(await manager.ConnectAsync(Find(vocomManager, 7300002), AdapterB));

        Vocom2Registry.PreferredDevice = new PreferredDevice(7100001, null, null);
        vocomManager.ProcessNetworksAndDiscoverVocoms();
        // For preferred 7100001 a free adapter ranks above B's connection to another device: the
        // state is FreeInterface and A becomes the preferred adapter.
        Assert.Equal((VapState.FreeInterface, AdapterA), (vocomManager.State, vocomManager.PreferredWiFiAdapter));

        Assert.True(await manager.ConnectAsync(Find(vocomManager, 7100001), AdapterA));
        Vocom2Registry.PreferredDevice = new PreferredDevice(7100009, null, null);
        vocomManager.ProcessNetworksAndDiscoverVocoms();
        // The preferred 7100009 is not in range, so A's connection to 7100001 counts as a
        // connection to some other device.
        Assert.Equal(VapState.ConnectedToVocomAP, vocomManager.State);

        Air();
        vocomManager.ProcessNetworksAndDiscoverVocoms();
        // With no adapters left in the air the state drops to NoAvailableInterface and the
        // registry's preferred adapter is cleared.
        Assert.Equal((VapState.NoAvailableInterface, Guid.Empty), (vocomManager.State, Vocom2Registry.PreferredWiFiAdapter));
    }

    [Fact]
    public async Task ConnectAsync_and_DisconnectAsync_keep_or_delete_the_profile() {
        Air(Ap(Std, "v2t7100001", 80));
        var vocomManager = Discover();
        IVocomAccessPointManagerBase manager = vocomManager;
        var ap = Find(vocomManager, 7100001);

        // A null access point and the Guid.Empty adapter are refused, while disconnecting a device
        // that is not connected still gives true.
        Assert.False(await manager.ConnectAsync(null!, AdapterA));
        Assert.False(await manager.ConnectAsync(ap, Guid.Empty));
        Assert.True(await manager.DisconnectAsync(ap));
        Assert.False(await manager.DisconnectAsync(null!));

        Assert.True(await manager.ConnectAsync(ap, AdapterB));
        vocomManager.ProcessNetworksAndDiscoverVocoms();
        Assert.Equal(VapState.ConnectedToVocomAP, vocomManager.State);
        Assert.True(await manager.DisconnectAsync(Find(vocomManager, 7100001)));
        vocomManager.ProcessNetworksAndDiscoverVocoms();
        Assert.Equal(VapState.FreeInterface, vocomManager.State);
        // A plain disconnect keeps the profile, which is named after the SSID, so it can still be
        // deleted here.
        Assert.True(manager.DeleteProfile(AdapterB, Std));

        Assert.True(await manager.ConnectAsync(ap, AdapterB));
        vocomManager.ProcessNetworksAndDiscoverVocoms();
        // With deleteProfile the profile goes along with the connection, so nothing is left to
        // delete afterwards.
        Assert.True(await manager.DisconnectAsync(Find(vocomManager, 7100001), deleteProfile: true));
        Assert.False(manager.DeleteProfile(AdapterB, Std));
    }

    [Fact]
    public async Task SafeDisconnectAsync_disconnects_the_preferred_device() {
        Air(Ap(Std, "v2t7100001", 80));
        var preferredDevice = new PreferredDevice(7100001, null, null);
        Vocom2Registry.PreferredDevice = preferredDevice;
        Action? duringRefresh = null;
        // The source delegate lets the test start a discovery pass while the manager refreshes its
        // lists.
        var vocomManager = new VocomAccessPointManager(() => { duringRefresh?.Invoke(); return new List<int>(); });
        IVocomAccessPointManagerBase manager = vocomManager;
        vocomManager.ProcessNetworksAndDiscoverVocoms();
        Assert.True(await vocomManager.AutoConnectPreferredVocom());

        // With the empty device the call gives true, but the preferred device stays connected.
        Assert.True(await manager.SafeDisconnectAsync(PreferredDevice.Empty));
        Assert.True(VocomAccessPointList.IsPreferredDeviceConnected(preferredDevice));
        // A discovery pass started while the lists are refreshed waits for the refresh to end.
        Task discovery = Task.CompletedTask;
        // Starts true, so the assertion fails if the callback never runs.
        bool discoveryRanMeanwhile = true;
        duringRefresh = () => {
            // Cleared first, so the discovery pass it starts does not call it again.
            duringRefresh = null;
            discovery = Task.Run(vocomManager.ProcessNetworksAndDiscoverVocoms);
            // Waits 300 ms; a pass finishing within them would not have been held back by the
            // refresh.
            discoveryRanMeanwhile = discovery.Wait(300);
        };
        Assert.True(await manager.SafeDisconnectAsync(preferredDevice, deleteProfile: true));
        // The background pass is awaited so that it ends before this test does and before the next
        // test resets the process-wide settings.
        await discovery;
        Assert.False(discoveryRanMeanwhile);

        Assert.False(VocomAccessPointList.IsPreferredDeviceConnected(preferredDevice));
        Assert.False(manager.DeleteProfile(AdapterA, Std));
        // With auto-connect off the manager is suspended and the call gives false.
        Vocom2Registry.IsAutoConnectEnabled = false;
        Assert.False(await manager.SafeDisconnectAsync(preferredDevice));
    }

    [Fact]
    public async Task DeleteProfile_overloads_give_true_only_where_a_profile_was_removed() {
        Air(Ap(Std, "v2t7100001", 80));
        var vocomManager = Discover();
        IVocomAccessPointManagerBase manager = vocomManager;
        var ap = Find(vocomManager, 7100001);
        Assert.True(await manager.ConnectAsync(ap, AdapterA));
        // Connecting on both adapters leaves a profile named Std on each of them.
        Assert.True(await manager.ConnectAsync(ap, AdapterB));

        Assert.True(manager.DeleteProfile(ap, AdapterB));
        Assert.False(manager.DeleteProfile(ap, AdapterB));
        Assert.False(manager.DeleteProfile(AdapterA, "Workshop"));
        // The overload without an adapter gives true while a Std profile is left, here the one on
        // adapter A, and false once none is left.
        Assert.True(manager.DeleteProfile(Std));
        Assert.False(manager.DeleteProfile(Std));
    }

    [Fact]
    public void Suspend_follows_auto_connect_and_signals_NoAvailableInterface_once() {
        Air(Ap(Std, "v2t7100001", 80));
        var manager = Discover();
        var changes = new List<VocomAccessPointManagerStateChangedEventArgs>();
        manager.VocomAccessPointManagerStateChanged += (_, e) => changes.Add(e);
        Assert.True(VocomAccessPointManager.IsAvailable);
        Assert.False(manager.IsSuspended);

        Vocom2Registry.IsAutoConnectEnabled = false;

        Assert.False(VocomAccessPointManager.IsAvailable);
        Assert.True(manager.IsSuspended);
        // Read twice, because the second read must not raise another state event.
        Assert.True(manager.IsSuspended);
        var change = Assert.Single(changes);
        Assert.Equal((VapState.FreeInterface, VapState.NoAvailableInterface), (change.OldState, change.NewState));
        // Suspending also clears the manager's preferred adapter.
        Assert.Equal(Guid.Empty, manager.PreferredWiFiAdapter);
        Assert.Contains(Log.Lines, line => line.Message == "VAP SUSPEND...");

        Vocom2Registry.IsAutoConnectEnabled = true;
        Assert.False(manager.IsSuspended);
        Assert.Contains(Log.Lines, line => line.Message == "VAP RESUME...");
    }

    [Fact]
    public async Task Scan_then_discovery_sees_a_device_that_came_into_range() {
        Air(Ap(Std, "v2t7100001", 80));
        var manager = Discover();

        Air(Ap(Std, "v2t7100001", 80), Ap(DoIp, "v2d7300002", 40));
        // The device that came into range is listed after a scan and the next pass.
        await manager.ScanForNetworksAsync();
        manager.ProcessNetworksAndDiscoverVocoms();

        Assert.Equal(new[] { 7100001, 7300002 }, manager.VocomAccessPoints.Select(ap => ap.SerialNumber));
    }

    [Fact]
    public void Logger_hands_the_callers_member_name_to_the_log() {
        IVocomAccessPointManagerBase manager = Discover();

        manager.DeleteProfile(AdapterA, "Workshop");

        // The failed delete logs a warning, and the caller name handed to the log is the member
        // that logged, DeleteProfile.
        Assert.Contains(Log.Lines, line => line == ("Warning", $"VAP DELETE: Workshop <{AdapterA}> FAILED!", "DeleteProfile"));
    }
}
