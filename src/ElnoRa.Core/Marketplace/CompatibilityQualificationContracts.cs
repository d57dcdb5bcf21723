using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

/// <summary>Exact declared cell in a product backward-compatibility matrix.</summary>
public sealed record CompatibilityMatrixRequirement
{
    /// <summary>Stable immutable environment label.</summary>
    public required string EnvironmentLabel { get; init; }

    /// <summary>Regression fixture identities required in this environment.</summary>
    public IReadOnlyList<string> RequiredCaseIds { get; init; } = Array.Empty<string>();

    /// <summary>Runtime engines required in this environment.</summary>
    public IReadOnlyList<string> RequiredEngines { get; init; } = Array.Empty<string>();
}

/// <summary>Product-defined [version × environment] compatibility contract.</summary>
public sealed record CompatibilityMatrixDefinition
{
    /// <summary>Definition schema version.</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Stable matrix identity.</summary>
    public required string MatrixId { get; init; }

    /// <summary>Product version whose backward contracts are under test.</summary>
    public required string ProductVersion { get; init; }

    /// <summary>Golden document-set identity.</summary>
    public required string GoldenSetId { get; init; }

    /// <summary>Golden document-set version.</summary>
    public required string GoldenSetVersion { get; init; }

    /// <summary>Digest of the golden document-set manifest.</summary>
    public required string GoldenSetHash { get; init; }

    /// <summary>Exactly one requirement per environment label.</summary>
    public required IReadOnlyList<CompatibilityMatrixRequirement> Requirements { get; init; }
}

/// <summary>One regression-corpus case within a qualification attestation.</summary>
public sealed record CompatibilityCaseAttestation
{
    /// <summary>Stable regression fixture identity.</summary>
    public required string CaseId { get; init; }

    /// <summary>Engine that produced the observed status.</summary>
    public required string Engine { get; init; }

    /// <summary>Status required by the product contract or baseline.</summary>
    public required string ExpectedStatus { get; init; }

    /// <summary>Status produced by the current run.</summary>
    public required string ActualStatus { get; init; }

    /// <summary>Bounded refusal or failure code, empty on success.</summary>
    public string ErrorCode { get; init; } = "";

    /// <summary>SHA-256 hash of retained case evidence.</summary>
    public required string EvidenceHash { get; init; }

    /// <summary>Case passed its deterministic expectations.</summary>
    public bool Passed { get; init; }
}

/// <summary>Hash-bound runtime/environment claim. Exclusive live authority is preserved in the environment contract.</summary>
public sealed record CompatibilityQualificationAttestation
{
    /// <summary>Attestation schema version.</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Canonical attestation identity derived from its content hash.</summary>
    public string AttestationId { get; init; } = "";

    /// <summary>Matrix identity under which the result is reusable.</summary>
    public required string MatrixId { get; init; }

    /// <summary>Run/evidence identity. Replays must use a new run identity.</summary>
    public required string QualificationId { get; init; }

    /// <summary>Supported execution environment label.</summary>
    public required string EnvironmentLabel { get; init; }

    /// <summary>Product release under qualification.</summary>
    public required string ProductVersion { get; init; }

    /// <summary>Document set used by the regression run.</summary>
    public required string GoldenSetId { get; init; }

    /// <summary>Document-set version used by the regression run.</summary>
    public required string GoldenSetVersion { get; init; }

    /// <summary>Digest of the bounded check plan.</summary>
    public required string PlanHash { get; init; }

    /// <summary>Digest of the regression document-set manifest actually used.</summary>
    public required string GoldenSetHash { get; init; }

    /// <summary>Observed runtime and bound execution authority for this environment.</summary>
    public required EnvironmentFingerprint Environment { get; init; }

    /// <summary>Per-case results; at least one case is required for a pass.</summary>
    public IReadOnlyList<CompatibilityCaseAttestation> Cases { get; init; } = Array.Empty<CompatibilityCaseAttestation>();

    /// <summary>UTC run start.</summary>
    public DateTimeOffset StartedAtUtc { get; init; }

    /// <summary>UTC run finish.</summary>
    public DateTimeOffset FinishedAtUtc { get; init; }

    /// <summary>Whole qualification passed.</summary>
    public bool Passed { get; init; }

    /// <summary>Whole qualification was intentionally refused.</summary>
    public bool Refused { get; init; }

    /// <summary>Bound exclusive live authority is offered.</summary>
    public bool LiveExecutionAuthorized { get; init; }

    /// <summary>Stable refusal or failure code, empty on success.</summary>
    public string RefusalCode { get; init; } = "";

    /// <summary>Core does not trust a qualification result as live runtime authority. Keep false.</summary>
    public bool RuntimeAuthorization { get; init; }

    /// <summary>SHA-256 of canonical attestation.</summary>
    public string ContentHash { get; init; } = "";
}

/// <summary>Deterministic aggregation of an exact [version × environment] matrix.</summary>
public sealed record CompatibilityMatrixReport
{
    /// <summary>Report schema version.</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Canonical report identity derived from its sealed content hash.</summary>
    public string ReportId { get; init; } = "";

    /// <summary>Matrix identity.</summary>
    public required string MatrixId { get; init; }

    /// <summary>Definition content hash evaluated by this report.</summary>
    public required string DefinitionHash { get; init; }

    /// <summary>Product version under release qualification.</summary>
    public required string ProductVersion { get; init; }

    /// <summary>Expected golden set identity.</summary>
    public required string GoldenSetId { get; init; }

    /// <summary>Expected golden set version.</summary>
    public required string GoldenSetVersion { get; init; }

    /// <summary>Expected golden set digest.</summary>
    public required string GoldenSetHash { get; init; }

    /// <summary>Report generation time in UTC.</summary>
    public DateTimeOffset GeneratedAtUtc { get; init; }

    /// <summary>Every required cell passed.</summary>
    public bool Passed { get; init; }

    /// <summary>Core does not trust a qualification result as live runtime authority. Keep false.</summary>
    public bool RuntimeAuthorization { get; init; }

    /// <summary>Ordered refusal codes; empty when passed.</summary>
    public IReadOnlyList<string> ReasonCodes { get; init; } = Array.Empty<string>();

    /// <summary>Ordered required matrix cells.</summary>
    public IReadOnlyList<CompatibilityMatrixCellResult> Cells { get; init; } = Array.Empty<CompatibilityMatrixCellResult>();

    /// <summary>SHA-256 of canonical report.</summary>
    public string ContentHash { get; init; } = "";
}

/// <summary>One result in the versioned compatibility matrix.</summary>
public sealed record CompatibilityMatrixCellResult
{
    /// <summary>Required supported environment label.</summary>
    public required string EnvironmentLabel { get; init; }

    /// <summary>Accepted attestation identity; empty when missing.</summary>
    public string AttestationId { get; init; } = "";

    /// <summary>Observed environment fingerprint identity.</summary>
    public string EnvironmentFingerprintId { get; init; } = "";

    /// <summary>Required cell passed completely.</summary>
    public bool Passed { get; init; }

    /// <summary>Ordered bounded failure codes.</summary>
    public IReadOnlyList<string> ReasonCodes { get; init; } = Array.Empty<string>();
}

/// <summary>Neutral configuration, compatibility, and sealing rules for product qualification evidence.</summary>
public static class CompatibilityQualificationPolicy
{
    /// <summary>Returns a canonical self-describing qualification attestation.</summary>
    public static CompatibilityQualificationAttestation Seal(CompatibilityQualificationAttestation draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The embedded fingerprint is resealed with its id and hash cleared, so any fingerprint id
        // or hash supplied in the draft is replaced by the recomputed one.
        EnvironmentFingerprint environment = DrareriaExecutionContractBuilder.Seal(draft.Environment with { FingerprintId = "", ContentHash = "" });
        // Identity and hash are blanked before hashing so the digest never covers itself. Text
        // fields are trimmed and lowercased, so case and whitespace differences give the same
        // hash. RuntimeAuthorization is forced false whatever the draft says.
        CompatibilityQualificationAttestation sealed_ = draft with
        {
            AttestationId = "",
            ContentHash = "",
            MatrixId = Normalize(draft.MatrixId),
            QualificationId = Normalize(draft.QualificationId),
            EnvironmentLabel = Normalize(draft.EnvironmentLabel),
            ProductVersion = Normalize(draft.ProductVersion),
            GoldenSetId = Normalize(draft.GoldenSetId),
            GoldenSetVersion = Normalize(draft.GoldenSetVersion),
            PlanHash = NormalizeHash(draft.PlanHash),
            GoldenSetHash = NormalizeHash(draft.GoldenSetHash),
            RefusalCode = Normalize(draft.RefusalCode),
            Environment = environment,
            StartedAtUtc = draft.StartedAtUtc.ToUniversalTime(),
            FinishedAtUtc = draft.FinishedAtUtc.ToUniversalTime(),
            Cases = NormalizeCases(draft.Cases),
            RuntimeAuthorization = false
        };
        // Validation runs on the normalized form, so an invalid draft throws ArgumentException
        // before any identity is assigned.
        ValidateAttestation(sealed_);
        string hash = DrareriaCanonicalDigest.Sha256(sealed_);
        // The id skips the 7-character prefix (the length of "sha256:" checked by IsSha256) and
        // takes the next 16 characters, giving "qualification-" plus 16 characters.
        return sealed_ with { AttestationId = "qualification-" + hash[7..23], ContentHash = hash };
    }

    /// <summary>Verifies identity, hash, and embedded environment authority without granting live use.</summary>
    public static bool Verify(CompatibilityQualificationAttestation value)
    {
        ArgumentNullException.ThrowIfNull(value);
        try
        {
            // The check reseals a copy with identity cleared. Both the attestation id and the full
            // content hash must match ordinally, and the embedded environment must also verify on
            // its own.
            CompatibilityQualificationAttestation expected = Seal(value with { AttestationId = "", ContentHash = "" });
            return string.Equals(value.AttestationId, expected.AttestationId, StringComparison.Ordinal)
                   && string.Equals(value.ContentHash, expected.ContentHash, StringComparison.Ordinal)
                   && DrareriaExecutionContractBuilder.Verify(value.Environment);
        }
        catch (ArgumentException)
        {
            // Any validation failure during resealing reports false instead of throwing.
            return false;
        }
    }

    /// <summary>Aggregates exactly one current passing attestation for every declared environment.</summary>
    public static CompatibilityMatrixReport Aggregate(
        CompatibilityMatrixDefinition definition,
        IReadOnlyList<CompatibilityQualificationAttestation> attestations,
        DateTimeOffset generatedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(attestations);
        // An invalid definition throws here and is not caught, unlike attestation problems, which
        // become reason codes.
        CompatibilityMatrixDefinition normalized = NormalizeDefinition(definition);
        // The definition hash is taken after normalization and sorting, so requirement order and
        // label casing do not change it.
        string definitionHash = DrareriaCanonicalDigest.Sha256(normalized);
        List<string> reasons = new();
        string[] expectedLabels = normalized.Requirements.Select(item => item.EnvironmentLabel).ToArray();
        // Any attestation that fails verification or names an undeclared environment adds a
        // report-level reason and fails the whole report, even when every declared cell passes.
        foreach (CompatibilityQualificationAttestation attestation in attestations)
        {
            if (!Verify(attestation)) reasons.Add("matrix.attestation-invalid");
            if (!expectedLabels.Contains(attestation.EnvironmentLabel, StringComparer.Ordinal)) reasons.Add("matrix.unexpected-environment");
        }
        List<CompatibilityMatrixCellResult> cells = new();
        foreach (CompatibilityMatrixRequirement requirement in normalized.Requirements)
        {
            CompatibilityQualificationAttestation[] matches = attestations
                .Where(item => string.Equals(item.EnvironmentLabel, requirement.EnvironmentLabel, StringComparison.Ordinal))
                .ToArray();
            List<string> cellReasons = new();
            // With duplicates no attestation is chosen, so a duplicated environment reports only
            // environment-duplicate and leaves AttestationId empty.
            CompatibilityQualificationAttestation? attestation = matches.Length == 1 ? matches[0] : null;
            if (matches.Length == 0) cellReasons.Add("matrix.environment-missing");
            else if (matches.Length > 1) cellReasons.Add("matrix.environment-duplicate");
            if (attestation is not null)
            {
                // Cell checks compare against the normalized definition using ordinal string
                // equality.
                Add(!Verify(attestation), "matrix.attestation-invalid", cellReasons);
                Add(attestation.MatrixId != normalized.MatrixId, "matrix.id-mismatch", cellReasons);
                Add(attestation.ProductVersion != normalized.ProductVersion, "matrix.product-version-mismatch", cellReasons);
                Add(attestation.GoldenSetId != normalized.GoldenSetId || attestation.GoldenSetVersion != normalized.GoldenSetVersion || attestation.GoldenSetHash != normalized.GoldenSetHash,
                    "matrix.golden-set-mismatch", cellReasons);
                Add(!attestation.Passed, "matrix.attestation-failed", cellReasons);
                // Every required case id must appear as a passed case. A case that is present but
                // failed counts as missing.
                Add(requirement.RequiredCaseIds.Any(required => !attestation.Cases.Any(item => item.CaseId == required && item.Passed)),
                    "matrix.required-case-missing", cellReasons);
                // An engine is satisfied by any single passed case run on it, not by every case.
                Add(requirement.RequiredEngines.Any(required => !attestation.Cases.Any(item => item.Engine == required && item.Passed)),
                    "matrix.required-engine-missing", cellReasons);
            }
            // Deduplicated and ordinally sorted so the sealed report hash does not depend on the
            // order of the checks.
            string[] orderedReasons = cellReasons.Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal).ToArray();
            cells.Add(new CompatibilityMatrixCellResult
            {
                EnvironmentLabel = requirement.EnvironmentLabel,
                AttestationId = attestation?.AttestationId ?? "",
                EnvironmentFingerprintId = attestation?.Environment.FingerprintId ?? "",
                Passed = orderedReasons.Length == 0,
                ReasonCodes = orderedReasons
            });
        }
        // The same reason can be added once per offending attestation. Deduplication collapses it
        // to one code.
        string[] matrixReasons = reasons.Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal).ToArray();
        // Passed needs an empty report-level reason list and every cell passing. SealReport
        // enforces the same rule again.
        return SealReport(new CompatibilityMatrixReport
        {
            MatrixId = normalized.MatrixId,
            DefinitionHash = definitionHash,
            ProductVersion = normalized.ProductVersion,
            GoldenSetId = normalized.GoldenSetId,
            GoldenSetVersion = normalized.GoldenSetVersion,
            GoldenSetHash = normalized.GoldenSetHash,
            GeneratedAtUtc = generatedAtUtc.ToUniversalTime(),
            Passed = matrixReasons.Length == 0 && cells.All(item => item.Passed),
            RuntimeAuthorization = false,
            ReasonCodes = matrixReasons,
            Cells = cells
        });
    }

    /// <summary>Returns a canonical self-describing matrix report.</summary>
    public static CompatibilityMatrixReport SealReport(CompatibilityMatrixReport draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Cells are sorted by label, and all reason lists are trimmed, lowercased, stripped of
        // blanks, deduplicated and sorted. Two reports with the same content in a different order
        // therefore hash the same.
        CompatibilityMatrixReport normalized = draft with
        {
            ReportId = "",
            ContentHash = "",
            MatrixId = Normalize(draft.MatrixId),
            DefinitionHash = NormalizeHash(draft.DefinitionHash),
            ProductVersion = Normalize(draft.ProductVersion),
            GoldenSetId = Normalize(draft.GoldenSetId),
            GoldenSetVersion = Normalize(draft.GoldenSetVersion),
            GoldenSetHash = NormalizeHash(draft.GoldenSetHash),
            GeneratedAtUtc = draft.GeneratedAtUtc.ToUniversalTime(),
            RuntimeAuthorization = false,
            ReasonCodes = (draft.ReasonCodes ?? Array.Empty<string>()).Select(Normalize).Where(item => item.Length > 0).Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal).ToArray(),
            Cells = (draft.Cells ?? Array.Empty<CompatibilityMatrixCellResult>()).Select(item => item with
            {
                EnvironmentLabel = Normalize(item.EnvironmentLabel),
                ReasonCodes = (item.ReasonCodes ?? Array.Empty<string>()).Select(Normalize).Where(value => value.Length > 0).Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray()
            }).OrderBy(item => item.EnvironmentLabel, StringComparer.Ordinal).ToArray()
        };
        // A default GeneratedAtUtc, an empty cell list, or a cell whose Passed flag disagrees with
        // its reason codes throws here.
        ValidateReport(normalized);
        string hash = DrareriaCanonicalDigest.Sha256(normalized);
        return normalized with { ReportId = "matrix-" + hash[7..23], ContentHash = hash };
    }

    /// <summary>Verifies a matrix report's embedded identity hash without granting live use.</summary>
    public static bool VerifyReport(CompatibilityMatrixReport value)
    {
        ArgumentNullException.ThrowIfNull(value);
        try
        {
            // This only checks the report against its own hash. The attestations behind the cells
            // are not re-verified.
            CompatibilityMatrixReport expected = SealReport(value with { ReportId = "", ContentHash = "" });
            return value.ReportId == expected.ReportId && value.ContentHash == expected.ContentHash;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static CompatibilityMatrixDefinition NormalizeDefinition(CompatibilityMatrixDefinition definition)
    {
        CompatibilityMatrixDefinition normalized = definition with
        {
            MatrixId = Normalize(definition.MatrixId),
            ProductVersion = Normalize(definition.ProductVersion),
            GoldenSetId = Normalize(definition.GoldenSetId),
            GoldenSetVersion = Normalize(definition.GoldenSetVersion),
            GoldenSetHash = NormalizeHash(definition.GoldenSetHash),
            Requirements = (definition.Requirements ?? Array.Empty<CompatibilityMatrixRequirement>()).Select(item => item with
            {
                EnvironmentLabel = Normalize(item.EnvironmentLabel),
                RequiredCaseIds = NormalizeList(item.RequiredCaseIds),
                RequiredEngines = NormalizeList(item.RequiredEngines)
            }).OrderBy(item => item.EnvironmentLabel, StringComparer.Ordinal).ToArray()
        };
        // Schema version 1 is the only accepted value. Labels must be unique after lowercasing,
        // and each requirement must name at least one case and one engine.
        if (normalized.SchemaVersion != 1 || !ValidToken(normalized.MatrixId) || !ValidToken(normalized.ProductVersion) ||
            !ValidToken(normalized.GoldenSetId) || !ValidToken(normalized.GoldenSetVersion) || !IsSha256(normalized.GoldenSetHash) ||
            normalized.Requirements.Count == 0 ||
            normalized.Requirements.Select(item => item.EnvironmentLabel).Distinct(StringComparer.Ordinal).Count() != normalized.Requirements.Count ||
            normalized.Requirements.Any(item => !ValidToken(item.EnvironmentLabel) || item.RequiredCaseIds.Count == 0 || item.RequiredEngines.Count == 0 ||
                                                item.RequiredCaseIds.Any(value => !ValidToken(value)) || item.RequiredEngines.Any(value => !ValidToken(value))))
            throw new ArgumentException("Compatibility matrix definition is invalid.");
        return normalized;
    }

    private static void ValidateAttestation(CompatibilityQualificationAttestation value)
    {
        // && binds tighter than ||. A pass must carry LiveExecutionAuthorized, must not be
        // refused, and needs every case passed. A refusal needs a non-blank RefusalCode. The case
        // list must be non-empty with unique case ids, and FinishedAtUtc may equal StartedAtUtc.
        if (value.SchemaVersion != 1 || !ValidToken(value.MatrixId) || !ValidToken(value.QualificationId) ||
            !ValidToken(value.EnvironmentLabel) || !ValidToken(value.ProductVersion) || !ValidToken(value.GoldenSetId) ||
            !ValidToken(value.GoldenSetVersion) || !IsSha256(value.PlanHash) || !IsSha256(value.GoldenSetHash) ||
            !DrareriaExecutionContractBuilder.Verify(value.Environment) || value.StartedAtUtc == default || value.FinishedAtUtc < value.StartedAtUtc ||
            value.RuntimeAuthorization || value.Passed && !value.LiveExecutionAuthorized || value.Cases.Count == 0 ||
            value.Cases.Select(item => item.CaseId).Distinct(StringComparer.Ordinal).Count() != value.Cases.Count ||
            value.Cases.Any(item => !ValidToken(item.CaseId) || !ValidToken(item.Engine) || !ValidToken(item.ExpectedStatus) ||
                                    !ValidToken(item.ActualStatus) || !IsSha256(item.EvidenceHash)) ||
            value.Passed && (value.Refused || value.Cases.Any(item => !item.Passed)) || value.Refused && string.IsNullOrWhiteSpace(value.RefusalCode))
            throw new ArgumentException("Compatibility qualification attestation is invalid.");
    }

    private static void ValidateReport(CompatibilityMatrixReport value)
    {
        // Passed cells must have no reason codes and failed cells at least one. A passed report
        // must have no report-level reasons.
        if (value.SchemaVersion != 1 || !ValidToken(value.MatrixId) || !IsSha256(value.DefinitionHash) || !ValidToken(value.ProductVersion) ||
            !ValidToken(value.GoldenSetId) || !ValidToken(value.GoldenSetVersion) || !IsSha256(value.GoldenSetHash) ||
            value.GeneratedAtUtc == default || value.RuntimeAuthorization || value.Cells.Count == 0 ||
            value.Cells.Select(item => item.EnvironmentLabel).Distinct(StringComparer.Ordinal).Count() != value.Cells.Count ||
            value.Cells.Any(item => !ValidToken(item.EnvironmentLabel) || item.Passed && item.ReasonCodes.Count > 0 || !item.Passed && item.ReasonCodes.Count == 0) ||
            value.Passed && (value.ReasonCodes.Count > 0 || value.Cells.Any(item => !item.Passed)))
            throw new ArgumentException("Compatibility matrix report is invalid.");
    }

    /// <summary>
    /// Cases are sorted by CaseId for a stable hash. ErrorCode is normalized but never validated,
    /// so any text is kept.
    /// </summary>
    private static CompatibilityCaseAttestation[] NormalizeCases(IReadOnlyList<CompatibilityCaseAttestation> cases) =>
        (cases ?? Array.Empty<CompatibilityCaseAttestation>()).Select(item => item with
        {
            CaseId = Normalize(item.CaseId),
            Engine = Normalize(item.Engine),
            ExpectedStatus = Normalize(item.ExpectedStatus),
            ActualStatus = Normalize(item.ActualStatus),
            ErrorCode = Normalize(item.ErrorCode),
            EvidenceHash = NormalizeHash(item.EvidenceHash)
        }).OrderBy(item => item.CaseId, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Blanks are removed after trimming and duplicates after lowercasing, so [" A", "a", ""]
    /// becomes ["a"].
    /// </summary>
    private static string[] NormalizeList(IReadOnlyList<string> values) =>
        (values ?? Array.Empty<string>()).Select(Normalize).Where(item => item.Length > 0).Distinct(StringComparer.Ordinal).OrderBy(item => item, StringComparer.Ordinal).ToArray();

    private static void Add(bool condition, string reason, ICollection<string> reasons)
    {
        if (condition) reasons.Add(reason);
    }

    /// <summary>
    /// Null becomes empty, which ValidToken then rejects. For example, " Linux-X64 " becomes
    /// "linux-x64".
    /// </summary>
    private static string Normalize(string? value) => (value ?? "").Trim().ToLowerInvariant();
    /// <summary>
    /// Lowercasing here lets uppercase hex digests pass IsSha256, which accepts only lowercase
    /// digits.
    /// </summary>
    private static string NormalizeHash(string? value) => Normalize(value);
    /// <summary>
    /// Tokens are 1 to 160 characters. char.IsLetterOrDigit also accepts non-ASCII letters, while
    /// spaces and other punctuation are rejected.
    /// </summary>
    private static bool ValidToken(string value) => value.Length is > 0 and <= 160 &&
        value.All(character => char.IsLetterOrDigit(character) || character is '.' or '_' or '-' or '/' or ':');

    /// <summary>
    /// 71 is the 7-character "sha256:" prefix plus 64 lowercase hex digits.
    /// </summary>
    private static bool IsSha256(string value) =>
        value.Length == 71 && value.StartsWith("sha256:", StringComparison.Ordinal) &&
        value[7..].All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
