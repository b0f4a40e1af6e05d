/*
 * Checks the static helpers against the air and settings each test sets: reading serial numbers
 * and signal grades from the visible networks, looking up adapter names and the preferred device's
 * connection, building and reading back SSIDs, passphrases and profile XML, generating keys, and
 * telling the PreferredDevice kinds apart. The only state carried from step to step is the
 * connection that ConnectAsync makes and TechToolClientId, which the AirTest constructor resets.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using MimeRex.AccessPoints;
using VocomInterface.Data;
using VocomInterface.Settings;
using Xunit;

namespace MimeRex.AccessPoints.Tests;

public class HelperTests : AirTest {

    [Fact]
    public async Task AccessPointList_reads_serial_numbers_qualities_connection_and_adapter_names() {
        // Adapter A sees Std and Workshop, adapter B sees all three; Workshop carries no serial
        // number and is skipped.
        Air(Ap(Std, "v2t7100001", 80), Ap(DoIp, "v2d7300002", 40, AdapterB), Ap("Workshop", "key", 90));
        var preferredDevice = new PreferredDevice(7100001, null, null);
        var list = new VocomAccessPointList();

        Assert.Equal(new[] { 7300002, 7100001 }, list.EnumerateDeviceSerialNumbers(PreferredDevice.Empty));
        // Qualities are listed per sighting, so 7100001 appears once for each adapter while the
        // serial numbers above appear once each; under the default thresholds 40 grades Reasonable
        // and 80 Excellent.
        Assert.Equal(new[] { (7300002, WlanQuality.Reasonable), (7100001, WlanQuality.Excellent), (7100001, WlanQuality.Excellent) },
            list.EnumerateDeviceWlanQualities(PreferredDevice.Empty).Select(pair => (pair.Key, pair.Value)));
        Assert.Equal("Adapter B", VocomAccessPointList.GetWiFiAdapterFriendlyName(AdapterB));
        Assert.Null(VocomAccessPointList.GetWiFiAdapterFriendlyName(Guid.Empty));
        // Nothing is connected yet; after the connect on adapter B the same device counts as
        // connected.
        Assert.False(VocomAccessPointList.IsPreferredDeviceConnected(preferredDevice));

        IVocomAccessPointManagerBase manager = Discover();
        Assert.True(await manager.ConnectAsync(Find((VocomAccessPointManager)manager, 7100001), AdapterB));

        Assert.True(VocomAccessPointList.IsPreferredDeviceConnected(preferredDevice));
        // Same serial number, but this device's SSID is the protected one and not the connected
        // Std SSID, so it does not count as connected.
        Assert.False(VocomAccessPointList.IsPreferredDeviceConnected(new PreferredDevice(7100001, "Vocom2-7100001", "secret")));
        Assert.False(VocomAccessPointList.IsPreferredDeviceConnected(PreferredDevice.Empty));
        // The grade comes from the network the adapter is connected to: B carries Std at 80, A
        // carries nothing.
        Assert.Equal(WlanQuality.Excellent, VocomAccessPointHelper.GetDeviceWlanQuality(AdapterB));
        Assert.Equal(WlanQuality.None, VocomAccessPointHelper.GetDeviceWlanQuality(AdapterA));
    }

    [Fact]
    public void CreateProfile_escapes_ssid_and_key_and_gives_the_hex_ssid() {
        var profile = XElement.Parse(VocomAccessPointHelper.CreateProfile("A&B<\"'", "k<&>"));
        XNamespace ns = "http://www.microsoft.com/networking/WLAN/profile/v1";

        Assert.Equal("A&B<\"'", (string?)profile.Element(ns + "name"));
        Assert.Equal("A&B<\"'", (string?)profile.Descendants(ns + "SSID").Single().Element(ns + "name"));
        // The hex element spells the SSID's characters A, &, B, <, " and ' as 41, 26, 42, 3C, 22
        // and 27.
        Assert.Equal("4126423C2227", (string?)profile.Descendants(ns + "hex").Single());
        Assert.Equal("k<&>", (string?)profile.Descendants(ns + "keyMaterial").Single());
    }

    [Fact]
    public void Ssids_are_built_and_read_back_by_serial_number() {
        var protectedDevice = new PreferredDevice(7100001, "Vocom2-7100001", "secret");

        Assert.Equal(Std, VocomAccessPointHelper.BuildVocomApSsid(7100001));
        Assert.Equal(DoIp, VocomAccessPointHelper.BuildVocomApSsid("7300002"));
        // 7200001 starts with 72, which is no known variant, and 71000012 has eight digits, so
        // both give <unknown>.
        Assert.Equal("<unknown>", VocomAccessPointHelper.BuildVocomApSsid(7200001));
        Assert.Equal("<unknown>", VocomAccessPointHelper.BuildVocomApSsid("71000012"));
        Assert.Equal("7300002", VocomAccessPointHelper.GetDeviceSerialNumberString(DoIp));
        Assert.Equal(string.Empty, VocomAccessPointHelper.GetDeviceSerialNumberString("Vocom2X_7100001"));
        // A protected SSID holds no readable serial number, so it is matched against the preferred
        // device; with no preferred device the result is 0.
        Assert.Equal(7100001, VocomAccessPointHelper.GetDeviceSerialNumber("Vocom2-7100001", protectedDevice));
        Assert.Equal(0, VocomAccessPointHelper.GetDeviceSerialNumber("Vocom2-7100001", PreferredDevice.Empty));
        Assert.Equal("Vocom2-7100001", VocomAccessPointHelper.BuildProtectedVocomApSsid(7100001));
        Vocom2Registry.TechToolClientId = "client42";
        Assert.Equal("Vocom2-client42", VocomAccessPointHelper.BuildProtectedVocomApSsid("7100001"));
    }

    [Fact]
    public void GenerateProtectedVocomApPsk_gives_30_printable_characters_with_letters_or_digits_at_the_ends() {
        // The key is random, so fifty draws are checked; '!' to '~' is printable ASCII without the
        // space.
        for (int i = 0; i < 50; i++) {
            string psk = VocomAccessPointHelper.GenerateProtectedVocomApPsk();

            Assert.Equal(30, psk.Length);
            Assert.All(psk, c => Assert.InRange(c, '!', '~'));
            Assert.True(char.IsAsciiLetterOrDigit(psk[0]) && char.IsAsciiLetterOrDigit(psk[^1]), psk);
        }
    }

    [Fact]
    public void Passphrase_and_variant_follow_the_serial_number() {
        // The passphrase is v2t or v2d followed by the serial number, and empty for a serial
        // number of no known variant.
        Assert.Equal("v2t7100001", VocomAccessPointHelper.GetPassphrase(7100001));
        Assert.Equal("v2d7300002", VocomAccessPointHelper.GetPassphrase("7300002"));
        Assert.Equal(string.Empty, VocomAccessPointHelper.GetPassphrase(7200001));
        Assert.Equal(Variant.DoIp, VocomAccessPointHelper.GetVariant(7399999));
        // 710000 divided by 100000 is 7, so six digits give Unknown, while 7399999 gives 73, DoIp;
        // "+710001" has seven characters, but its sign is no plain digit.
        Assert.Equal(Variant.Unknown, VocomAccessPointHelper.GetVariant(710000));
        Assert.Equal(Variant.Unknown, VocomAccessPointHelper.GetVariant("+710001"));
        Assert.True(VocomAccessPointHelper.IsVocomSN("7100001"));
        Assert.False(VocomAccessPointHelper.IsVocomSN(0));
    }

    [Fact]
    public void SignalQuality2WlanQuality_grades_at_the_thresholds() {
        // Excellent starts at 75, Good lies above 50 and Reasonable above 25: 74 and 51 are Good,
        // 50 and 26 Reasonable, 25 Insufficient.
        var qualities = new[] { 75, 74, 51, 50, 26, 25 }.Select(VocomAccessPointHelper.SignalQuality2WlanQuality);

        Assert.Equal(new[] { WlanQuality.Excellent, WlanQuality.Good, WlanQuality.Good, WlanQuality.Reasonable, WlanQuality.Reasonable, WlanQuality.Insufficient }, qualities);
    }

    [Fact]
    public void PreferredDevice_kinds_and_GetSsid() {
        var plain = new PreferredDevice(7100001, Std, null);
        var red = new PreferredDevice(7100001, Std, "secret");
        var protectedDevice = new PreferredDevice(7100001, "Vocom2-7100001", "secret");

        Assert.Equal((false, false), (plain.IsProtectedVocomAP, plain.IsRedUnprotectedVocomAP));
        Assert.Equal((false, true), (red.IsProtectedVocomAP, red.IsRedUnprotectedVocomAP));
        Assert.Equal((true, false), (protectedDevice.IsProtectedVocomAP, protectedDevice.IsRedUnprotectedVocomAP));
        Assert.False(new PreferredDevice(0, "Vocom2-7100001", "secret").IsProtectedVocomAP);
        Assert.Null(PreferredDevice.Empty.GetSsid());
        // With no SSID stored, the default SSID is built from the serial number; a stored
        // protected SSID is given back as it is.
        Assert.Equal(Std, new PreferredDevice(7100001, null, null).GetSsid());
        Assert.Equal("Vocom2-7100001", protectedDevice.GetSsid());
    }
}
