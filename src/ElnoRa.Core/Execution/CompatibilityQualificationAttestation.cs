/*
 * Immutable records that carry compatibility qualification data: an attestation for one
 * environment with its per-case results, a matrix definition listing the cases and engines each
 * environment label must cover, and a pass or fail result for one matrix cell. The three link only
 * by shared string values such as EnvironmentLabel, MatrixId, AttestationId and the golden set
 * fields. Values are set with init accessors, so copies with changes are made with a with
 * expression.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public sealed record CompatibilityQualificationAttestation
{
    /// <summary>
    /// The schema version defaults to 1 when a creator does not set it.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public string AttestationId { get; init; } = "";
    public string ContentHash { get; init; } = "";
    public string MatrixId { get; init; } = "";
    public string QualificationId { get; init; } = "";
    public string EnvironmentLabel { get; init; } = "";
    public string ProductVersion { get; init; } = "";
    public string PlanHash { get; init; } = "";
    public string GoldenSetId { get; init; } = "";
    public string GoldenSetVersion { get; init; } = "";
    public string GoldenSetHash { get; init; } = "";
    public EnvironmentFingerprint Environment { get; init; } = new();
    public DateTimeOffset StartedAtUtc { get; init; }
    public DateTimeOffset FinishedAtUtc { get; init; }
    public bool LiveExecutionAuthorized { get; init; }
    public bool Refused { get; init; }
    public string RefusalCode { get; init; } = "";
    public bool Passed { get; init; }
    public bool RuntimeAuthorization { get; init; }
    /// <summary>
    /// Generated record equality compares this list by reference, so two attestations holding equal
    /// but separate case lists are not equal.
    /// </summary>
    public IReadOnlyList<CompatibilityCaseAttestation> Cases { get; init; } =
        Array.Empty<CompatibilityCaseAttestation>();
}

public sealed record CompatibilityMatrixRequirement
{
    public string EnvironmentLabel { get; init; } = "";
    /// <summary>
    /// The required lists default to empty arrays rather than null.
    /// </summary>
    public IReadOnlyList<string> RequiredCaseIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> RequiredEngines { get; init; } = Array.Empty<string>();
}

public sealed record CompatibilityMatrixDefinition
{
    public int SchemaVersion { get; init; } = 1;
    public string MatrixId { get; init; } = "";
    public string ProductVersion { get; init; } = "";
    public string GoldenSetId { get; init; } = "";
    public string GoldenSetVersion { get; init; } = "";
    public string GoldenSetHash { get; init; } = "";
    public IReadOnlyList<CompatibilityMatrixRequirement> Requirements { get; init; } =
        Array.Empty<CompatibilityMatrixRequirement>();
}

public sealed record CompatibilityMatrixCellResult
{
    public string EnvironmentLabel { get; init; } = "";
    public string AttestationId { get; init; } = "";
    public string EnvironmentFingerprintId { get; init; } = "";
    public bool Passed { get; init; }
    /// <summary>
    /// Reason codes default to an empty array when the cell sets none.
    /// </summary>
    public IReadOnlyList<string> ReasonCodes { get; init; } = Array.Empty<string>();
}
