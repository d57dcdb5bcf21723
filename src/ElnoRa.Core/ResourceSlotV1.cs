/*
 * Holds one resource slot a task definition declares, as an immutable record whose every property
 * must appear in imported JSON.
 */
namespace ElnoRa.Core;

/// <summary>
/// One typed resource boundary declared by a portable task definition.
/// </summary>
public sealed record ResourceSlotV1
{
    [System.Text.Json.Serialization.JsonRequired]
    public string Key { get; init; } = "";

    [System.Text.Json.Serialization.JsonRequired]
    public string Kind { get; init; } = "";

    [System.Text.Json.Serialization.JsonRequired]
    public bool Required { get; init; }

    [System.Text.Json.Serialization.JsonRequired]
    public string Access { get; init; } = "";

    /// <summary>
    /// JsonRequired means these defaults apply only to instances built in code. JSON missing any
    /// member fails to bind, so an imported slot never falls back to CreatePolicy Never.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public string CreatePolicy { get; init; } = "Never";

    [System.Text.Json.Serialization.JsonRequired]
    public IReadOnlyList<string> AllowedExtensions { get; init; } = Array.Empty<string>();

    [System.Text.Json.Serialization.JsonRequired]
    public bool AllowUnc { get; init; }

    [System.Text.Json.Serialization.JsonRequired]
    public bool AllowRemovable { get; init; }

    [System.Text.Json.Serialization.JsonRequired]
    public bool ContainsBusinessData { get; init; }

    [System.Text.Json.Serialization.JsonRequired]
    public string Description { get; init; } = "";
}
