using System.Text;
using ElnoRa.Contracts;

namespace ElnoRa.Agent;

public sealed partial class LocalDrareriaStageFivePlanProvider
{
    private static DrareriaStageFiveMaterialEnvelope? Read(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists
            || file.Attributes.HasFlag(FileAttributes.ReparsePoint)
            || file.Length is 0 or > MaximumMaterialBytes)
        {
            return null;
        }
        try
        {
            return ElnoRaJson.Deserialize<DrareriaStageFiveMaterialEnvelope>(
                File.ReadAllText(path, new UTF8Encoding(false, true)));
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or DecoderFallbackException)
        {
            return null;
        }
    }
}
