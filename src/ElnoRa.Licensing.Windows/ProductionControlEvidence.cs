/*
 * Immutable JSON record pairing a control with an evidence SHA-256 and a reference; all three
 * properties are required.
 */
using System.Text.Json.Serialization;

namespace ElnoRa.Licensing.Windows;

public sealed record ProductionControlEvidence
{
    [JsonPropertyName("control")] public required string Control { get; init; }
    [JsonPropertyName("evidenceSha256")] public required string EvidenceSha256 { get; init; }
    [JsonPropertyName("reference")] public required string Reference { get; init; }
}
