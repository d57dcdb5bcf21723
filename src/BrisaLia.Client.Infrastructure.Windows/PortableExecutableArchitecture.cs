namespace BrisaLia.Client.Infrastructure.Windows;

internal static class PortableExecutableArchitecture
{
    /// <summary>
    /// Returns x86, x64 or arm64 for known COFF machine values, unknown-0x plus four hex digits for
    /// any other value, and unknown when the file cannot be opened or is too short.
    /// </summary>
    public static string Read(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);
            // Read the DOS MZ header field that contains the PE header offset.
            stream.Seek(0x3C, SeekOrigin.Begin);
            int peOffset = reader.ReadInt32();
            // Skip the PE signature and read the COFF machine field.
            stream.Seek(peOffset + 4, SeekOrigin.Begin);

            ushort machine = reader.ReadUInt16();
            return machine switch
            {
                0x014C => "x86",
                0x8664 => "x64",
                0xAA64 => "arm64",
                _ => $"unknown-0x{machine:X4}"
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return "unknown";
        }
    }
}
