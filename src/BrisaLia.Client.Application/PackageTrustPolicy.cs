using System.Text.Json.Serialization;

namespace BrisaLia.Client.Application;

/// <summary>
/// Publisher keys pinned for one product. A build pins them by embedding <c>package-trust.json</c> in this assembly;
/// without it nothing is pinned and no product is protected.
/// </summary>
public sealed record PackageTrustPolicy
{
    public const string ResourceName = "package-trust.json";

    [JsonPropertyName("product_id")] public required string ProductId { get; init; }
    [JsonPropertyName("keys")] public required IReadOnlyDictionary<string, PackagePublicKey> Keys { get; init; }

    public bool AppliesTo(string productId) => Keys.Count > 0 && ProductId.Equals(productId, StringComparison.Ordinal);

    public static PackageTrustPolicy LoadBuildTrust()
    {
        var assembly = typeof(PackageTrustPolicy).Assembly;
        var name = assembly.GetManifestResourceNames()
            .FirstOrDefault(item => item.EndsWith(ResourceName, StringComparison.OrdinalIgnoreCase));
        if (name is null)
            return new PackageTrustPolicy { ProductId = string.Empty, Keys = new Dictionary<string, PackagePublicKey>() };
        using var stream = assembly.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream);
        return JsonSupport.Deserialize<PackageTrustPolicy>(reader.ReadToEnd());
    }
}
