/*
 * Checks release files through a native library. It first confirms the library's protocol number,
 * then verifies the ES256 signature of the integrity JWS with the given public key, then hashes
 * each listed file and compares the result with the expected SHA-256 using the library's
 * fixed-time comparison. Every failure surfaces as an ApplicationIntegrityException with a code.
 * Native loading and interop errors, bad hex and overflowing conversions all become
 * OF-INTEGRITY-042.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ElnoRa.Licensing.Windows;

internal static class NativeSecurityCore
{
    private const string LibraryName = "ElnoRa.Security.Native.x64.dll";
    [DllImport(LibraryName, ExactSpelling = true)]
    private static extern int OFSecurityProtocol();
    [DllImport(LibraryName, ExactSpelling = true)]
    private static extern int OFSecurityFixedTimeEquals([In] byte[] left, [In] byte[] right, uint length);
    [DllImport(LibraryName, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int OFSecuritySha256FileW([MarshalAs(UnmanagedType.LPWStr)] string path, [Out] byte[] output, uint outputCapacity);
    [DllImport(LibraryName, ExactSpelling = true)]
    private static extern int OFSecurityVerifyEs256([In] byte[] x, uint xLength, [In] byte[] y, uint yLength,
        [In] byte[] data, uint dataLength, [In] byte[] signature, uint signatureLength);

    public static void VerifyIntegrity(string root, string integrityJws, Es256PublicJwk publicKey,
        IReadOnlyCollection<ApplicationIntegrityFile> files)
    {
        try
        {
            if (OFSecurityProtocol() != 1)
                throw Failure("OF-INTEGRITY-040", "The native security-core protocol is incompatible.");
            VerifyJwsSignature(integrityJws, publicKey);
            // Files are checked in order and the first mismatch throws. An empty collection passes
            // once the signature check succeeds.
            foreach (var file in files)
            {
                var full = ResolveInside(root, file.Path);
                // The 32-byte buffer matches a SHA-256 digest. A nonzero status from the native
                // hash rejects the file just as a digest mismatch does. Bad hex in the expected
                // value throws FormatException, which is mapped below.
                var actual = new byte[32];
                var status = OFSecuritySha256FileW(full, actual, (uint)actual.Length);
                var expected = Convert.FromHexString(file.Sha256);
                if (status != 0 || OFSecurityFixedTimeEquals(expected, actual, (uint)actual.Length) != 1)
                    throw Failure("OF-INTEGRITY-041", $"Native security verification rejected {file.Path}.");
            }
        }
        catch (ApplicationIntegrityException)
        {
            // Rethrowing keeps the specific integrity codes from being rewrapped as
            // OF-INTEGRITY-042 by the next handler.
            throw;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException or
            SEHException or FormatException or OverflowException)
        {
            throw Failure("OF-INTEGRITY-042", $"The native security core could not verify this release: {ex.GetType().Name}");
        }
    }

    private static void VerifyJwsSignature(string integrityJws, Es256PublicJwk publicKey)
    {
        // A compact JWS has header, payload and signature parts. The signing input is the ASCII
        // text of the first two parts joined by a dot.
        var parts = integrityJws.Trim().Split('.');
        if (parts.Length != 3) throw Failure("OF-INTEGRITY-043", "The native security core received malformed integrity JWS.");
        // The JWK's X and Y coordinates are decoded from base64url and passed to the native
        // verifier as raw bytes.
        var x = StrictJws.DecodeBase64Url(publicKey.X); var y = StrictJws.DecodeBase64Url(publicKey.Y);
        var signature = StrictJws.DecodeBase64Url(parts[2]);
        var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        if (OFSecurityVerifyEs256(x, (uint)x.Length, y, (uint)y.Length, signingInput, (uint)signingInput.Length,
                signature, (uint)signature.Length) != 1)
            throw Failure("OF-INTEGRITY-044", "The native security core rejected the integrity publisher signature.");
    }

    private static string ResolveInside(string root, string relative)
    {
        // Trailing separators are trimmed so that the prefix check adds exactly one separator.
        // Forward slashes in listed paths become the platform separator. With root C:\App,
        // ..\Other\a.dll resolves to C:\Other\a.dll and is rejected. C:\AppData\x fails against
        // the prefix C:\App\, and so does a path equal to the root itself.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw Failure("OF-INTEGRITY-045", "A native security-core path escaped the product directory.");
        return full;
    }

    private static ApplicationIntegrityException Failure(string code, string message)
    { return new ApplicationIntegrityException(code, message); }
}
