namespace ElnoRa.Core;

/// <summary>Trust tier of a registered implementation; the default grants no trust.</summary>
public enum DrareriaImplementationTrustTier
{
    Untrusted = 0,
    AdapterCertified = 1,
    Verified = 2
}
