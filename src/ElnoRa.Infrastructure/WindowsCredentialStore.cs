using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ElnoRa.Infrastructure;

/// <summary>
/// Generic credentials in the Windows Credential Manager (advapi32 CredWriteW/CredReadW/CredDeleteW).
/// Tasks store only the credential id; the secret stays in the current user's vault.
/// </summary>
public sealed class WindowsCredentialStore
{
    private const string TargetPrefix = "ElnoRa:";
    private const uint CredTypeGeneric = 1;
    private const uint CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;
    private const int MaximumSecretBytes = 2560;

    public bool Exists(string id) => Read(id) is not null;

    public string? Read(string id)
    {
        var target = Target(id);
        if (!CredReadW(target, CredTypeGeneric, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound) return null;
            throw new Win32Exception(error, "The Windows credential could not be read.");
        }
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            return credential.CredentialBlobSize == 0
                ? ""
                : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
        }
        finally
        {
            CredFree(pointer);
        }
    }

    public void Save(string id, string secret)
    {
        ArgumentNullException.ThrowIfNull(secret);
        var target = Target(id);
        var blobSize = secret.Length * 2;
        if (blobSize > MaximumSecretBytes) throw new ArgumentException("The credential secret is too long.", nameof(secret));
        var blob = Marshal.StringToHGlobalUni(secret);
        try
        {
            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = target,
                CredentialBlobSize = (uint)blobSize,
                CredentialBlob = blob,
                Persist = CredPersistLocalMachine,
                UserName = Environment.UserName
            };
            if (!CredWriteW(ref credential, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "The Windows credential could not be saved.");
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(blob);
        }
    }

    public void Delete(string id)
    {
        if (!CredDeleteW(Target(id), CredTypeGeneric, 0))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorNotFound) throw new Win32Exception(error, "The Windows credential could not be deleted.");
        }
    }

    private static string Target(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || id.Trim().Length > 256)
            throw new ArgumentException("The credential id must not be empty and must not exceed 256 characters.", nameof(id));
        return TargetPrefix + id.Trim();
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredReadW(string target, uint type, uint flags, out nint credential);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredWriteW(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredDeleteW(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);
}
