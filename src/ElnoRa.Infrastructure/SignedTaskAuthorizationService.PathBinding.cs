using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed partial class SignedTaskAuthorizationService
{
    /// <summary>
    /// Resolves a File or Directory slot to an absolute path and records hashes of it. Rejects
    /// disallowed extensions, network or removable media the slot forbids, missing paths unless
    /// creation was approved, and a reparse point on the path or any ancestor.
    /// </summary>
    private static SignedTaskBindingEntryV1 ValidatePathBinding(ResourceSlotV1 slot, string value, bool approvedCreate, DateTimeOffset nowUtc)
    {
        string path;
        try { path = Path.GetFullPath(value.Trim()); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw GateFailure("TASK_BINDING_REQUIRED", "ResourceSlot " + slot.Key + " path is invalid.", exception);
        }
        var isDirectory = slot.Kind == "Directory";
        // The extension is lowercased before the ordinal match, so "Report.XLSX" checks ".xlsx".
        // An empty AllowedExtensions list accepts any file.
        if (!isDirectory && slot.AllowedExtensions.Count > 0 && !slot.AllowedExtensions.Contains(Path.GetExtension(path).ToLowerInvariant(), StringComparer.Ordinal))
            Fail("TASK_BINDING_REQUIRED", "ResourceSlot " + slot.Key + " file extension is not allowed.");
        var isUnc = path.StartsWith(@"\\", StringComparison.Ordinal);
        var driveType = DriveType.Unknown;
        // If DriveInfo rejects the root, the type stays Unknown and the path counts as neither
        // removable nor mapped.
        try { driveType = new DriveInfo(Path.GetPathRoot(path)!).DriveType; }
        catch (ArgumentException) { }
        var isRemovable = driveType == DriveType.Removable;
        // A UNC path is flagged only as IsUnc, never also as a mapped drive.
        var isMappedDrive = !isUnc && driveType == DriveType.Network;
        if ((isUnc || isMappedDrive) && !slot.AllowUnc) Fail("TASK_BINDING_ACCESS_DENIED", "ResourceSlot " + slot.Key + " does not allow network paths.");
        if (isRemovable && !slot.AllowRemovable) Fail("TASK_BINDING_ACCESS_DENIED", "ResourceSlot " + slot.Key + " does not allow removable media.");
        var exists = isDirectory ? Directory.Exists(path) : File.Exists(path);
        if (!exists)
        {
            // Only an explicitly approved output directory may be created by the binding itself.
            if (!approvedCreate || !isDirectory || slot.CreatePolicy == "Never" || slot.Access is "Read" or "Execute")
                Fail("TASK_BINDING_PATH_MISSING", "ResourceSlot " + slot.Key + " path does not exist.");
            Directory.CreateDirectory(path);
        }
        if (HasReparsePoint(path)) Fail("TASK_BINDING_ACCESS_DENIED", "ResourceSlot " + slot.Key + " path involves a reparse point.");
        string contentIdentity;
        try
        {
            // Read and Execute files are identified by content, so editing them later counts as
            // drift. Directories and writable files are identified by path, with a trailing
            // separator trimmed so "C:\out\" and "C:\out" match.
            contentIdentity = !isDirectory && slot.Access is "Read" or "Execute" ? FileSha256(path) : HashText(isDirectory ? path.TrimEnd(Path.DirectorySeparatorChar) : path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw GateFailure("TASK_BINDING_ACCESS_DENIED", "ResourceSlot " + slot.Key + " path cannot be read.", exception);
        }
        return new SignedTaskBindingEntryV1
        {
            SlotKey = slot.Key,
            Kind = slot.Kind,
            Access = slot.Access,
            LocalReferenceHash = HashText(value),
            TargetContentHash = contentIdentity,
            VolumeIdentityHash = HashText(Path.GetPathRoot(path)!.ToUpperInvariant()),
            PermissionFingerprint = HashText(slot.Access),
            IsUnc = isUnc,
            IsRemovable = isRemovable,
            IsMappedDrive = isMappedDrive,
            HasReparsePoint = false,
            ValidatedAt = Timestamp(nowUtc),
            ValidationCode = "TASK_BINDING_VALID"
        };
    }
}
