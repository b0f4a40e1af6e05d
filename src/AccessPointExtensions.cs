/*
 * Builds readable change descriptions between two snapshots of Wi-Fi access point state. It covers
 * preferred devices, single access points, WLAN interface records and whole lists of each. The
 * single-object overloads first handle null or empty on either side, then collect one "Name: old
 * => new" entry per differing property through the AddIfChanged overloads and join them with
 * commas. The list overloads pair items by key (SerialNumber or Id) and report removals, per-item
 * changes and additions in that order, one per line. Every overload returns null when nothing
 * differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VocomInterface.Data;

namespace MimeRex.AccessPoints;

public static class AccessPointExtensions {

    /// <summary>
    /// Returns null when both sides are empty. If only one side is empty, the whole other value is
    /// printed instead of a field-by-field diff.
    /// </summary>
    public static string? ChangesToString(this PreferredDevice self, PreferredDevice other) {
        if (self.IsEmpty) {
            return other.IsEmpty ? null : $"<empty> => <{other}>";
        } else {
            if (other.IsEmpty) {
                return $"<{self}> => <empty>";
            }
        }

        var changes = new List<string>();

        AddIfChanged(changes, nameof(PreferredDevice.SerialNumber), self.SerialNumber, other.SerialNumber);
        AddIfChanged(changes, nameof(PreferredDevice.Ssid), self.Ssid, other.Ssid);

        // The password is never written out, only whether it is set. Both "" and null map to NOT
        // SET, so "" versus null differs by Equals but gets the same label and is logged as
        // <CHANGED>. Replacing one real password with another is logged the same way.
        if (!Equals(self.Password, other.Password)) {
            string selfPassword = string.IsNullOrWhiteSpace(self.Password) ? "NOT SET" : "SET";
            string otherPassword = string.IsNullOrWhiteSpace(other.Password) ? "NOT SET" : "SET";
            if (Equals(selfPassword, otherPassword)) {
                changes.Add("Password: <CHANGED>");
            } else {
                changes.Add($"Password: <{selfPassword}> => <{otherPassword}>");
            }
        }

        return changes.Count > 0 ? string.Join(", ", changes) : null;
    }

    /// <summary>
    /// Uses the same null handling as the PreferredDevice overload, with &lt;null&gt; in place of
    /// &lt;empty&gt;.
    /// </summary>
    public static string? ChangesToString(this VocomAccessPoint? self, VocomAccessPoint? other) {
        if(self is null) {
            return other is null ? null : $"<null> => <{other}>";
        } else {
            if(other is null) {
                return $"<{self}> => <null>";
            }
        }

        var changes = new List<string>();

        AddIfChanged(changes, nameof(VocomAccessPoint.SerialNumber), self.SerialNumber, other.SerialNumber);
        AddIfChanged(changes, nameof(VocomAccessPoint.Ssid), self.Ssid, other.Ssid);
        AddIfChanged(changes, nameof(VocomAccessPoint.Variant), self.Variant, other.Variant);
        AddIfChanged(changes, nameof(VocomAccessPoint.IsPreferred), self.IsPreferred, other.IsPreferred);
        // Resolves to the PreferredDevice overload, which prints a nested field diff when both
        // sides have the same serial number.
        AddIfChanged(changes, nameof(VocomAccessPoint.PreferredDevice), self.PreferredDevice, other.PreferredDevice);
        AddIfChanged(changes, nameof(VocomAccessPoint.FirstTime), self.FirstTime, other.FirstTime);
        AddIfChanged(changes, nameof(VocomAccessPoint.SignalQuality), self.SignalQuality, other.SignalQuality);
        // Because ConnectedInterface is a Guid, the non-generic Guid overload is chosen over the
        // generic one, and Guid.Empty is printed as <empty>.
        AddIfChanged(changes, nameof(VocomAccessPoint.ConnectedInterface), self.ConnectedInterface, other.ConnectedInterface);
        // The two lists are compared element by element, in order, because ToString leaves them
        // out. A reordering alone therefore counts as a change.
        if (!self.DetectedByInterfaces.SequenceEqual(other.DetectedByInterfaces)) {
            changes.Add($"{nameof(VocomAccessPoint.DetectedByInterfaces)}: <{string.Join(", ", self.DetectedByInterfaces)}> => <{string.Join(", ", other.DetectedByInterfaces)}>");
        }

        return changes.Count > 0 ? string.Join(", ", changes) : null;
    }

    /// <summary>
    /// Items are matched by SerialNumber, not by reference. Example: self has serials 1 and 2, and
    /// other has 2 (with a different signal) and 3. The output is "VAP REMOVED" for 1, "VAP
    /// CHANGED" for 2 and "VAP ADDED" for 3, one per line. Both sequences are enumerated several
    /// times, so they must yield the same items on each pass.
    /// </summary>
    public static string? ChangesToString(this IEnumerable<VocomAccessPoint> self, IEnumerable<VocomAccessPoint> other) {
        var changes = new List<string>();

        foreach (var item in self.Where(selfItem => other.All(otherItem => !Equals(selfItem.SerialNumber, otherItem.SerialNumber)))) {
            changes.Add($"VAP REMOVED <{item}>");
        }

        foreach (var item in self) {
            // When other holds duplicate serial numbers, only the first match is compared.
            var item2 = other.FirstOrDefault(item2 => Equals(item.SerialNumber, item2.SerialNumber));
            if (item2 is not null && !item.Equals(item2)) {
                changes.Add($"VAP CHANGED <{nameof(VocomAccessPoint.SerialNumber)}: {item.SerialNumber}, {item.ChangesToString(item2)}>");
            }
        }

        foreach (var item in other.Where(otherItem => self.All(selfItem => !Equals(selfItem.SerialNumber, otherItem.SerialNumber)))) {
            changes.Add($"VAP ADDED <{item}>");
        }

        return changes.Count > 0 ? string.Join(Environment.NewLine, changes) : null;
    }

    /// <summary>
    /// Follows the same shape as the access point overload, applied to the interface fields.
    /// </summary>
    public static string? ChangesToString(this WlanInterfaceInfo? self, WlanInterfaceInfo? other) {
        if(self is null) {
            return other is null ? null : $"<null> => <{other}>";
        } else {
            if(other is null) {
                return $"<{self}> => <null>";
            }
        }

        var changes = new List<string>();

        AddIfChanged(changes, nameof(WlanInterfaceInfo.Id), self.Id, other.Id);
        AddIfChanged(changes, nameof(WlanInterfaceInfo.Description), self.Description, other.Description);
        AddIfChanged(changes, nameof(WlanInterfaceInfo.InterfaceState), self.InterfaceState, other.InterfaceState);
        AddIfChanged(changes, nameof(WlanInterfaceInfo.State), self.State, other.State);
        AddIfChanged(changes, nameof(WlanInterfaceInfo.ConnectedProfileName), self.ConnectedProfileName, other.ConnectedProfileName);
        AddIfChanged(changes, nameof(WlanInterfaceInfo.ConnectedVocomAP), self.ConnectedVocomAP, other.ConnectedVocomAP);

        return changes.Count > 0 ? string.Join(", ", changes) : null;
    }

    /// <summary>
    /// Runs the same three-pass diff as the access point list overload, keyed on Id instead of
    /// SerialNumber.
    /// </summary>
    public static string? ChangesToString(this IEnumerable<WlanInterfaceInfo> self, IEnumerable<WlanInterfaceInfo> other) {
        var changes = new List<string>();

        foreach (var item in self.Where(selfItem => other.All(otherItem => !Equals(selfItem.Id, otherItem.Id)))) {
            changes.Add($"VAP INTERFACE REMOVED <{item}>");
        }

        foreach (var item in self) {
            var item2 = other.FirstOrDefault(item2 => Equals(item.Id, item2.Id));
            if (item2 is not null && !item.Equals(item2)) {
                changes.Add($"VAP INTERFACE CHANGED <{nameof(WlanInterfaceInfo.Id)}: {item.Id}, {item.ChangesToString(item2)}>");
            }
        }

        foreach (var item in other.Where(otherItem => self.All(selfItem => !Equals(selfItem.Id, otherItem.Id)))) {
            changes.Add($"VAP INTERFACE ADDED <{item}>");
        }

        return changes.Count > 0 ? string.Join(Environment.NewLine, changes) : null;
    }

    /// <summary>
    /// This is the fallback; C# prefers the non-generic overloads below for VocomAccessPoint,
    /// PreferredDevice and Guid arguments. Value types are printed bare, e.g. "SignalQuality: 40
    /// =&gt; 65". Reference types are printed in angle brackets, with "null" for a missing value.
    /// </summary>
    private static void AddIfChanged<T>(List<string> items, string itemName, T selfItem, T otherItem) {
        if (!Equals(selfItem, otherItem)) {
            if (typeof(T).IsValueType) {
                items.Add($"{itemName}: {selfItem} => {otherItem}");
            } else {
                items.Add($"{itemName}: <{(selfItem is null ? "null" : selfItem.ToString())}> => <{(otherItem is null ? "null" : otherItem.ToString())}>");
            }
        }
    }

    /// <summary>
    /// When both sides share a serial number, the entry nests the access point's own field diff
    /// instead of two full dumps. A different serial number means a different device, so both sides
    /// are printed whole.
    /// </summary>
    private static void AddIfChanged(List<string> items, string itemName, VocomAccessPoint? selfItem, VocomAccessPoint? otherItem) {
        if (!Equals(selfItem, otherItem)) {
            if (selfItem is null) {
                items.Add($"{itemName}: <null> => <{otherItem}>");
            } else {
                if (otherItem is null) {
                    items.Add($"{itemName}: <{selfItem}> => <null>");
                } else {
                    if (selfItem.SerialNumber != otherItem.SerialNumber) {
                        items.Add($"{itemName}: <{selfItem}> => <{otherItem}>");
                    } else {
                        items.Add($"{itemName}: <{selfItem.ChangesToString(otherItem)}>");
                    }
                }            
            }
        }
    }

    /// <summary>
    /// Mirrors the access point overload, using IsEmpty in place of null checks.
    /// </summary>
    private static void AddIfChanged(List<string> items, string itemName, PreferredDevice selfItem, PreferredDevice otherItem) {
        if (!Equals(selfItem, otherItem)) {
            if (selfItem.IsEmpty) {
                items.Add($"{itemName}: <empty> => <{otherItem}>");
            } else {
                if (otherItem.IsEmpty) {
                    items.Add($"{itemName}: <{selfItem}> => <empty>");
                } else {
                    if (selfItem.SerialNumber != otherItem.SerialNumber) {
                        items.Add($"{itemName}: <{selfItem}> => <{otherItem}>");
                    } else {
                        items.Add($"{itemName}: <{selfItem.ChangesToString(otherItem)}>");
                    }
                }            
            }
        }
    }

    /// <summary>
    /// Guid.Empty is shown as &lt;empty&gt; rather than as a string of zeros.
    /// </summary>
    private static void AddIfChanged(List<string> items, string itemName, Guid selfItem, Guid otherItem) {
        if (!Equals(selfItem, otherItem)) {
            if (Equals(selfItem, Guid.Empty)) {
                items.Add($"{itemName}: <empty> => <{otherItem}>");
            } else {
                if (Equals(otherItem, Guid.Empty)) {
                    items.Add($"{itemName}: <{selfItem}> => <empty>");
                } else {
                    items.Add($"{itemName}: <{selfItem}> => <{otherItem}>");
                }            
            }
        }
    }
}
