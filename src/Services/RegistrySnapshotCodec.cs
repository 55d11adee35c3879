/*
 * Captures a registry key with all its values and subkeys as a RegistryKeySnapshot, and hashes
 * such a snapshot into a fingerprint that changes whenever any captured value or subkey does.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using ContextMenuManager.Models;
using Microsoft.Win32;

namespace ContextMenuManager.Services;

public static class RegistrySnapshotCodec
{
    /// <summary>
    /// Values are read raw, so REG_EXPAND_SZ keeps its %NAME% references. Subkeys that vanish
    /// while being read are left out.
    /// </summary>
    public static RegistryKeySnapshot Capture(RegistryKey key)
    {
        var snapshot = new RegistryKeySnapshot { Exists = true };
        foreach (var name in key.GetValueNames())
        {
            var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            snapshot.Values.Add(CaptureValue(name, key.GetValueKind(name), value));
        }

        foreach (var subKeyName in key.GetSubKeyNames())
        {
            using var subKey = key.OpenSubKey(subKeyName, writable: false);
            if (subKey is not null)
                snapshot.SubKeys[subKeyName] = Capture(subKey);
        }

        return snapshot;
    }

    /// <summary>
    /// SHA-256 over a length-prefixed text of the snapshot in which values and subkeys are sorted by
    /// name, so the enumeration order of the registry does not change the result.
    /// </summary>
    public static string ComputeFingerprint(RegistryKeySnapshot snapshot)
    {
        var builder = new StringBuilder();
        AppendCanonical(builder, snapshot);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()));
        return BitConverter.ToString(hash).Replace("-", string.Empty);
    }

    public static bool HasValue(RegistryKeySnapshot snapshot, string name) =>
        snapshot.Values.Any(value => value.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Encoding names the text form: "text" as stored, "decimal" for DWORD and QWORD, "base64" for
    /// binary data and "json" for a string array of REG_MULTI_SZ.
    /// </summary>
    private static RegistryValueSnapshot CaptureValue(string name, RegistryValueKind kind, object? value) => value switch
    {
        string text => new RegistryValueSnapshot(name, kind, "text", text),
        string[] lines => new RegistryValueSnapshot(name, kind, "json", new JavaScriptSerializer().Serialize(lines)),
        byte[] bytes => new RegistryValueSnapshot(name, kind, "base64", Convert.ToBase64String(bytes)),
        IFormattable number => new RegistryValueSnapshot(name, kind, "decimal", number.ToString(null, CultureInfo.InvariantCulture)),
        _ => new RegistryValueSnapshot(name, kind, "text", string.Empty)
    };

    private static void AppendCanonical(StringBuilder builder, RegistryKeySnapshot snapshot)
    {
        builder.Append(snapshot.Exists ? "K{" : "X{");
        foreach (var value in snapshot.Values.OrderBy(value => value.Name, StringComparer.OrdinalIgnoreCase))
        {
            AppendField(builder, value.Name);
            AppendField(builder, ((int)value.Kind).ToString(CultureInfo.InvariantCulture));
            AppendField(builder, value.Encoding);
            AppendField(builder, value.Value);
        }

        foreach (var subKey in snapshot.SubKeys.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            AppendField(builder, subKey.Key);
            AppendCanonical(builder, subKey.Value);
        }

        builder.Append('}');
    }

    private static void AppendField(StringBuilder builder, string text) =>
        builder.Append(text.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(text);
}
