/*
 * Static helpers for Vocom Wi-Fi access points. They recognise and build access point SSIDs,
 * derive passphrases and serial numbers from them, generate random pre-shared keys, build WLAN
 * profile XML, and query adapter state through ManagedNativeWifi and
 * System.Net.NetworkInformation. Most native Wi-Fi calls go through SafeInvokeNativeWifi, which
 * logs failures and can turn off the shared IsWlanApiAvailable flag. Profile changes across
 * processes can be serialised with the named global mutex in GlobalVocomNetworkProfileLock.
 */
namespace MimeRex.AccessPoints
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web;
    using ManagedNativeWifi;
    using System.Text.RegularExpressions;
    using VocomInterface.Data;
    using System.Threading;
    using VocomInterface.Settings;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography;

    /// <summary>
    /// Stateless except for IsWlanApiAvailable, which is set once when the type is first used and
    /// may later be cleared by SafeInvokeNativeWifi.
    /// </summary>
    public static class VocomAccessPointHelper
    {
        #region helpers

        /// <summary>
        /// The "Global\" prefix makes the mutex visible across all sessions on the machine, so
        /// separate processes share one lock.
        /// </summary>
        private const string VocomNetworkProfileLockName = @"Global\{A0D9CE01-DEA0-468A-B677-CBC7CA91A494}";
        /// <summary>
        /// Protect vocom network profiles from prarallel modifications
        /// </summary>
        public static void GlobalVocomNetworkProfileLock(Action action)
        {
            // The mutex is created unowned and disposed at the end of the method; ownership comes
            // only from the WaitOne call below.
            using var mutex = new Mutex(false, VocomNetworkProfileLockName);
            try
            {
                // Waits with no timeout, so a caller blocks until every other holder in any
                // process has released the lock.
                mutex.WaitOne();

                // A null action is allowed: the lock is still taken and released, and nothing else
                // happens.
                action?.Invoke();
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Evaluated once by the static initializer; after that only SafeInvokeNativeWifi changes
        /// it, and only to false.
        /// </summary>
        public static bool IsWlanApiAvailable { get; private set; } = CheckWlanApiAvailable();

        private static bool CheckWlanApiAvailable()
        {
            try
            {
                // ManagedNativeWifi raises an exception if the underlying Windows WLAN AutoConfig service is not running
                // we need to treat this as an insufficient environment and disable WLAN services
                _ = NativeWifi.EnumerateInterfaces().FirstOrDefault();
                // Each enumeration is run once so that a failure in any of the three APIs marks
                // the environment as unusable, not just a failure in the first.
                _ = NativeWifi.EnumerateInterfaceConnections().FirstOrDefault();
                _ = NativeWifi.EnumerateAvailableNetworks().FirstOrDefault();
                return true;
            }
            catch
            {
                Logger.Warning("Windows WLAN AutoConfig service is not running or Windows Location Service API has been restricted!", nameof(CheckWlanApiAvailable));
                return false;
            }
        }

        /// <summary>
        /// Swallows every exception so callers keep whatever default they set before the call; only
        /// an access denial also disables the WLAN API flag.
        /// </summary>
        internal static void SafeInvokeNativeWifi(Action action)
        {
            try
            {
                action();
            }
            catch (UnauthorizedAccessException)
            {
                IsWlanApiAvailable = false;
                // this environment seems is not sufficient and may have been prepared in a special ways
                Logger.Warning("Windows Location Service API has been restricted!", nameof(SafeInvokeNativeWifi));
            }
            catch (Exception exception)
            {
                Logger.Exception($"Accessing WLAN API failed!", exception, nameof(SafeInvokeNativeWifi));
            }
        }

        /// <summary>
        /// On any failure the awaited task's error is logged and default(T) is returned, so null
        /// for reference types and zero or false for value types.
        /// </summary>
        internal static async Task<T?> SafeInvokeNativeWifi<T>(Task<T> task)
        {
            try
            {
                return await task;
            }
            catch (UnauthorizedAccessException)
            {
                IsWlanApiAvailable = false;
                // this environment seems is not sufficient and may have been prepared in a special ways
                Logger.Warning("Windows Location Service API has been restricted!", nameof(SafeInvokeNativeWifi));
            }
            catch (Exception exception)
            {
                Logger.Exception($"Accessing WLAN API failed!", exception, nameof(SafeInvokeNativeWifi));
            }
            return default;
        }
        #endregion

        #region CreateProfile
        /// <summary>
        /// creates the WIFI profile XML
        /// </summary>
        /// <param name="ssidString">the SSID</param>
        /// <param name="passPhrase">the password</param>
        /// <returns>wifi profile XML</returns>
        public static string CreateProfile(string ssidString, string passPhrase)
        {
            // The SSID and passphrase are HTML-encoded so characters such as & or < stay valid
            // XML. The hex element carries the SSID as UTF-8 bytes, e.g. "AB" becomes "4142". The
            // key is stored with protected set to false, so the passphrase appears in plain text.
            return @"<?xml version=""1.0"" encoding=""US-ASCII""?>
<WLANProfile xmlns=""http://www.microsoft.com/networking/WLAN/profile/v1"">
  <name>" + HttpUtility.HtmlEncode(ssidString) + @"</name>
  <SSIDConfig>
    <SSID>
      <hex>" + ToHexadecimalString(ssidString) + @"</hex>
      <name>" + HttpUtility.HtmlEncode(ssidString) + @"</name>
    </SSID>
  </SSIDConfig>
  <connectionType>ESS</connectionType>
  <connectionMode>auto</connectionMode>
  <MSM>
    <security>
      <authEncryption>
        <authentication>WPA2PSK</authentication>
        <encryption>AES</encryption>
        <useOneX>false</useOneX>
      </authEncryption>
      <sharedKey>
        <keyType>passPhrase</keyType>
        <protected>false</protected>
        <keyMaterial>" + HttpUtility.HtmlEncode(passPhrase) + @"</keyMaterial>
      </sharedKey>
    </security>
  </MSM>
</WLANProfile>";
        }
        #endregion



        /// <summary>
        /// see https://de.wikibooks.org/wiki/Windows_PowerShell_-_Scripting_f%C3%BCr_Admins/_Konvertierungen/_ASCII-_%26_Hex-Strings_in_Bytes_%26_Umgekehrt
        /// </summary>
        /// <param name="source">bytes to convert</param>
        /// <returns>hexadecimal string encoding of "source"</returns>
        public static string ToHexadecimalString(byte[] source)
        {
            // BitConverter yields "41-42" for { 0x41, 0x42 }; removing the dashes gives "4142",
            // upper case and two characters per byte.
            return BitConverter.ToString(source).Replace("-", string.Empty);
        }

        /// <summary>
        /// Returns a hexadecimal UTF-8 string encoding of the specified string.
        /// </summary>
        /// <param name="source">string to convert</param>
        /// <returns>hexadecimal string encoding of "source"</returns>
        public static string ToHexadecimalString(string source)
        {
            return ToHexadecimalString(Encoding.UTF8.GetBytes(source));
        }

        public static bool IsProtectedVocomApSsid(NetworkIdentifier ssid, PreferredDevice preferredDevice)
        {
            // Protected access points have user-chosen SSIDs, so the match relies on the preferred
            // device's stored SSID and not on a pattern.
            return preferredDevice.IsProtectedVocomAP && ssid.ToString() == preferredDevice.Ssid;
        }

        public static bool IsVocomApSsid(this NetworkIdentifier ssid, PreferredDevice preferredDevice)
        {
            return IsVocomApSsid(ssid.ToString()) || IsProtectedVocomApSsid(ssid, preferredDevice);
        }

        public static bool IsVocomApSsid(string ssid)
        {
            // Accepts only "Vocom2D_" or "Vocom2T_" followed by 7 digits that start with 71 or 73,
            // e.g. "Vocom2T_7312345"; null or empty returns false without running the regex.
            return !string.IsNullOrEmpty(ssid) && Regex.Match(ssid, @"^Vocom2[DT]_7[13]\d{5}$").Success;
        }

        /// <returns>"&lt;unknown&gt;" if serial number is not supported</returns>
        public static string BuildVocomApSsid(int serialNumber)
        {
            return Vocom2Helper.GetDefaultVocomApSsid(serialNumber) ?? "<unknown>";
        }

        /// <returns>"&lt;unknown&gt;" if serial number is not supported</returns>
        public static string BuildVocomApSsid(string serialNumber)
        {
            return Vocom2Helper.GetDefaultVocomApSsid(serialNumber) ?? "<unknown>";
        }

        public static string BuildProtectedVocomApSsid(int serialNumber)
        {
            return BuildProtectedVocomApSsid(serialNumber.ToString());
        }

        public static string BuildProtectedVocomApSsid(string serialNumber)
        {
            // A configured client id takes precedence over the serial number, so every device gets
            // the same protected SSID while an id is set.
            var id = Vocom2Registry.TechToolClientId;
            if (string.IsNullOrWhiteSpace(id))
            {
                return $"Vocom2-{serialNumber}";
            }
            else
            {
                return $"Vocom2-{id}";
            }
        }

        /// <summary>
        /// Builds a 30-character key from a cryptographic generator. The first and last characters
        /// are letters or digits and the 28 in between are printable ASCII without space.
        /// </summary>
        public static string GenerateProtectedVocomApPsk()
        {
            using var rnd = RandomNumberGenerator.Create();
            var bytes = new byte[30];
            bytes[0] = GenerateLetterOrNumber(rnd);
            for (int i = 1; i < bytes.Length - 1; i++)
            {
                // NextInt excludes its upper bound, so middle characters fall in codes 33 to 125.
                bytes[i] = (byte)NextInt(rnd, 33, 126);
            }
            bytes[^1] = GenerateLetterOrNumber(rnd);
            return Encoding.ASCII.GetString(bytes);
        }

        private static byte GenerateLetterOrNumber(RandomNumberGenerator randomGenerator)
        {
            // Draws a value in 0..60 and maps it onto three ranges: 0-9 become '0'-'9', 10-35
            // become 'A'-'Z', and the rest become lower-case letters from 'a'.
            int initialNumber = NextInt(randomGenerator, 0, 61);
            if (initialNumber < 10)
            {
                return (byte)(initialNumber + 48);
            }

            initialNumber -= 10;
            if (initialNumber < 26)
            {
                return (byte)(initialNumber + 65);
            }

            initialNumber -= 26;
            return (byte)(initialNumber + 97);
            
        }

        private static int NextInt(RandomNumberGenerator randomGenerator, int minValue, int maxValue)
        {
            var buffer = new byte[4];
            randomGenerator.GetBytes(buffer);
            // Reduces four random bytes modulo the range width, so the result runs from minValue
            // to maxValue - 1; e.g. minValue 0 and maxValue 61 give 0..60.
            return minValue + (int)(BitConverter.ToUInt32(buffer, 0) % (uint)(maxValue - minValue));
        }

        /// <summary>
        /// Extracts the serial number from the given SSID
        /// </summary>
        /// <returns>empty string if SSID is not valid</returns>
        public static string GetDeviceSerialNumberString(string ssid)
        {
            if (!IsVocomApSsid(ssid))
            {
                return string.Empty;
            }
            // Both accepted prefixes are 8 characters long, so "Vocom2D_7112345" yields "7112345".
            return ssid[8..];
        }

        public static int GetDeviceSerialNumber(string ssid, PreferredDevice preferredDevice)
        {
            var deviceSerialNumber = GetDeviceSerialNumberString(ssid);

            if (!string.IsNullOrEmpty(deviceSerialNumber))
            {
                // Cannot throw: the SSID pattern guarantees exactly 7 digits, which always fit in
                // an int.
                return int.Parse(deviceSerialNumber);
            }
            else if (preferredDevice.IsProtectedVocomAP && preferredDevice.Ssid.Equals(ssid))
            {
                return preferredDevice.SerialNumber;
            }

            // Zero signals an SSID that is neither a standard Vocom SSID nor the preferred
            // protected one.
            return 0;
        }

        /// <summary>
        /// queries and updates the known access point cache, returns true, if an entry was not known before and added to the cache
        /// </summary>
        /// <param name="knownAccessPointCache">existing device (access point) cache</param>
        /// <param name="sn">serial number of the device</param>
        public static bool IsFirstTime(IList<int> knownAccessPointCache, int sn)
        {
            // Mutates the caller's list: the first call for a serial number adds it and returns
            // true, and later calls return false.
            if (knownAccessPointCache.Contains(sn))
            {
                return false;
            }

            knownAccessPointCache.Add(sn);
            return true;
        }

        /// <summary>
        /// gets the pass phrase of serial number
        /// </summary>
        public static string GetPassphrase(int serialNumber)
        {
            return GetPassphrase(serialNumber.ToString());
        }

        /// <summary>
        /// gets the pass phrase of serial number
        /// </summary>
        public static string GetPassphrase(string serialNumber)
        {
            // The prefix depends on the variant reported for the serial number, e.g. STD gives
            // "v2t7312345" for "7312345". Other variants give an empty string.
            return GetVariant(serialNumber) switch
            {
                Variant.STD => $"v2t{serialNumber}",
                Variant.DoIp => $"v2d{serialNumber}",
                _ => string.Empty,
            };
        }

        /// <summary>
        /// determines the variant of serial number
        /// </summary>
        public static Variant GetVariant(int serialNumber)
        {
            return Vocom2Helper.GetVariant(serialNumber);
        }

        /// <summary>
        /// determines the variant of serial number
        /// </summary>
        public static Variant GetVariant(string serialNumber)
        {
            return Vocom2Helper.GetVariant(serialNumber);
        }

        public static bool IsVocomSN(int serialNumber)
        {
            return Vocom2Helper.IsVocomSN(serialNumber);
        }

        public static bool IsVocomSN(string serialNumber)
        {
            return Vocom2Helper.IsVocomSN(serialNumber);
        }

        public static WlanQuality SignalQuality2WlanQuality(int signalQuality)
        {
            // Thresholds come from the registry settings. Excellent uses >= and the lower bands
            // use >, so a value exactly equal to the good threshold is rated Reasonable.
            if (signalQuality >= Vocom2Registry.VocomApExcellent)
            {
                return WlanQuality.Excellent;
            }

            if (signalQuality > Vocom2Registry.VocomApGood)
            {
                return WlanQuality.Good;
            }

            if (signalQuality > Vocom2Registry.VocomApReasonable)
            {
                return WlanQuality.Reasonable;
            }

            return WlanQuality.Insufficient;
        }

        /// <summary>
        /// gets the WIFI state of the WIFI adapter connected to the device
        /// </summary>
        public static WlanQuality GetDeviceWlanQuality(Guid interfaceGuid)
        {
            // Stays None if the interface has no connection, its network is not listed, or the
            // native call fails.
            var availableNetworkQuality = WlanQuality.None;
            SafeInvokeNativeWifi(() =>
            {
                var interfaceConnection = NativeWifi.EnumerateInterfaceConnections().FirstOrDefault(c => Equals(c.Id, interfaceGuid));
                if (interfaceConnection != null)
                {
                    // Matches on both interface id and profile name so the quality reported is for
                    // the network the adapter is actually using.
                    var availableNetwork = NativeWifi.EnumerateAvailableNetworks().FirstOrDefault(a => Equals(a.Interface.Id, interfaceConnection.Id)
                        && Equals(a.ProfileName, interfaceConnection.ProfileName));
                    if (availableNetwork != null)
                    {
                        availableNetworkQuality = SignalQuality2WlanQuality(availableNetwork.SignalQuality);
                    }
                }
            });
            return availableNetworkQuality;
        }

        public static string? GetWiFiAdapterFriendlyName(Guid id)
        {
            string? friendlyName = null;
            SafeInvokeNativeWifi(() =>
            {
                // Checked inside the wrapper so that, once an access denial has disabled the API,
                // no further native call is made and null is returned.
                if (IsWlanApiAvailable && id != Guid.Empty)
                {
                    friendlyName = NativeWifi.EnumerateInterfaces().FirstOrDefault(item => item.Id.Equals(id))?.Description;
                }
            });
            return friendlyName;
        }

        public static bool IsPreferredDeviceConnected(PreferredDevice preferredDevice)
        {
            var result = false;
            SafeInvokeNativeWifi(() =>
            {
                // An empty preferred device never counts as connected, and neither does a failed
                // native call, because result starts as false.
                if (preferredDevice.IsEmpty)
                {
                    result = false;
                }
                else if (preferredDevice.IsProtectedVocomAP)
                {
                    // Compares connection profile names with the SSID; CreateProfile names
                    // profiles after the SSID, so the two match for profiles built there.
                    result = NativeWifi.EnumerateInterfaceConnections().Any(adapter => string.Equals(adapter.ProfileName, preferredDevice.Ssid));
                }
                else
                {
                    var ssid = BuildVocomApSsid(preferredDevice.SerialNumber);
                    result = NativeWifi.EnumerateInterfaceConnections().Any(adapter => string.Equals(adapter.ProfileName, ssid));
                }
            });
            return result;
        }

        public static bool IsIPv6Enabled(Guid id)
        {
            var enabled = false;
            if (!id.Equals(Guid.Empty))
            {
                try
                {
                    // The "B" format gives "{xxxxxxxx-...}" and is upper-cased to match the form
                    // NetworkInterface.Id uses on Windows.
                    var idString = id.ToString("B").ToUpper();
                    var item = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(item => item.Id == idString);
                    if (item != null)
                    {
                        if (item.Supports(NetworkInterfaceComponent.IPv6))
                        {
                            // An IPv6 interface index above zero is taken to mean IPv6 is bound to
                            // the adapter.
                            enabled = item.GetIPProperties().GetIPv6Properties().Index > 0;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged at debug level and reported as IPv6 disabled, not
                    // rethrown.
                    Logger.Debug($"{nameof(IsIPv6Enabled)} reports {ex.Message}", nameof(IsIPv6Enabled));
                }
            }

            return enabled;
        }

        public static string? GetSsid(this PreferredDevice preferredDevice)
        {
            // Mirrors IsPreferredDeviceConnected: empty gives null, protected uses the stored
            // SSID, and otherwise the SSID is built from the serial number, which may be
            // "<unknown>".
            if (preferredDevice.IsEmpty)
            {
                return null;
            }
            else if (preferredDevice.IsProtectedVocomAP)
            {
                return preferredDevice.Ssid;
            }
            else
            {
                return BuildVocomApSsid(preferredDevice.SerialNumber);
            }
        }
    }
}
