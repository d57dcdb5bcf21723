using ElnoRa.Core;
using Microsoft.Win32;

namespace ElnoRa.Agent;

/// <summary>
/// Reads the stage-5 keys trusted machine-wide from
/// HKLM\SOFTWARE\ElnoRa\Drareria\StageFiveTrustedKeys\&lt;keyId&gt; (values Issuer, X, Y).
/// Only administrators can write that key, so a user-writable file cannot add trust.
/// </summary>
public sealed class WindowsMachineDrareriaStageFiveTrustedKeyResolver : IDrareriaStageFiveTrustedKeyResolver
{
    private const string TrustedKeysPath = @"SOFTWARE\ElnoRa\Drareria\StageFiveTrustedKeys";

    public DrareriaTrustedEs256PublicKey? Resolve(string issuer, string keyId)
    {
        // keyId becomes a registry subkey name. Rejecting slashes keeps it a single child of
        // TrustedKeysPath rather than a deeper path. Over 128 characters, or blank, yields null.
        if (string.IsNullOrWhiteSpace(issuer)
            || string.IsNullOrWhiteSpace(keyId)
            || keyId.Length > 128
            || keyId.IndexOfAny(['\\', '/']) >= 0)
        {
            return null;
        }
        // The 64-bit view is opened explicitly so a 32-bit process reads the same key instead of a
        // redirected one.
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = machine.OpenSubKey(TrustedKeysPath + "\\" + keyId, writable: false);
        // A missing key, any non-string value, or an issuer that differs even in case yields null.
        if (key?.GetValue("Issuer") is not string trustedIssuer
            || key.GetValue("X") is not string x
            || key.GetValue("Y") is not string y
            || !string.Equals(trustedIssuer, issuer, StringComparison.Ordinal))
        {
            return null;
        }
        return new DrareriaTrustedEs256PublicKey { Issuer = trustedIssuer, KeyId = keyId, X = x, Y = y };
    }
}
