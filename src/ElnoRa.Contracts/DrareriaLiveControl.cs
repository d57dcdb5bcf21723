namespace ElnoRa.Contracts;

/// <summary>
/// The live DRARERIA control file of a runtime attempt directory: the current kill-switch state,
/// rewritten whenever the settings change while the attempt runs (context.json keeps the value
/// captured at attempt creation).
/// </summary>
public static class DrareriaLiveControl
{
    public const string FileName = "drareria-live-control.json";

    public static void Write(string runtimeDirectory, bool killSwitchEngaged)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeDirectory);
        var directory = Path.GetFullPath(runtimeDirectory);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, FileName);
        // A unique temporary name in the same directory keeps concurrent writers apart. The Move
        // then replaces the file in one step, so a reader never sees a half-written file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, ElnoRaJson.Serialize(new DrareriaLiveControlDocument
            {
                KillSwitchEngaged = killSwitchEngaged,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            }));
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // The temporary file is left behind only if writing or moving failed; after a
            // successful Move it no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

public sealed record DrareriaLiveControlDocument
{
    public int SchemaVersion { get; init; } = 1;
    public bool KillSwitchEngaged { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
}
