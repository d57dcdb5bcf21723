/*
 * Builds and checks release evidence that a Windows installer and every .exe and .dll in a zipped
 * internal package carry Authenticode signatures from one approved certificate, each signer with
 * an RFC 3161 timestamp. InspectRelease first validates artifact names, the zip layout, the
 * packaged EULA and the installer version resource. It then passes each binary to InspectPath or
 * InspectBytes, which run WinVerifyTrust, pull the PKCS#7 blob out of the PE certificate table,
 * and walk its signers and nested signatures through InspectCms. The per-binary records are sorted
 * by path into one document, and EnsureEquivalent compares such a document field by field with a
 * recomputed one. Every failure is thrown through Invalid as the same exception type and code.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElnoRa.Licensing.Windows;

/// <summary>
/// Holds no state between calls; each check reopens the zip itself rather than sharing an archive.
/// </summary>
internal static class AuthenticodeRfc3161Inspector
{
    /// <summary>
    /// A signer may carry an unsigned attribute with this OID that holds further signatures.
    /// InspectCms decodes and inspects these recursively.
    /// </summary>
    private const string NestedSignatureOid = "1.3.6.1.4.1.311.2.4.1";
    /// <summary>
    /// This is the only hash algorithm accepted for a timestamp's message imprint, and it is also
    /// the value recorded as MessageImprintAlgorithmOid.
    /// </summary>
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
    /// <summary>
    /// 536,870,912 bytes is 512 MiB. Each binary is buffered whole in memory, and this cap keeps
    /// the int casts in the buffer allocations in range.
    /// </summary>
    private const int MaximumBinaryBytes = 536_870_912;
    private const int MaximumZipEntries = 20_000;

    /// <summary>
    /// approvedPublisherSha256 must be 64 uppercase hex characters, and both file names must equal
    /// the canonical names for version. The installer is verified from its own path, while packaged
    /// binaries are verified from buffered bytes.
    /// </summary>
    internal static AuthenticodeEvidenceDocument InspectRelease(string installerPath, string internalPackagePath, string version, string approvedPublisherSha256)
    {
        if (!IsSha256(approvedPublisherSha256) ||
            Path.GetFileName(installerPath) != FinalReleaseAttestation.CanonicalInstallerName(version) ||
            Path.GetFileName(internalPackagePath) != FinalReleaseAttestation.CanonicalInternalPackageName(version))
            throw Invalid("Release artifact names or approved publisher are invalid.");
        // These checks run before any signature inspection, so a malformed package or installer is
        // rejected before any binary is extracted.
        EnsureInternalPackageTopology(internalPackagePath, version);
        EnsureProductionEula(internalPackagePath);
        EnsureInstallerVersion(installerPath, version);

        var binaries = new List<AuthenticodeBinaryEvidence>();
        binaries.Add(InspectPath(installerPath, Path.GetFileName(installerPath), approvedPublisherSha256));
        string root = Path.GetFileNameWithoutExtension(internalPackagePath);
        // This pass opens the archive separately from the topology check, so each entry is
        // validated again before its bytes are used.
        using var archive = ZipFile.OpenRead(internalPackagePath);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long declaredBytes = 0;
        foreach (var entry in archive.Entries)
        {
            string safePath = ValidateZipEntry(entry, root);
            if (!paths.Add(safePath)) throw Invalid("Internal package contains a duplicate path: " + safePath + ".");
            if (safePath.EndsWith("/", StringComparison.Ordinal)) continue;
            // Sizes are the entries' declared uncompressed lengths. Checked arithmetic throws
            // OverflowException rather than wrapping.
            declaredBytes = checked(declaredBytes + entry.Length);
            // 4,294,967,296 bytes is 4 GiB, and the cap applies to the sum over all file entries,
            // not only binaries.
            if (declaredBytes > 4_294_967_296L) throw Invalid("Internal package expanded size is excessive.");
            string extension = Path.GetExtension(safePath);
            // Only .exe and .dll entries, matched in any letter case, are signature-checked; every
            // other file only counts toward the size cap.
            if (!extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".dll", StringComparison.OrdinalIgnoreCase))
                continue;
            long entryLength = entry.Length;
            if (entryLength < 1 || entryLength > (long)MaximumBinaryBytes) throw Invalid("Signed binary size is invalid: " + safePath + ".");
            using var stream = entry.Open();
            // The capacity comes from the declared length, which the range check above keeps
            // within int.
            using var buffer = new MemoryStream(checked((int)entry.Length));
            stream.CopyTo(buffer);
            // The declared length comes from the zip header, so a stream that yields fewer bytes
            // is rejected rather than hashed short.
            if (buffer.Length != entry.Length) throw Invalid("Internal package binary is truncated: " + safePath + ".");
            binaries.Add(InspectBytes(buffer.ToArray(), safePath, approvedPublisherSha256));
        }
        // The installer is always the first record, so a count below two means the package held no
        // .exe or .dll.
        if (binaries.Count < 2) throw Invalid("Release evidence must cover the installer and internal binaries.");
        return new AuthenticodeEvidenceDocument
        {
            SchemaVersion = 1,
            Version = version,
            ApprovedPublisherSha256 = approvedPublisherSha256,
            Binaries = binaries.OrderBy(item => item.Path, StringComparer.Ordinal).ToArray()
        };
    }

    /// <summary>
    /// Checks only the zip's shape. It requires 1 to 20,000 entries, every path accepted by
    /// ValidateZipEntry under the root named after the zip, and no path repeated ignoring case. No
    /// name may be used both as a file and as a directory, and at least one entry must be a file.
    /// </summary>
    internal static void EnsureInternalPackageTopology(string internalPackagePath, string version)
    {
        if (Path.GetFileName(internalPackagePath) != FinalReleaseAttestation.CanonicalInternalPackageName(version) ||
            !File.Exists(internalPackagePath))
            throw Invalid("Canonical internal package is missing or misnamed.");
        string root = Path.GetFileNameWithoutExtension(internalPackagePath);
        using var archive = ZipFile.OpenRead(internalPackagePath);
        if (archive.Entries.Count is < 1 or > MaximumZipEntries) throw Invalid("Internal package entry count is invalid.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool hasPayload = false;
        foreach (var entry in archive.Entries)
        {
            string safePath = ValidateZipEntry(entry, root);
            AddZipPath(paths, files, directories, safePath);
            // A package holding only directory entries leaves this false and fails below.
            hasPayload |= !safePath.EndsWith("/", StringComparison.Ordinal);
        }
        if (!hasPayload) throw Invalid("Internal package must contain files under its one root directory.");
    }

    /// <summary>
    /// Requires exactly one entry named root + "/docs/EULA.txt", matched ordinally and so
    /// case-sensitively, with a size from 1 byte to 1 MiB.
    /// </summary>
    private static void EnsureProductionEula(string internalPackagePath)
    {
        string root = Path.GetFileNameWithoutExtension(internalPackagePath);
        string expectedEntry = root + "/docs/EULA.txt";
        using var archive = ZipFile.OpenRead(internalPackagePath);
        var matches = archive.Entries.Where(entry => entry.FullName == expectedEntry).ToArray();
        if (matches.Length != 1 || matches[0].Length is < 1 or > 1_048_576)
            throw Invalid("Internal package is missing its production EULA.");

        string text;
        try
        {
            using var stream = matches[0].Open();
            // The decoder throws on invalid bytes instead of substituting replacement characters.
            // That exception is caught below and rethrown as a release error.
            using var reader = new StreamReader(stream, new UTF8Encoding(false, throwOnInvalidBytes: true), detectEncodingFromByteOrderMarks: true);
            text = reader.ReadToEnd();
        }
        catch (DecoderFallbackException exception)
        {
            throw Invalid("Production EULA is not valid UTF-8: " + exception.Message);
        }
        // Any of the three phrases, in any letter case and anywhere in the text, marks the EULA as
        // a development one.
        if (text.Contains("Development Build", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("development-only", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("development only", StringComparison.OrdinalIgnoreCase))
            throw Invalid("Final release evidence requires a counsel-approved non-development EULA.");
    }

    /// <summary>
    /// Throws unless both documents agree on schema, version and publisher and hold equally long,
    /// non-empty binary lists with identical fields at each index. A null Binaries counts as empty,
    /// so two documents without binaries are still rejected.
    /// </summary>
    internal static void EnsureEquivalent(AuthenticodeEvidenceDocument actual, AuthenticodeEvidenceDocument expected)
    {
        var actualBinaries = actual.Binaries ?? Array.Empty<AuthenticodeBinaryEvidence>();
        var expectedBinaries = expected.Binaries ?? Array.Empty<AuthenticodeBinaryEvidence>();
        bool equivalent = actual.SchemaVersion == expected.SchemaVersion && actual.Version == expected.Version && actual.ApprovedPublisherSha256 == expected.ApprovedPublisherSha256 && actualBinaries.Length > 0 && actualBinaries.Length == expectedBinaries.Length;
        if (equivalent)
        {
            for (int index = 0; index < actualBinaries.Length; index++)
            {
                var a = actualBinaries[index]; var b = expectedBinaries[index];
                // All string fields compare ordinally, so hex case and timestamp text must match
                // exactly.
                equivalent = a.Path == b.Path && a.SizeBytes == b.SizeBytes && a.Sha256 == b.Sha256 && a.SignerCertificateSha256 == b.SignerCertificateSha256 && a.SignerCount == b.SignerCount && a.Rfc3161TokenOid == b.Rfc3161TokenOid && a.Rfc3161TokenSha256 == b.Rfc3161TokenSha256 && a.MessageImprintAlgorithmOid == b.MessageImprintAlgorithmOid && a.TimestampUtc == b.TimestampUtc;
                if (!equivalent) break;
            }
        }
        if (!equivalent) throw Invalid("Authenticode evidence does not match structural verification of the release bytes.");
    }

    /// <summary>
    /// WinVerifyTrust checks the file in place, and then the same file is read once into memory for
    /// structural inspection. That is why InspectBytes is told not to verify trust again.
    /// </summary>
    private static AuthenticodeBinaryEvidence InspectPath(string path, string evidencePath, string approvedPublisherSha256)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536, FileOptions.SequentialScan);
        long length = stream.Length;
        // The range check runs before the int cast below, so the checked cast cannot overflow.
        if (length < 1 || length > (long)MaximumBinaryBytes) throw Invalid("Signed binary size is invalid: " + evidencePath + ".");
        VerifyWindowsTrust(path);
        var bytes = new byte[checked((int)stream.Length)];
        // ReadExactly throws if the stream yields fewer bytes than its reported length.
        stream.ReadExactly(bytes);
        return InspectBytes(bytes, evidencePath, approvedPublisherSha256, verifyWindowsTrust: false);
    }

    /// <summary>
    /// Builds one evidence record in four steps: a trust check, extraction of the single embedded
    /// PKCS#7 blob, signature checks on the outer CMS and every signer via InspectCms, and hashes
    /// of the file and its timestamp tokens.
    /// </summary>
    private static AuthenticodeBinaryEvidence InspectBytes(byte[] bytes, string path, string approvedPublisherSha256, bool verifyWindowsTrust = true)
    {
        if (verifyWindowsTrust) VerifyWindowsTrust(bytes, Path.GetExtension(path));
        byte[] pkcs7 = ReadEmbeddedPkcs7(bytes);
        var cms = new SignedCms();
        cms.Decode(pkcs7);
        // With verifySignatureOnly set, the signatures are checked cryptographically but no
        // certificate chain is built or validated.
        cms.CheckSignature(verifySignatureOnly: true);
        var tokens = new List<byte[]>();
        var timestamps = new List<DateTimeOffset>();
        int signerCount = 0;
        InspectCms(cms, approvedPublisherSha256, tokens, timestamps, ref signerCount, depth: 0);
        // InspectCms adds exactly one token per signer or throws, so in practice this rejects a
        // structure with no signers.
        if (signerCount < 1 || tokens.Count != signerCount) throw Invalid("Every Authenticode signer must have one RFC3161 token: " + path + ".");
        using var tokenStream = new MemoryStream();
        using (var tokenWriter = new BinaryWriter(tokenStream, Encoding.UTF8, leaveOpen: true))
        {
            // Each token is written as a 4-byte little-endian length followed by its bytes, so
            // token boundaries are part of the hash. For example, tokens of 3 and 5 bytes give a
            // 16-byte stream, in the depth-first order InspectCms visits signers.
            foreach (byte[] token in tokens) { tokenWriter.Write(token.Length); tokenWriter.Write(token); }
        }
        // The recorded timestamp is the earliest one across all signers, nested ones included.
        var inspection = new AuthenticodeInspection(approvedPublisherSha256, signerCount, Convert.ToHexString(SHA256.HashData(tokenStream.ToArray())), Sha256Oid, timestamps.Min());
        return new AuthenticodeBinaryEvidence
        {
            Path = path,
            SizeBytes = bytes.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
            SignerCertificateSha256 = inspection.SignerCertificateSha256,
            SignerCount = inspection.SignerCount,
            Rfc3161TokenOid = "1.2.840.113549.1.9.16.2.14",
            Rfc3161TokenSha256 = inspection.Rfc3161TokenSha256,
            MessageImprintAlgorithmOid = inspection.MessageImprintAlgorithmOid,
            TimestampUtc = inspection.TimestampUtc.ToUniversalTime().ToString("O")
        };
    }

    /// <summary>
    /// Walks one CMS level. Each signer must use the approved certificate and carry exactly one
    /// id-aa-timeStampToken attribute. That token must decode with no trailing bytes, use SHA-256
    /// for its imprint, be bound to the signer's signature, and be at most five minutes in the
    /// future. Nested signatures recurse with depth + 1, and depths 0 through 8 are accepted.
    /// signerCount and both collections accumulate across the whole tree.
    /// </summary>
    private static void InspectCms(SignedCms cms, string approvedPublisherSha256, ICollection<byte[]> timestampTokens, ICollection<DateTimeOffset> timestamps, ref int signerCount, int depth)
    {
        if (depth > 8 || cms.SignerInfos.Count < 1) throw Invalid("Authenticode signer structure is invalid.");
        foreach (SignerInfo signer in cms.SignerInfos)
        {
            signerCount++;
            // A signer with no certificate compares as an empty string and fails.
            if ((signer.Certificate?.GetCertHashString(HashAlgorithmName.SHA256) ?? "") != approvedPublisherSha256)
                throw Invalid("Authenticode signer does not match the approved publisher.");
            var timestampAttributes = signer.UnsignedAttributes.Cast<CryptographicAttributeObject>()
                .Where(item => item.Oid?.Value == "1.2.840.113549.1.9.16.2.14").ToArray();
            if (timestampAttributes.Length != 1 || timestampAttributes[0].Values.Count != 1)
                throw Invalid("Authenticode signer is missing a unique id-aa-timeStampToken attribute.");
            byte[] token = timestampAttributes[0].Values[0].RawData;
            // Requiring bytesRead to equal the attribute length rejects trailing data.
            // VerifySignatureForSignerInfo checks that the token's message imprint matches this
            // signer's signature value.
            if (!Rfc3161TimestampToken.TryDecode(token, out var decoded, out int bytesRead) || decoded is null || bytesRead != token.Length ||
                decoded.TokenInfo.HashAlgorithmId.Value != Sha256Oid || !decoded.VerifySignatureForSignerInfo(signer, out _))
                throw Invalid("RFC3161 token is invalid or is not bound to the Authenticode signature.");
            // This checks the timestamp authority's own signature over the token, again without
            // chain building.
            decoded.AsSignedCms().CheckSignature(verifySignatureOnly: true);
            DateTimeOffset timestamp = decoded.TokenInfo.Timestamp;
            // Timestamps up to five minutes ahead of the local clock are tolerated.
            if (timestamp > DateTimeOffset.UtcNow.AddMinutes(5)) throw Invalid("RFC3161 timestamp is in the future.");
            timestampTokens.Add(token);
            timestamps.Add(timestamp);
            // This second pass over the same attributes looks only for nested signatures, after
            // the signer's own timestamp has been recorded.
            foreach (CryptographicAttributeObject unsigned in signer.UnsignedAttributes)
            {
                if (unsigned.Oid?.Value != NestedSignatureOid) continue;
                foreach (AsnEncodedData nested in unsigned.Values)
                {
                    var nestedCms = new SignedCms();
                    nestedCms.Decode(nested.RawData);
                    nestedCms.CheckSignature(verifySignatureOnly: true);
                    InspectCms(nestedCms, approvedPublisherSha256, timestampTokens, timestamps, ref signerCount, depth + 1);
                }
            }
        }
    }

    /// <summary>
    /// Locates the certificate table through the PE optional header's data directory and returns
    /// the content of its one WIN_CERTIFICATE with revision 0x200 and type 2. Other entries are
    /// skipped, but their bounds are still checked.
    /// </summary>
    private static byte[] ReadEmbeddedPkcs7(ReadOnlySpan<byte> file)
    {
        if (file.Length < 64 || file[0] != 'M' || file[1] != 'Z') throw Invalid("Signed binary is not a Windows PE file.");
        // The field at 0x3C holds the offset of the PE signature, and the 64-byte minimum keeps
        // this read in bounds.
        int peOffset = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(0x3C, 4)));
        // The 4-byte signature and 20-byte COFF header must both fit, so at least 24 bytes must
        // follow peOffset.
        if (peOffset < 64 || peOffset > file.Length - 24 || !file.Slice(peOffset, 4).SequenceEqual("PE\0\0"u8))
            throw Invalid("Windows PE header is invalid.");
        int optionalOffset = peOffset + 24;
        // SizeOfOptionalHeader sits at offset 20 of the COFF header.
        ushort optionalSize = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(peOffset + 20, 2));
        // 136 bytes is the smallest PE32 optional header that reaches the end of the certificate
        // directory entry (96 + 5 × 8).
        if (optionalSize < 136 || optionalOffset > file.Length - optionalSize) throw Invalid("Windows PE optional header is invalid.");
        ushort magic = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(optionalOffset, 2));
        // 0x10B is PE32 and 0x20B is PE32+. The wider 64-bit fields shift both the directory count
        // and the directories by 16 bytes.
        int dataDirectoryOffset = magic switch { 0x10B => optionalOffset + 96, 0x20B => optionalOffset + 112, _ => throw Invalid("Windows PE optional header magic is invalid.") };
        int countOffset = magic == 0x10B ? optionalOffset + 92 : optionalOffset + 108;
        uint directoryCount = BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(countOffset, 4));
        // Directory entries are 8 bytes each and the certificate table is index 4. For example, a
        // PE32 header at optionalOffset 0x98 gives entry 0x98 + 96 + 32 = 0x118.
        int entry = dataDirectoryOffset + 4 * 8;
        if (directoryCount <= 4 || entry > optionalOffset + optionalSize - 8) throw Invalid("Windows PE certificate table is missing.");
        // Unlike other directories, this entry holds a file offset rather than an RVA, so it
        // indexes the file bytes directly.
        int offset = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(entry, 4)));
        int size = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(entry + 4, 4)));
        // Writing the test as offset > file.Length - size catches a table running past the end
        // without computing offset + size.
        if (offset <= 0 || size < 8 || offset > file.Length - size) throw Invalid("Windows PE certificate table bounds are invalid.");
        byte[]? pkcs7 = null;
        int cursor = offset, end = offset + size;
        while (cursor < end)
        {
            if (cursor > end - 8) throw Invalid("WIN_CERTIFICATE is truncated.");
            // The length includes this 8-byte header, which is followed by the revision and the
            // certificate type.
            int length = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(cursor, 4)));
            ushort revision = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(cursor + 4, 2));
            ushort type = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(cursor + 6, 2));
            if (length < 8 || cursor > end - length) throw Invalid("WIN_CERTIFICATE length is invalid.");
            if (revision == 0x200 && type == 0x2)
            {
                if (pkcs7 is not null) throw Invalid("Multiple embedded PKCS#7 certificates are not accepted.");
                pkcs7 = file.Slice(cursor + 8, length - 8).ToArray();
            }
            // Entries are 8-byte aligned. A length of 13 advances the cursor by 16, while a
            // multiple of 8 advances by exactly itself.
            cursor = checked(cursor + ((length + 7) & ~7));
        }
        return pkcs7 ?? throw Invalid("Embedded Authenticode PKCS#7 data is missing.");
    }

    private static void EnsureInstallerVersion(string path, string version)
    {
        if (!Version.TryParse(version, out Version? expected)) throw Invalid("Expected installer version is invalid.");
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        bool file = info.FileMajorPart == expected.Major && info.FileMinorPart == expected.Minor && info.FileBuildPart == expected.Build && info.FilePrivatePart == 0;
        bool product = info.ProductMajorPart == expected.Major && info.ProductMinorPart == expected.Minor && info.ProductBuildPart == expected.Build && info.ProductPrivatePart == 0;
        bool fileText = info.FileVersion == version || info.FileVersion == version + ".0";
        bool productTextExact = info.ProductVersion == version || info.ProductVersion == version + ".0";
        if (!file || !product || !fileText || !productTextExact) throw Invalid("Installer PE FileVersion/ProductVersion do not match " + version + ".");
    }

    /// <summary>
    /// Checks one entry's name and type. It returns the same segments rejoined, with a trailing
    /// slash kept for directories.
    /// </summary>
    private static string ValidateZipEntry(ZipArchiveEntry entry, string expectedRoot)
    {
        string path = entry.FullName;
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\\', StringComparison.Ordinal) || path.Contains(':', StringComparison.Ordinal) || path.StartsWith("/", StringComparison.Ordinal) || Path.IsPathRooted(path))
            throw Invalid("Internal package contains an unsafe path: " + path + ".");
        bool directory = path.EndsWith("/", StringComparison.Ordinal);
        // For example, "Pkg/bin/app.exe" gives three segments, and "Pkg/bin/" gives ["Pkg","bin"]
        // marked as a directory. "Pkg/a//b" yields an empty segment that fails below.
        string[] parts = path.TrimEnd('/').Split('/');
        // A file at the archive top level, or any entry outside the root, fails; only a directory
        // entry may be the root alone.
        if (parts.Length < 1 || parts[0] != expectedRoot || (!directory && parts.Length < 2) ||
            parts.Any(item => string.IsNullOrEmpty(item) || item is "." or ".." || item.EndsWith(" ", StringComparison.Ordinal) || item.EndsWith(".", StringComparison.Ordinal)))
            throw Invalid($"Internal package must contain exactly root {expectedRoot}: {path}.");
        // The high 16 bits of the external attributes hold a Unix mode. 0x8000 is a regular file,
        // 0x4000 a directory, and 0 means no Unix type was recorded; any other type is rejected.
        int type = (entry.ExternalAttributes >> 16) & 0xF000;
        bool unsupportedType = type is not (0 or 0x8000 or 0x4000);
        bool reparsePoint = (entry.ExternalAttributes & 0b10000000000) != 0; // FILE_ATTRIBUTE_REPARSE_POINT.
        if (unsupportedType || reparsePoint || (directory && entry.Length != 0)) throw Invalid("Internal package entry type is unsafe: " + path + ".");
        return string.Join('/', parts) + (directory ? "/" : "");
    }

    /// <summary>
    /// Records a path and its ancestors in case-insensitive sets, with the same outcome whatever
    /// the entry order. For example, file "R/a" followed by "R/a/b" fails the parent check. "R/a/b"
    /// followed by file "R/a" also fails, because "R/a" was already registered as a directory.
    /// </summary>
    private static void AddZipPath(HashSet<string> paths, HashSet<string> files, HashSet<string> directories, string path)
    {
        bool directory = path.EndsWith("/", StringComparison.Ordinal);
        string name = path.TrimEnd('/');
        if (!paths.Add(path) || (directory && files.Contains(name)) || (!directory && directories.Contains(name)))
            throw Invalid("Internal package contains a duplicate file/directory path: " + path + ".");
        // Every prefix ending before a slash is a parent; for "R/x/y" these are "R" and "R/x".
        for (int slash = name.IndexOf('/'); slash >= 0; slash = name.IndexOf('/', slash + 1))
        {
            string parent = name[..slash];
            if (files.Contains(parent)) throw Invalid("Internal package file conflicts with a child path: " + path + ".");
            directories.Add(parent);
        }
        if (directory) directories.Add(name);
        else files.Add(name);
    }

    /// <summary>
    /// Calls WinVerifyTrust with the generic verify action, no UI and no revocation checking. Any
    /// nonzero status becomes a release error that shows the status in hex.
    /// </summary>
    internal static void VerifyWindowsTrust(string path)
    {
        var fileInfo = new WinTrustFileInfo
        {
            StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            FilePath = Path.GetFullPath(path)
        };
        // The file info must live in unmanaged memory because WinTrustData refers to it by
        // pointer.
        IntPtr unmanaged = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        bool structureWritten = false;
        try
        {
            // StructureToPtr also allocates a native copy of the path string, which
            // DestroyStructure frees. structureWritten keeps that free from running on memory that
            // was never filled.
            Marshal.StructureToPtr(fileInfo, unmanaged, fDeleteOld: false);
            structureWritten = true;
            // With the state action set to ignore, no verification state is kept, so no second
            // closing call is required.
            var trustData = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2,                    // WTD_UI_NONE.
                RevocationChecks = 0,            // WTD_REVOKE_NONE.
                UnionChoice = 1,                 // WTD_CHOICE_FILE.
                FileInfoPointer = unmanaged,
                StateAction = 0,                 // WTD_STATEACTION_IGNORE.
                ProviderFlags = 0x00000010,      // WTD_REVOCATION_CHECK_NONE.
                UiContext = 0
            };
            Guid actionId = WinTrustGenericVerifyV2;
            // The window handle is zero because no UI is requested.
            int status = WinVerifyTrust(IntPtr.Zero, ref actionId, ref trustData);
            if (status != 0) throw Invalid($"Windows Authenticode trust/digest verification failed (0x{status:X8}): {Path.GetFileName(path)}.");
        }
        finally
        {
            if (structureWritten) Marshal.DestroyStructure<WinTrustFileInfo>(unmanaged);
            Marshal.FreeHGlobal(unmanaged);
        }
    }

    /// <summary>
    /// Forces the extension to .dll or .exe so that the cleanup pattern below always matches the
    /// created name.
    /// </summary>
    private static void VerifyWindowsTrust(byte[] bytes, string extension)
    {
        // WinVerifyTrust's file signer requires a filesystem path, so the bytes are
        // written to a private temporary copy that is verified and then removed.
        string safeExtension = extension.Equals(".dll", StringComparison.OrdinalIgnoreCase) ? ".dll" : ".exe";
        // The "N" format gives 32 lowercase hex digits, exactly what the cleanup regex expects.
        string path = Path.Combine(Path.GetTempPath(), "elnora-authenticode-" + Guid.NewGuid().ToString("N") + safeExtension);
        try
        {
            // CreateNew throws if the name already exists, so no existing file is overwritten. The
            // open stream with FileShare.Read keeps others from writing the file during
            // verification.
            using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 65_536, FileOptions.WriteThrough))
            {
                output.Write(bytes);
                // The bytes are flushed to disk before verification so that the path holds the
                // complete content.
                output.Flush(flushToDisk: true);
                VerifyWindowsTrust(path);
            }
        }
        finally
        {
            // This is a random file created immediately above; verify its exact
            // canonical location before deleting it.
            string name = Path.GetFileName(path);
            // The parent directory is compared with the temp directory ignoring case and trailing
            // separators.
            string parent = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
            string expectedParent = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!parent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Equals(expectedParent, StringComparison.OrdinalIgnoreCase) ||
                !Regex.IsMatch(name, "^elnora-authenticode-[0-9a-f]{32}\\.(?:exe|dll)$", RegexOptions.CultureInvariant))
                throw Invalid("Refusing unsafe Authenticode temporary-file cleanup path.");
            // Deletion runs even when verification throws, and a file already gone is not an
            // error.
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>
    /// Accepts exactly 64 uppercase hex digits. Lowercase is rejected, which matches the uppercase
    /// form GetCertHashString produces.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(character =>
        (character >= '0' && character <= '9') ||
        (character >= 'A' && character <= 'F'));
    /// <summary>
    /// All failures share one error code and differ only in their message.
    /// </summary>
    private static ApplicationIntegrityException Invalid(string message) => new("OF-RELEASE-001", message);
    /// <summary>
    /// Action identifier passed to WinVerifyTrust on every call.
    /// </summary>
    private static readonly Guid WinTrustGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr windowHandle, ref Guid actionId, ref WinTrustData trustData);

    /// <summary>
    /// The sequential layout mirrors native WINTRUST_DATA, so field order and widths must match it.
    /// StructSize tells the API how large the passed structure is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        /// <summary>
        /// This points at the unmanaged WinTrustFileInfo because UnionChoice selects the file form.
        /// </summary>
        public IntPtr FileInfoPointer;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }

    /// <summary>
    /// Mirrors WINTRUST_FILE_INFO. FileHandle and KnownSubject are left zero, so the file is
    /// identified only by FilePath.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }
}
