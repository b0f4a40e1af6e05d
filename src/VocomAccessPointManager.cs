/*
 * Tracks Wi-Fi adapters and nearby Vocom access points through the ManagedNativeWifi wrapper,
 * derives a manager state from them and reports changes and newly seen access points through two
 * events. A discovery pass (ProcessNetworksAndDiscoverVocoms) rebuilds the interface and
 * access-point lists, then ComputeVapState picks a state and records the chosen adapter in the
 * registry. AutoConnectPreferredVocom works only from the FreeInterface state and tries the
 * preferred access point on free adapters through ConnectAsync, which writes a profile, waits for
 * the network to appear and connects. Disconnect and profile deletion are explicit interface
 * members, and profile writes and deletes run inside a global profile lock. The lists, State,
 * preferred serial number and serial cache are read and written under dataLock, and the
 * IsSuspended getter has side effects because it can reset the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ManagedNativeWifi;

using VocomInterface.Data;
using VocomInterface.Extensions;
using VocomInterface.Logging;
using VocomInterface.Settings;

namespace MimeRex.AccessPoints
{
    /// <summary>
    /// This class is all about the details.
    /// </summary>
    public class VocomAccessPointManager : IVocomAccessPointManagerBase
    {
        #region Event

        /// <summary>
        /// The state of the access point manager changed.
        /// No details coded: old stata, new state, preferred SN.
        /// </summary>
        public event EventHandler<VocomAccessPointManagerStateChangedEventArgs> VocomAccessPointManagerStateChanged;
        /// <summary>
        /// Packs the old state, the new state, the old preferred serial number and the current
        /// preferred access point (null if none is listed) into the args, logs them and raises the
        /// event. Both callers hold dataLock at this point, so handlers run synchronously under
        /// that lock.
        /// </summary>
        private void NotifyVocomAccessPointManagerStateChanged(VapState oldState, VapState newState, int oldPreferredSN, VocomAccessPoint preferredVocomAccessPoint)
        {
            VocomAccessPointManagerStateChangedEventArgs e = new VocomAccessPointManagerStateChangedEventArgs(oldState, newState, oldPreferredSN, preferredVocomAccessPoint);
            Logger.Debug($"VAP STATE CHANGED: <{e}>", nameof(NotifyVocomAccessPointManagerStateChanged));
            VocomAccessPointManagerStateChanged?.Invoke(this, e);
        }

        /// <summary>
        /// A Vocom access point according to SSID and passphrase is detected and connectable.
        /// </summary>
        public event EventHandler<VocomAccessPointEventArgs> NewVocomAccessPointDetected;
        /// <summary>
        /// Raises NewVocomAccessPointDetected for one access point. It is reached only from
        /// FireSortedNewVocomAccessPointDetectedEvent, inside dataLock.
        /// </summary>
        private void NotifyNewVocomAccessPointDetected(VocomAccessPoint ap)
        {
            VocomAccessPointEventArgs e = new VocomAccessPointEventArgs(ap);
            Logger.Debug($"VAP DETECTED: <{e}>", nameof(NotifyNewVocomAccessPointDetected));
            NewVocomAccessPointDetected?.Invoke(this, e);
        }

        #endregion

        /// <summary>
        /// Set only by the constructor and may be null. In that case the second discovery pass
        /// dismisses no network.
        /// </summary>
        private readonly Func<IList<int>> getConnectedSerialNumbers;
        /// <summary>
        /// Guards the lists, State, PreferredDeviceSerialNumber, the serial cache and the two flags
        /// below. Monitor locks are reentrant, so nested locks on one thread do not block.
        /// </summary>
        private readonly object dataLock = new object();
        /// <summary>
        /// Serial numbers of the access points listed at the last state or preferred-serial change.
        /// It is handed to every VocomAccessPoint built during discovery, refilled on each such
        /// change and emptied by Suspend.
        /// </summary>
        private readonly List<int> knownAccessPointCache = new List<int>();
        /// <summary>
        /// Set under dataLock once AutoConnectPreferredVocom commits to connecting, and cleared in
        /// its finally block. While it is true, further auto-connect calls return false at once.
        /// </summary>
        private bool isConnecting;
        /// <summary>
        /// Last observed value of "auto-connect disabled", so the IsSuspended getter acts only on
        /// transitions. A discovery pass resets it to false.
        /// </summary>
        private bool isSuspended;

        /// <summary>
        /// Gets the ID of the last used WiFi adapter (or Guid.Empty).
        /// </summary>
        public Guid PreferredWiFiAdapter { get; private set; } = Vocom2Registry.PreferredWiFiAdapter;

        /// <summary>
        /// Gets the list of detected WLAN interfaces.
        /// </summary>
        public IList<WlanInterfaceInfo> WlanInterfaces { get; private set; } = new WlanInterfaceInfo[0];

        /// <summary>
        /// Gets the list of detected VOCOM access points.
        /// </summary>
        public IList<VocomAccessPoint> VocomAccessPoints { get; private set; } = new VocomAccessPoint[0];

        /// <summary>
        /// Gets the state of the VocomAccessPointManager.
        /// </summary>
        public VapState State { get; private set; }

        /// <summary>
        /// Gets the preferred Vocom serial number (or 0).
        /// </summary>
        public int PreferredDeviceSerialNumber { get; private set; }

        /// <summary>
        /// Value indicating whether preferred vocom AP info is set.
        /// Also used in logging - not set means version which is not supporting this feature.
        /// </summary>
        public bool IsPreferredVocomAccessPointSet { get; private set; }


        // Constructor for tests.
        public VocomAccessPointManager(Func<IList<int>> getConnectedSerialNumbers = null)
        {
            // Null is allowed and is the default.
            this.getConnectedSerialNumbers = getConnectedSerialNumbers;
        }

        /// <summary>
        /// Gets a value indicating whether the VocomAccessPointManager is available.
        /// </summary>
        public static bool IsAvailable => VocomAccessPointHelper.IsWlanApiAvailable && Vocom2Registry.IsAutoConnectEnabled;

        /// <summary>
        /// Gets a value indicating whether the VocomAccessPointManager is suspended.
        /// </summary>
        public bool IsSuspended
        {
            // When the WLAN API is missing, reports suspended without touching any state.
            // Otherwise it compares the registry flag with the last seen value and calls Suspend
            // only on a change to disabled. Reading this property can therefore fire the
            // state-changed event.
            get
            {
                if (!VocomAccessPointHelper.IsWlanApiAvailable)
                {
                    return true;
                }
                lock (dataLock)
                {
                    // True means auto-connect is switched off in the registry.
                    bool flag = !Vocom2Registry.IsAutoConnectEnabled;
                    if (isSuspended != flag)
                    {
                        isSuspended = flag;
                        if (flag)
                        {
                            Logger.Debug("VAP SUSPEND...", nameof(IsSuspended));
                            // Suspend takes dataLock again on the same thread, which the reentrant
                            // lock permits. Example: discovery sets isSuspended to false, the
                            // registry flag is off, so the next read runs Suspend once and later
                            // reads do nothing.
                            Suspend();
                        }
                        else
                        {
                            Logger.Debug("VAP RESUME...", nameof(IsSuspended));
                        }
                    }
                    // Returns the registry-derived value whether or not it changed.
                    return flag;
                }
            }
        }

        /// <summary>
        /// Scans for available networks. This operation is limited to 5 seconds.
        /// </summary>
        public async Task ScanForNetworksAsync()
        {
            if (Logger.IsActive(LogLevel.Detail))
            {
                Logger.Debug("VAP SCANNING...", nameof(ScanForNetworksAsync));
            }
            // TickCount is in milliseconds. The int subtraction wraps, so the difference stays
            // correct across the counter's wrap for any duration under about 24.8 days.
            int nStart = Environment.TickCount;
            // The 5000 ms timeout is passed to the native scan, and the wrapped task is awaited
            // before the elapsed time is taken.
            await VocomAccessPointHelper.SafeInvokeNativeWifi(NativeWifi.ScanNetworksAsync(TimeSpan.FromMilliseconds(5000.0)));
            int nDelta = Environment.TickCount - nStart;
            if (Logger.IsActive(LogLevel.Detail))
            {
                Logger.Debug($"VAP SCANNING finished after {nDelta} ms", nameof(ScanForNetworksAsync));
            }
        }

        /// <summary>
        /// Clears only the in-memory adapter preference; the registry value is left as it is. The
        /// lists and PreferredDeviceSerialNumber stay unchanged, so the event carries the same
        /// serial number as before. It moves to NoAvailableInterface and notifies only if the state
        /// is not already that.
        /// </summary>
        private void Suspend()
        {
            lock (dataLock)
            {
                PreferredWiFiAdapter = Guid.Empty;
                knownAccessPointCache.Clear();
                VapState oldState = State;
                int oldPreferredSN = PreferredDeviceSerialNumber;
                if (oldState != VapState.NoAvailableInterface)
                {
                    State = VapState.NoAvailableInterface;
                    NotifyVocomAccessPointManagerStateChanged(oldState, State, oldPreferredSN, VocomAccessPoints.FirstOrDefault((VocomAccessPoint ap) => ap.IsPreferred));
                }
            }
        }

        /// <summary>
        /// Enumerates all visible networks and lists all VOCOM access points according to SSID and protected passphrase.
        /// </summary>
        public void ProcessNetworksAndDiscoverVocoms()
        {
            // The whole pass runs under dataLock, so other members never see new lists paired with
            // an old State.
            lock (dataLock)
            {
                // Marks the manager active, so the next IsSuspended read with auto-connect
                // disabled runs Suspend again.
                isSuspended = false;
                // The registry is read once, and this one snapshot drives the SSID filter, the
                // state computation and the serial comparison.
                PreferredDevice preferredDevice = Vocom2Registry.PreferredDevice;
                IsPreferredVocomAccessPointSet = preferredDevice.IsSet;
                if (Logger.IsActive(LogLevel.Detail))
                {
                    Logger.Debug("VAP DISCOVERING...", nameof(ProcessNetworksAndDiscoverVocoms));
                }
                int tickCountStart = Environment.TickCount;
                // Must precede ComputeVapState, which reads the WlanInterfaces list set by this
                // call.
                UpdateInterfaceAndVocomLists(preferredDevice);
                int tickCountDelta = Environment.TickCount - tickCountStart;
                if (Logger.IsActive(LogLevel.Detail))
                {
                    Logger.Debug($"VAP DISCOVERING finished after {tickCountDelta} ms", nameof(ProcessNetworksAndDiscoverVocoms));
                }
                VapState vapState = ComputeVapState(preferredDevice);
                // Fires when either the state or the preferred serial changed. Example: the state
                // stays FreeInterface but the preferred serial goes from 0 to 1234, so the event
                // is raised with oldPreferredSN 0.
                bool isForceFiring = State != vapState || PreferredDeviceSerialNumber != preferredDevice.SerialNumber;
                if (isForceFiring)
                {
                    VapState oldState = State;
                    int oldPreferredSN = PreferredDeviceSerialNumber;
                    State = vapState;
                    PreferredDeviceSerialNumber = preferredDevice.SerialNumber;
                    // The cache is rebuilt from the current list only on a change, after this
                    // pass's access points were already built against the previous cache contents.
                    knownAccessPointCache.Clear();
                    foreach (VocomAccessPoint item in VocomAccessPoints)
                    {
                        knownAccessPointCache.Add(item.SerialNumber);
                    }
                    NotifyVocomAccessPointManagerStateChanged(oldState, vapState, oldPreferredSN, VocomAccessPoints.FirstOrDefault((VocomAccessPoint ap) => ap.IsPreferred));
                }
                // New-access-point events are raised only when no preferred device is set and a
                // free adapter exists. After a state change every listed access point is
                // announced; otherwise only those whose FirstTime is true.
                if (preferredDevice.IsEmpty && vapState == VapState.FreeInterface)
                {
                    if (isForceFiring)
                    {
                        FireSortedNewVocomAccessPointDetectedEvent(VocomAccessPoints);
                    }
                    else
                    {
                        FireSortedNewVocomAccessPointDetectedEvent(VocomAccessPoints.Where((VocomAccessPoint item) => item.FirstTime));
                    }
                }
            }
        }

        private void FireSortedNewVocomAccessPointDetectedEvent(IEnumerable<VocomAccessPoint> vocomAccessPoints)
        {
            // OrderBy is ascending and stable, so handlers receive the weakest signal first and
            // the strongest last.
            foreach (VocomAccessPoint ap in vocomAccessPoints.OrderBy((VocomAccessPoint item) => item.SignalQuality))
            {
                NotifyNewVocomAccessPointDetected(ap);
            }
        }

        /// <summary>
        /// Builds fresh arrays and assigns both properties only at the end. Both callers hold
        /// dataLock.
        /// </summary>
        private void UpdateInterfaceAndVocomLists(PreferredDevice preferredDevice)
        {
            List<VocomAccessPoint> vocomAPs = new List<VocomAccessPoint>();
            // Native Wifi API (wlanAPI) Functions or Definitions
            // http://msdn.microsoft.com/en-us/library/ms706556%28v=vs.85%29.aspx
            WlanInterfaceInfo[] interfaces = Array.Empty<WlanInterfaceInfo>();
            // Interfaces in the NotReady state are dropped and the rest are sorted by Description.
            // If the delegate leaves the variable unassigned, the initial empty array remains.
            VocomAccessPointHelper.SafeInvokeNativeWifi(delegate
            {
                interfaces =
                    (from item in NativeWifi.EnumerateInterfaceConnections()
                     where item.State != ManagedNativeWifi.InterfaceState.NotReady
                     orderby item.Description
                     select item).ConvertEach((InterfaceConnectionInfo interfaceInfo) => new WlanInterfaceInfo(interfaceInfo)).ToArray();
            });
            // Keeps only infrastructure networks whose SSID passes IsVocomApSsid for this
            // preferred device.
            AvailableNetworkPack[] networks = Array.Empty<AvailableNetworkPack>();
            VocomAccessPointHelper.SafeInvokeNativeWifi(delegate
            {
                networks = (from item in NativeWifi.EnumerateAvailableNetworks()
                            where item.BssType == BssType.Infrastructure && item.Ssid.IsVocomApSsid(preferredDevice)
                            select item).ToArray();
            });
            // First pass: for each interface that has a connected profile, a matching network
            // (same profile name, Vocom SSID) becomes an access point bound to that interface's
            // Id, and the interface is marked as connected to it.
            foreach (WlanInterfaceInfo interfaceItem in from item in interfaces
                                                         where !string.IsNullOrEmpty(item.ConnectedProfileName)
                                                         select item)
            {
                AvailableNetworkPack availableNetwork = networks.FirstOrDefault((AvailableNetworkPack item) => item.ProfileName == interfaceItem.ConnectedProfileName && item.Ssid.IsVocomApSsid(preferredDevice));
                if (availableNetwork != null)
                {
                    VocomAccessPoint vocomAP = new VocomAccessPoint(availableNetwork, knownAccessPointCache, preferredDevice, interfaceItem.Id, networks);
                    vocomAPs.Add(vocomAP);
                    interfaceItem.SetConnected(vocomAP);
                }
            }
            IList<int> connectedSerialNumbers = getConnectedSerialNumbers?.Invoke();
            // Second pass: networks without a saved profile whose SSID is not already listed. When
            // no serial-number source is given, connectedSerialNumbers is null and every such
            // network is kept. Otherwise a network is kept only when its serial number is not in
            // the returned list.
            foreach (AvailableNetworkPack availableNetwork in from item in networks
                                                               where string.IsNullOrEmpty(item.ProfileName) && vocomAPs.All((VocomAccessPoint ap) => ap.Ssid != item.Ssid.ToString())
                                                               select item)
            {
                // The serial number is derived from the SSID and the preferred device. Networks
                // whose serial is in the returned list are logged and left out.
                if (connectedSerialNumbers == null || !connectedSerialNumbers.Contains(VocomAccessPointHelper.GetDeviceSerialNumber(availableNetwork.Ssid.ToString(), preferredDevice)))
                {
                    // Guid.Empty records that no adapter is connected to this access point.
                    // Networks that have a profile but no connected interface are added by neither
                    // pass.
                    vocomAPs.Add(new VocomAccessPoint(availableNetwork, knownAccessPointCache, preferredDevice, Guid.Empty, networks));
                }
                else
                {
                    Logger.Debug($"Dismissed {availableNetwork.Ssid}", nameof(UpdateInterfaceAndVocomLists));
                }
            }
            // The diff is computed only at Verbose level and compares the previous lists with the
            // new ones, which is why the assignments come after it.
            if (Logger.IsActive(LogLevel.Verbose))
            {
                string wlanInterfaceChanges = AccessPointExtensions.ChangesToString(WlanInterfaces, interfaces);
                if (!string.IsNullOrEmpty(wlanInterfaceChanges))
                {
                    Logger.Debug(wlanInterfaceChanges, nameof(UpdateInterfaceAndVocomLists));
                }
                string vocomAPChanges = AccessPointExtensions.ChangesToString(VocomAccessPoints, vocomAPs);
                if (!string.IsNullOrEmpty(vocomAPChanges))
                {
                    Logger.Debug(vocomAPChanges, nameof(UpdateInterfaceAndVocomLists));
                }
            }
            WlanInterfaces = interfaces;
            VocomAccessPoints = vocomAPs.ToArray();
        }

        /// <summary>
        /// Checks in priority order: an interface connected to the preferred access point; then,
        /// only without a preferred device, one connected to any Vocom access point; then a free
        /// interface; then, only with a preferred device, one connected to any Vocom access point.
        /// Each branch stores the chosen adapter, or Guid.Empty when none matches. Example: a
        /// preferred device is set, adapter A is on another Vocom access point and adapter B is
        /// free, so the result is FreeInterface with B. Without a preferred device, the result
        /// would be ConnectedToVocomAP with A.
        /// </summary>
        private VapState ComputeVapState(PreferredDevice preferredDevice)
        {
            WlanInterfaceInfo vapInterface = WlanInterfaces.FirstOrDefault((WlanInterfaceInfo item) => item.IsConnectedToPreferredVocomAP);
            if (vapInterface != null)
            {
                UpdatePreferredWiFiAdapter(vapInterface.Id);
                return VapState.ConnectedToPreferredVocomAP;
            }
            if (preferredDevice.IsEmpty)
            {
                vapInterface = WlanInterfaces.FirstOrDefault((WlanInterfaceInfo item) => item.IsConnectedToVocomAP);
                if (vapInterface != null)
                {
                    UpdatePreferredWiFiAdapter(vapInterface.Id);
                    return VapState.ConnectedToVocomAP;
                }
            }
            vapInterface = WlanInterfaces.FirstOrDefault((WlanInterfaceInfo item) => item.IsFreeInterface);
            if (vapInterface != null)
            {
                UpdatePreferredWiFiAdapter(vapInterface.Id);
                return VapState.FreeInterface;
            }
            if (preferredDevice.IsSet)
            {
                vapInterface = WlanInterfaces.FirstOrDefault((WlanInterfaceInfo item) => item.IsConnectedToVocomAP);
                if (vapInterface != null)
                {
                    UpdatePreferredWiFiAdapter(vapInterface.Id);
                    return VapState.ConnectedToVocomAP;
                }
            }
            UpdatePreferredWiFiAdapter(Guid.Empty);
            return VapState.NoAvailableInterface;
        }

        /// <summary>
        /// The property is set first, then the registry is written only when its value differs.
        /// Exceptions are logged, and the in-memory value is kept.
        /// </summary>
        private void UpdatePreferredWiFiAdapter(Guid newPreferredWiFiAdapterId)
        {
            try
            {
                PreferredWiFiAdapter = newPreferredWiFiAdapterId;
                if (!Vocom2Registry.PreferredWiFiAdapter.Equals(newPreferredWiFiAdapterId))
                {
                    Vocom2Registry.PreferredWiFiAdapter = newPreferredWiFiAdapterId;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("VocomAccessPointManager::UpdatePreferredWiFiAdapter failed: " + ex.Message, nameof(UpdatePreferredWiFiAdapter));
            }
        }

        /// <summary>
        /// Connects silently the preferred VOCOM.
        /// </summary>
        /// <returns>True/False on successful connection.</returns>
        public async Task<bool> AutoConnectPreferredVocom()
        {
            // Preconditions are checked and copies taken under dataLock, then the connect attempts
            // run outside it, since C# does not allow await inside a lock body.
            Guid preferredWiFiAdapterId;
            bool success = false;
            VocomAccessPoint preferredAP;
            Guid[] freeAdapterIds;
            lock (dataLock)
            {
                if (isConnecting)
                {
                    Logger.Debug("VAP CONNECT SKIPPED: isConnecting", nameof(AutoConnectPreferredVocom));
                    return false;
                }
                if (State != VapState.FreeInterface)
                {
                    Logger.Debug("VAP CONNECT SKIPPED: " + State.ToString(), nameof(AutoConnectPreferredVocom));
                    return false;
                }
                preferredAP = VocomAccessPoints.FirstOrDefault((VocomAccessPoint ap) => ap.IsPreferred);
                // A null preferred access point yields true through ?? and is skipped as out of
                // range; an already connected one is skipped too.
                if (preferredAP?.IsConnected ?? true)
                {
                    Logger.Debug("VAP CONNECT SKIPPED: " + ((preferredAP == null) ? "Preferred VOCOM AP not in range" : "Preferred VOCOM AP already connected"), nameof(AutoConnectPreferredVocom));
                    return false;
                }
                // Later steps use this clone instead of the list element, which a discovery pass
                // may replace while the connect is awaited.
                preferredAP = (VocomAccessPoint)preferredAP.Clone();
                preferredWiFiAdapterId = PreferredWiFiAdapter;
                // Keeps the adapters that detected the access point and are free in the current
                // interface list; ids not found there drop out through the null check.
                freeAdapterIds = preferredAP.DetectedByInterfaces.Where((Guid id) => WlanInterfaces.FirstOrDefault(item => item.Id == id)?.IsFreeInterface ?? false).ToArray();
                isConnecting = true;
            }
            try
            {
                // The stored adapter is tried first if it is among the free ones. The where clause
                // is evaluated lazily, so the loop stops pulling ids after the first success.
                // Example: free ids [A, B, C] with B stored means B is tried, and on failure A,
                // then C.
                if (!preferredWiFiAdapterId.Equals(Guid.Empty) && freeAdapterIds.Contains(preferredWiFiAdapterId))
                {
                    success = await ConnectPreferredVocom(preferredAP, preferredWiFiAdapterId);
                }
                foreach (Guid freeAdapterId in from id in freeAdapterIds
                                                where (!success) && (id != preferredWiFiAdapterId)
                                                select id)
                {
                    success = await ConnectPreferredVocom(preferredAP, freeAdapterId);
                }
            }
            finally
            {
                isConnecting = false;
            }
            return success;
        }

        /// <summary>
        /// On success, marks the access point with the same serial in the current list as connected
        /// to this adapter. The lookup goes by serial because the argument is a clone, and nothing
        /// is marked if no serial matches.
        /// </summary>
        private async Task<bool> ConnectPreferredVocom(VocomAccessPoint preferredAP, Guid adapterId)
        {
            bool success = await ((IVocomAccessPointManagerBase)this).ConnectAsync(preferredAP, adapterId);
            if (success)
            {
                lock (dataLock)
                {
                    VocomAccessPoints.FirstOrDefault((VocomAccessPoint ap) => ap.SerialNumber == preferredAP.SerialNumber)?.SetConnected(adapterId);
                }
            }
            return success;
        }

        /// <summary>
        /// Returns false for a null access point or an empty adapter id without touching the
        /// system. Otherwise it writes an all-user profile named by the SSID, waits for it to be
        /// listed on the adapter and then connects.
        /// </summary>
        async Task<bool> IVocomAccessPointManagerBase.ConnectAsync(VocomAccessPoint vocomAP, Guid adapterId)
        {
            if (vocomAP == null)
            {
                Logger.Debug("VAP CONNECT CANCELLED: vocomAP == null", nameof(IVocomAccessPointManagerBase.ConnectAsync));
                return false;
            }
            if (adapterId == Guid.Empty)
            {
                Logger.Debug("VAP CONNECT CANCELLED: adapterId == Guid.Empty", nameof(IVocomAccessPointManagerBase.ConnectAsync));
                return false;
            }
            bool profileCreated = false;
            VocomAccessPointHelper.GlobalVocomNetworkProfileLock(delegate
            {
                // Protected and red unprotected preferred devices use the stored password; for all
                // others the passphrase comes from the access point itself.
                string password = (vocomAP.PreferredDevice.IsProtectedVocomAP || vocomAP.PreferredDevice.IsRedUnprotectedVocomAP) ? vocomAP.PreferredDevice.Password : vocomAP.GetPassphrase();
                string profileXml = VocomAccessPointHelper.CreateProfile(vocomAP.Ssid, password);
                VocomAccessPointHelper.SafeInvokeNativeWifi(delegate
                {
                    // The final true argument lets an existing profile with the same name be
                    // overwritten.
                    profileCreated = NativeWifi.SetProfile(adapterId, ProfileType.AllUser, profileXml, null, true);
                });
                if (profileCreated)
                {
                    Logger.Debug($"VAP CREATE: {profileXml} <{adapterId}> SUCCEEDED", nameof(IVocomAccessPointManagerBase.ConnectAsync));
                }
                else
                {
                    Logger.Error($"VAP CREATE: {profileXml} <{adapterId}> FAILED!", nameof(IVocomAccessPointManagerBase.ConnectAsync));
                }
            });
            if (!profileCreated)
            {
                return false;
            }
            AvailableNetworkPack availableNetwork = null;
            // Polls up to 10 times for a network listed under the new profile on this adapter. A 1
            // s delay follows each miss, including the last one, so the worst case adds about 10 s
            // before giving up.
            for (int i = 0; i < 10; i++)
            {
                Logger.Debug($"VAP CONNECT EnumerateAvailableNetworks {i}...", nameof(IVocomAccessPointManagerBase.ConnectAsync));
                VocomAccessPointHelper.SafeInvokeNativeWifi(delegate
                {
                    availableNetwork = NativeWifi.EnumerateAvailableNetworks().FirstOrDefault((AvailableNetworkPack x) => x.ProfileName == vocomAP.Ssid && x.Interface.Id == adapterId);
                });
                if (availableNetwork != null)
                {
                    break;
                }
                await Task.Delay(1000);
            }
            if (availableNetwork == null)
            {
                Logger.Debug("VAP CONNECT CANCELLED: availableNetwork is null", nameof(IVocomAccessPointManagerBase.ConnectAsync));
                return false;
            }
            Logger.Debug($"VAP CONNECT: {vocomAP.Ssid} <{adapterId}>", nameof(IVocomAccessPointManagerBase.ConnectAsync));
            int nStart = Environment.TickCount;
            // The connect is given a 10 s timeout, and its result is the method's result.
            bool success = await VocomAccessPointHelper.SafeInvokeNativeWifi(NativeWifi.ConnectNetworkAsync(adapterId, availableNetwork.ProfileName, availableNetwork.BssType, TimeSpan.FromSeconds(10.0)));
            var nDelta = Environment.TickCount - nStart;
            if (success)
            {
                Logger.Info($"VAP CONNECT: {vocomAP.Ssid} <{adapterId}> SUCCEEDED after {nDelta} ms", nameof(IVocomAccessPointManagerBase.ConnectAsync));
            }
            else
            {
                Logger.Error($"VAP CONNECT: {vocomAP.Ssid} <{adapterId}> FAILED after {nDelta} ms", nameof(IVocomAccessPointManagerBase.ConnectAsync));
            }
            return success;
        }

        /// <summary>
        /// A null access point gives false, while one that is not connected counts as success and
        /// returns true. The profile is deleted only after a successful disconnect, and the delete
        /// result then replaces the return value.
        /// </summary>
        async Task<bool> IVocomAccessPointManagerBase.DisconnectAsync(VocomAccessPoint vocomAP, bool deleteProfile)
        {
            if (vocomAP == null)
            {
                Logger.Debug("VAP DISCONNECT CANCELLED: vocomAP == null", nameof(IVocomAccessPointManagerBase.DisconnectAsync));
                return false;
            }
            if (!vocomAP.IsConnected)
            {
                Logger.Debug("VAP DISCONNECT SKIPPED: !IsConnected", nameof(IVocomAccessPointManagerBase.DisconnectAsync));
                return true;
            }
            Guid adapterId = vocomAP.ConnectedInterface;
            Logger.Debug($"VAP DISCONNECT: {vocomAP.Ssid} <{adapterId}>", nameof(IVocomAccessPointManagerBase.DisconnectAsync));
            int nStart = Environment.TickCount;
            // Uses the interface stored as connected on the access point, with a 10 s timeout.
            bool success = await VocomAccessPointHelper.SafeInvokeNativeWifi(NativeWifi.DisconnectNetworkAsync(vocomAP.ConnectedInterface, TimeSpan.FromSeconds(10.0)));
            int nDelta = Environment.TickCount - nStart;
            if (success)
            {
                Logger.Info($"VAP DISCONNECT: {vocomAP.Ssid} <{adapterId}> SUCCEEDED after {nDelta} ms", nameof(IVocomAccessPointManagerBase.DisconnectAsync));
            }
            else
            {
                Logger.Warning($"VAP DISCONNECT: {vocomAP.Ssid} <{adapterId}> FAILED after {nDelta} ms", nameof(IVocomAccessPointManagerBase.DisconnectAsync));
            }
            if (success && deleteProfile)
            {
                success = ((IVocomAccessPointManagerBase)this).DeleteProfile(vocomAP, adapterId);
            }
            return success;
        }

        /// <summary>
        /// Reading IsSuspended here can itself run Suspend. An empty preferred device counts as
        /// nothing to do and returns true.
        /// </summary>
        async Task<bool> IVocomAccessPointManagerBase.SafeDisconnectAsync(PreferredDevice preferredDevice, bool deleteProfile)
        {
            if (IsSuspended)
            {
                Logger.Debug($"VAP {nameof(IVocomAccessPointManagerBase.SafeDisconnectAsync)} CANCELLED: {nameof(IsSuspended)}", nameof(IVocomAccessPointManagerBase.SafeDisconnectAsync));
                return false;
            }
            if (preferredDevice.IsEmpty)
            {
                Logger.Debug($"VAP {nameof(IVocomAccessPointManagerBase.SafeDisconnectAsync)} SKIPPED: {nameof(PreferredDevice.IsEmpty)}", nameof(IVocomAccessPointManagerBase.SafeDisconnectAsync));
                return true;
            }
            VocomAccessPoint apToDisconnect;
            lock (dataLock)
            {
                // Refreshes the lists first so the connected adapter is current. Runs inside
                // dataLock, like the discovery pass.
                UpdateInterfaceAndVocomLists(preferredDevice);
                // A protected preferred access point is found by SSID, others by serial number. If
                // nothing matches, the null reaches DisconnectAsync, which returns false.
                apToDisconnect = preferredDevice.IsProtectedVocomAP ? VocomAccessPoints.FirstOrDefault((VocomAccessPoint ap) => ap.Ssid == preferredDevice.Ssid) : VocomAccessPoints.FirstOrDefault((VocomAccessPoint ap) => ap.SerialNumber == preferredDevice.SerialNumber);
            }
            return await ((IVocomAccessPointManagerBase)this).DisconnectAsync(apToDisconnect, deleteProfile);
        }

        /// <summary>
        /// Uses the SSID as the profile name, matching the name ConnectAsync gives the profiles it
        /// creates.
        /// </summary>
        bool IVocomAccessPointManagerBase.DeleteProfile(VocomAccessPoint vocomAP, Guid adapterId)
        {
            return ((IVocomAccessPointManagerBase)this).DeleteProfile(adapterId, vocomAP.Ssid);
        }

        bool IVocomAccessPointManagerBase.DeleteProfile(Guid adapterId, string profileName)
        {
            bool profileDeleted = false;
            // The native delete runs inside the same global lock as profile creation in
            // ConnectAsync.
            VocomAccessPointHelper.GlobalVocomNetworkProfileLock(delegate
            {
                VocomAccessPointHelper.SafeInvokeNativeWifi(delegate
                {
                    profileDeleted = NativeWifi.DeleteProfile(adapterId, profileName);
                });
                if (profileDeleted)
                {
                    Logger.Debug($"VAP DELETE: {profileName} <{adapterId}> SUCCEEDED", nameof(IVocomAccessPointManagerBase.DeleteProfile));
                }
                else
                {
                    Logger.Warning($"VAP DELETE: {profileName} <{adapterId}> FAILED!", nameof(IVocomAccessPointManagerBase.DeleteProfile));
                }
            });
            return profileDeleted;
        }

        /// <summary>
        /// Tries the delete on every interface from the last discovery pass and returns true if at
        /// least one succeeded. With an empty interface list it returns false.
        /// </summary>
        bool IVocomAccessPointManagerBase.DeleteProfile(string profileName)
        {
            bool profilesDeleted = false;
            VocomAccessPointHelper.GlobalVocomNetworkProfileLock(delegate
            {
                foreach (WlanInterfaceInfo adapter in WlanInterfaces)
                {
                    bool success = false;
                    VocomAccessPointHelper.SafeInvokeNativeWifi(delegate
                    {
                        success = NativeWifi.DeleteProfile(adapter.Id, profileName);
                    });
                    // Failures on single adapters do not clear earlier successes, because the flag
                    // is only ever ORed.
                    profilesDeleted |= success;
                    Logger.Debug($"VAP DELETE: {profileName} <{adapter.Id}> {(success ? "SUCCEEDED" : "FAILED")}", nameof(IVocomAccessPointManagerBase.DeleteProfile));
                }
            });
            return profilesDeleted;
        }
    }
}
