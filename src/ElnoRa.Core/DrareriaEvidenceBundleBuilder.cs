/*
 * Turns a run's intent snapshot, optional bound snapshot, decisions, recoveries, receipts and
 * execution plan into a redacted evidence bundle sealed by a content hash. Build first checks
 * every input seal and the run identity against the intent, then copies each record through a
 * Redact overload. Each Redact overload keeps only GUIDs, timestamps, flags, enums, catalog
 * tokens, sha256 digests and hashed "redacted:" tokens. Verify recomputes the seal and walks the
 * canonical JSON form, accepting a string only if its property name allows that kind of value.
 * Both the redaction and the JSON walk use the PublicCatalogTokens set built once from code
 * constants.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElnoRa.Core;

public static class DrareriaEvidenceBundleBuilder
{
    /// <summary>
    /// Upper bound applied separately to the decision, recovery and receipt lists, both when
    /// building and when verifying.
    /// </summary>
    private const int MaximumEvidenceItems = 10_000;
    /// <summary>
    /// Lower-cased, ordinal set of strings that may appear unhashed in catalog fields; built once
    /// when the type is first used.
    /// </summary>
    private static readonly HashSet<string> PublicCatalogTokens = BuildPublicCatalogTokens();

    /// <summary>
    /// Throws ArgumentException if anything fails the checks; otherwise returns a bundle whose
    /// BundleId and ContentHash are derived from its own content.
    /// </summary>
    public static DrareriaRedactedEvidenceBundle Build(DrareriaEvidenceBundleBuildRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var intent = request.Intent
            ?? throw new ArgumentException("Run intent is required.", nameof(request));
        // Null lists are treated as empty, so a run with no decisions, recoveries or receipts
        // still yields a bundle.
        var decisions = request.Decisions ?? [];
        var recoveries = request.Recoveries ?? [];
        var receipts = request.Receipts ?? [];
        // Because && binds tighter than ||, each "Bound is not null && ..." clause only applies
        // when a bound snapshot exists. Every record must carry the intent's RunId, and where
        // present its IntentHash, and pass its own Verify. The size limits are checked after the
        // Any scans.
        if (request.CreatedAtUtc == default || !DrareriaExecutionContractBuilder.Verify(intent)
            || request.Bound is not null
                && !DrareriaExecutionContractBuilder.Verify(request.Bound)
            || request.Bound is not null && request.Bound.RunId != intent.RunId
            || request.Bound is not null
                && request.Bound.IntentSnapshotHash != intent.ContentHash
            || decisions.Any(item => item.RunId != intent.RunId)
            || decisions.Any(item => item.IntentHash != intent.ContentHash)
            || decisions.Any(item => !DrareriaRouteDecisionAlgorithm.Verify(item))
            || recoveries.Any(item => item.TaskRunId != intent.RunId
                || !DrareriaControlLedger.Verify(item))
            || receipts.Any(item => item.TaskRunId != intent.RunId
                || !DrareriaArtifactReceiptService.Verify(item).Succeeded)
            || request.ExecutionPlan is not null
                && (!DrareriaStageFiveExecutionPlanner.Verify(request.ExecutionPlan)
                    || request.ExecutionPlan.Decision.RunId != intent.RunId
                    || request.ExecutionPlan.Decision.IntentHash != intent.ContentHash)
            || decisions.Count > MaximumEvidenceItems
            || recoveries.Count > MaximumEvidenceItems
            || receipts.Count > MaximumEvidenceItems)
        {
            throw new ArgumentException("Evidence identity, seal, size, or timestamp is invalid.",
                nameof(request));
        }
        // Each list is sorted by timestamp and then by ordinal ID before redaction. Equal inputs
        // given in any order therefore produce the same bundle and the same hash.
        var evidence = new DrareriaRedactedEvidenceBundle
        {
            RunId = intent.RunId,
            Intent = Redact(intent),
            Bound = request.Bound is null ? null : Redact(request.Bound),
            Decisions = decisions.OrderBy(item => item.RecordedAtUtc)
                .ThenBy(item => item.DecisionId, StringComparer.Ordinal)
                .Select(Redact)
                .ToArray(),
            Recoveries = recoveries.OrderBy(item => item.CreatedAtUtc)
                .ThenBy(item => item.ActionId, StringComparer.Ordinal)
                .Select(Redact)
                .ToArray(),
            Receipts = receipts.OrderBy(item => item.CommittedAtUtc)
                .ThenBy(item => item.ReceiptId, StringComparer.Ordinal)
                .Select(Redact)
                .ToArray(),
            ExecutionPlan = request.ExecutionPlan is null
                ? null
                : Redact(request.ExecutionPlan),
            FailureCode = SafeCatalogToken(request.FailureCode),
            FailureCategory = SafeCatalogToken(request.FailureCategory),
            FailurePatternId = SafeCatalogToken(request.FailurePatternId),
            FailureFingerprint = SafeDigest(request.FailureFingerprint),
            EvidenceEventCode = SafeCatalogToken(request.EvidenceEventCode),
            FailureReasonCodes = SafeCodes(request.FailureReasonCodes),
            CreatedAtUtc = request.CreatedAtUtc.ToUniversalTime()
        };
        // The hash is taken with BundleId and ContentHash blanked, so the seal does not depend on
        // itself; Verify blanks the same two fields.
        var hash = DrareriaCanonicalDigest.Sha256(evidence with { BundleId = "", ContentHash = "" });
        // BundleId is "evidence-" plus the sixteen characters of the hash string after its first
        // seven, which makes 25 characters, the length IsBundleId expects.
        return evidence with { BundleId = "evidence-" + hash[7..23], ContentHash = hash };
    }

    /// <summary>
    /// Returns false rather than throwing for a bad bundle; only a null argument throws.
    /// </summary>
    public static bool Verify(DrareriaRedactedEvidenceBundle value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var expected = DrareriaCanonicalDigest.Sha256(value with { BundleId = "", ContentHash = "" });
        // The seal comparison comes first; the shape checks and the full string walk in
        // AllSerializedStringsAreSafe only run if it matches.
        return value.BundleId == "evidence-" + expected[7..23]
            && value.ContentHash == expected
            && value.SchemaVersion == 1
            && value.RunId != Guid.Empty
            && value.CreatedAtUtc != default
            && value.Intent is not null
            && value.Intent.RiskLevel is >= 0 and <= 4
            && value.Decisions is not null
            && value.Decisions.Count <= MaximumEvidenceItems
            && value.Recoveries is not null
            && value.Recoveries.Count <= MaximumEvidenceItems
            && value.Receipts is not null
            && value.Receipts.Count <= MaximumEvidenceItems
            && AllSerializedStringsAreSafe(value);
    }

    /// <summary>
    /// RiskLevel is copied unchanged; Verify later requires it to be between 0 and 4.
    /// AllowedEngines are redacted and then sorted, so their original order does not reach the
    /// hash.
    /// </summary>
    private static DrareriaRedactedIntentEvidence Redact(RunIntentSnapshot value) => new()
    {
        SnapshotId = SafeToken(value.SnapshotId),
        ContentHash = SafeDigest(value.ContentHash),
        TaskId = value.TaskId,
        WorkflowId = value.WorkflowId,
        CapabilityId = SafeToken(value.CapabilityId),
        ActionId = SafeToken(value.ActionId),
        ParameterSchemaVersion = SafeToken(value.ParameterSchemaVersion),
        ParameterDigest = SafeDigest(value.ParameterDigest),
        InputDigest = SafeDigest(value.InputDigest),
        ConstraintsDigest = SafeDigest(value.ConstraintsDigest),
        ExpectedOutcome = SafeToken(value.ExpectedOutcome),
        RiskLevel = value.RiskLevel,
        EnginePolicy = new DrareriaPublicEnginePolicy
        {
            Mode = value.EnginePolicy.Mode,
            RequiredEngine = SafeToken(value.EnginePolicy.RequiredEngine),
            AllowedEngines = value.EnginePolicy.AllowedEngines
                .Select(SafeToken).OrderBy(item => item, StringComparer.Ordinal)
                .ToArray(),
            PreferredEngine = SafeToken(value.EnginePolicy.PreferredEngine)
        },
        EnterprisePolicyVersion = SafeToken(value.EnterprisePolicyVersion),
        DevicePolicyVersion = SafeToken(value.DevicePolicyVersion),
        CreatedAtUtc = value.CreatedAtUtc
    };

    /// <summary>
    /// Three of the reliability fields are read from the nested ReliabilityContract, while
    /// ReliabilityContractVersion comes from the snapshot itself.
    /// </summary>
    private static DrareriaRedactedBoundEvidence Redact(BoundRunSnapshot value) => new()
    {
        SnapshotId = SafeToken(value.SnapshotId),
        ContentHash = SafeDigest(value.ContentHash),
        AttemptId = value.AttemptId,
        IntentSnapshotHash = SafeDigest(value.IntentSnapshotHash),
        Engine = SafeToken(value.Engine),
        ImplementationId = SafeToken(value.ImplementationId),
        ImplementationVersion = SafeToken(value.ImplementationVersion),
        AssetHash = SafeDigest(value.AssetHash),
        SignatureStatus = SafeToken(value.SignatureStatus),
        AuthorizationStatus = SafeToken(value.AuthorizationStatus),
        OfficeProduct = SafeToken(value.OfficeProduct),
        OfficeVersion = SafeToken(value.OfficeVersion),
        OfficeArchitecture = SafeToken(value.OfficeArchitecture),
        IsolationMode = SafeToken(value.IsolationMode),
        EnvironmentFingerprintId = SafeToken(value.EnvironmentFingerprintId),
        ReliabilityContractId = SafeToken(value.ReliabilityContract.ContractId),
        ReliabilityContractVersion = SafeToken(value.ReliabilityContractVersion),
        BuilderTestSuiteVersion = SafeToken(value.ReliabilityContract.BuilderTestSuiteVersion),
        BuilderCertificateHash = SafeDigest(value.ReliabilityContract.BuilderCertificateHash),
        RuleVersion = SafeToken(value.RuleVersion),
        ModelVersion = SafeToken(value.ModelVersion),
        DecisionId = SafeToken(value.DecisionId),
        ArtifactValidatorVersion = SafeToken(value.ArtifactValidatorVersion),
        CreatedAtUtc = value.CreatedAtUtc
    };

    /// <summary>
    /// Admissions keep their original order; only each admission's reason codes are deduplicated
    /// and sorted.
    /// </summary>
    private static DrareriaRedactedDecisionEvidence Redact(DrareriaDecisionRecord value) => new()
    {
        DecisionId = SafeToken(value.DecisionId),
        Mode = value.Mode,
        AttemptId = value.AttemptId,
        IntentHash = SafeDigest(value.IntentHash),
        BoundHash = SafeDigest(value.BoundHash),
        ModelHash = SafeDigest(value.ModelHash),
        ActualRouteId = SafeToken(value.ActualRouteId),
        RecommendedRouteId = SafeToken(value.RecommendedRouteId),
        RecommendationAvailable = value.RecommendationAvailable,
        Admissions = value.Admissions.Select(item => new DrareriaRedactedAdmissionEvidence
        {
            RouteId = SafeToken(item.RouteId),
            Admitted = item.Admitted,
            ReasonCodes = SafeCodes(item.ReasonCodes)
        }).ToArray(),
        ReasonCodes = SafeCodes(value.ReasonCodes),
        RecordedAtUtc = value.RecordedAtUtc
    };

    /// <summary>
    /// Enum values, the ordinal, the flag and both timestamps pass through as they are; only the
    /// string identifiers are redacted.
    /// </summary>
    private static DrareriaRedactedRecoveryEvidence Redact(DrareriaRecoveryActionRecord value) => new()
    {
        ActionId = SafeToken(value.ActionId),
        AttemptId = value.AttemptId,
        DecisionId = SafeToken(value.DecisionId),
        Action = value.Action,
        Status = value.Status,
        ActionOrdinal = value.ActionOrdinal,
        AutomaticExecution = value.AutomaticExecution,
        ResultCode = SafeToken(value.ResultCode),
        ReasonCodes = SafeCodes(value.ReasonCodes),
        CreatedAtUtc = value.CreatedAtUtc,
        CompletedAtUtc = value.CompletedAtUtc
    };

    /// <summary>
    /// No artifact path or size is kept. Each artifact is reduced to a hash of its lower-cased file
    /// name, a coarse size bucket, its content digest and its status.
    /// </summary>
    private static DrareriaRedactedReceiptEvidence Redact(DrareriaArtifactReceipt value) => new()
    {
        ReceiptId = SafeToken(value.ReceiptId),
        AttemptId = value.AttemptId,
        ActualEngine = SafeToken(value.ActualEngine),
        ImplementationDigest = SafeDigest(value.ImplementationDigest),
        EnvironmentDigest = SafeDigest(value.EnvironmentDigest),
        InputDigest = SafeDigest(value.InputDigest),
        RecoveryAction = SafeToken(value.RecoveryAction),
        ValidatorSetVersion = SafeToken(value.ValidatorSetVersion),
        ValidationResults = value.ValidationResults.Select(item => new DrareriaRedactedValidationEvidence
        {
            ValidatorId = SafeToken(item.ValidatorId),
            ValidatorVersion = item.ValidatorVersion,
            Succeeded = item.Succeeded,
            Code = SafeToken(item.Code)
        }).ToArray(),
        Artifacts = value.Artifacts.Select(item => new DrareriaRedactedArtifactEvidence
        {
            FileNameHash = FileNameHash(item.RelativePath, item.Path),
            ContentKind = SafeToken(item.ContentKind),
            SizeBucket = SizeBucket(item.SizeBytes),
            ContentHash = SafeDigest(item.Sha256),
            Status = item.Status
        }).ToArray(),
        CommittedAtUtc = value.CommittedAtUtc,
        ReceiptDigest = SafeDigest(value.ReceiptDigest)
    };


    /// <summary>
    /// When ExecutableBound is null, the null-conditional passes null to SafeDigest, which yields
    /// an empty string.
    /// </summary>
    private static DrareriaRedactedExecutionPlanEvidence Redact(
        DrareriaStageFiveExecutionPlan value) => new()
    {
        PlanId = SafeToken(value.PlanId),
        ContentHash = SafeDigest(value.ContentHash),
        ExecutionPermitted = value.ExecutionPermitted,
        Code = SafeToken(value.Code),
        RollbackBoundSnapshotHash = SafeDigest(value.RollbackBoundSnapshotHash),
        SourceRegistrationDigest = SafeDigest(value.SourceRegistrationDigest),
        TargetRegistrationDigest = SafeDigest(value.TargetRegistrationDigest),
        EquivalenceCertificateDigest = SafeDigest(value.EquivalenceCertificateDigest),
        PolicyScopeGrantDigest = SafeDigest(value.PolicyScopeGrantDigest),
        RecoveryPointProofDigest = SafeDigest(value.RecoveryPointProofDigest),
        CertificateTrustedKeyDigest = SafeDigest(value.CertificateTrustedKeyDigest),
        BuilderTrustedKeyDigest = SafeDigest(value.BuilderTrustedKeyDigest),
        PolicyScopeTrustedKeyDigest = SafeDigest(value.PolicyScopeTrustedKeyDigest),
        CandidateRouteId = SafeToken(value.Candidate.RouteId),
        CandidateEngine = SafeToken(value.Candidate.Engine),
        DecisionId = SafeToken(value.Decision.DecisionId),
        ExecutableBoundHash = SafeDigest(value.ExecutableBound?.ContentHash),
        ReasonCodes = SafeCodes(value.ReasonCodes)
    };

    /// <summary>
    /// At most 256 input codes are read, before deduplication. Codes that redact to the same token
    /// collapse into one, and the result is sorted ordinally.
    /// </summary>
    private static string[] SafeCodes(IEnumerable<string>? values) =>
        (values ?? [])
        .Take(256)
        .Select(SafeCatalogToken)
        .Distinct(StringComparer.Ordinal)
        .OrderBy(item => item, StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// Already-redacted tokens are returned unchanged, so redacting twice gives the same value.
    /// Anything else becomes "redacted:" plus 24 hex characters, 33 characters in all.
    /// </summary>
    private static string SafeToken(string? value)
    {
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        if (normalized.Length == 0) return "";
        return IsRedactedToken(normalized)
            ? normalized
            : "redacted:" + HashText(normalized)[..24];
    }

    /// <summary>
    /// For example, a code that is in PublicCatalogTokens, once trimmed and lower-cased, stays
    /// readable. A free-text message instead becomes a "redacted:" token.
    /// </summary>
    private static string SafeCatalogToken(string? value)
    {
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        return normalized.Length == 0 || PublicCatalogTokens.Contains(normalized)
            ? normalized
            : SafeToken(normalized);
    }

    /// <summary>
    /// Keeps a well-formed lower-case digest, "sha256:" followed by 64 hex characters (71 in all).
    /// So "SHA256:AB…" is kept after lower-casing. Any other non-empty text is hashed into that
    /// same form, so the output is always empty or a valid digest.
    /// </summary>
    private static string SafeDigest(string? value)
    {
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        return normalized.Length == 71 && normalized.StartsWith("sha256:", StringComparison.Ordinal)
            && normalized[7..].All(character => character is >= '0' and <= '9'
                or >= 'a' and <= 'f')
            ? normalized
            : normalized.Length == 0 ? "" : "sha256:" + HashText(normalized);
    }

    /// <summary>
    /// The relative path is preferred; the full path is used only when the relative path is blank.
    /// Only the final name segment is hashed, so directories never enter the bundle.
    /// </summary>
    private static string FileNameHash(string relativePath, string path)
    {
        var source = string.IsNullOrWhiteSpace(relativePath)
            ? path ?? ""
            : relativePath;
        string fileName;
        try
        {
            fileName = Path.GetFileName(source);
        }
        catch (Exception exception) when (
            exception is ArgumentException or NotSupportedException)
        {
            // A path the platform rejects still yields a digest, hashed from this fixed
            // placeholder, instead of failing the whole build.
            fileName = "invalid-file-name";
        }
        // Lower-casing before hashing makes names that differ only by case produce the same hash.
        return "sha256:" + HashText(fileName.ToLowerInvariant());
    }

    /// <summary>
    /// Buckets: 0 for zero or negative sizes, then boundaries at 1 MiB, 10 MiB, 100 MiB and 1 GiB.
    /// For example, 5,000,000 bytes is at least 1,048,576 and below 10,485,760, so it returns 2; 2
    /// GiB returns 5.
    /// </summary>
    private static int SizeBucket(long bytes)
    {
        if (bytes <= 0) return 0;
        if (bytes < 1_048_576) return 1;
        if (bytes < 10_485_760) return 2;
        if (bytes < 104_857_600) return 3;
        return bytes < 1_073_741_824 ? 4 : 5;
    }

    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 bytes; always 64 characters.
    /// </summary>
    private static string HashText(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Gathers the engine IDs, one literal receipt code, every public string constant of EventCodes
    /// and ErrorCodes, and the category, error code and pattern ID of each UI error rule. All are
    /// lower-cased to match the normalization used elsewhere.
    /// </summary>
    private static HashSet<string> BuildPublicCatalogTokens()
    {
        var values = new HashSet<string>(StringComparer.Ordinal)
        {
            DrareriaEngineIds.ExcelVba,
            DrareriaEngineIds.Executable,
            "validated-artifact-receipt"
        };
        AddStringConstants(typeof(EventCodes), values);
        AddStringConstants(typeof(ErrorCodes), values);
        foreach (var rule in DrareriaUiErrorRuleCatalog.Rules)
        {
            values.Add(rule.Category.ToLowerInvariant());
            values.Add(rule.ErrorCode.ToLowerInvariant());
            values.Add(rule.PatternId.ToLowerInvariant());
        }
        return values;
    }

    private static void AddStringConstants(Type type, HashSet<string> target)
    {
        foreach (var field in type.GetFields(
                     BindingFlags.Public | BindingFlags.Static))
        {
            // IsLiteral without IsInitOnly selects const fields only; static readonly fields are
            // skipped because they have no raw constant value.
            if (!field.IsLiteral || field.IsInitOnly
                || field.FieldType != typeof(string))
            {
                continue;
            }
            if (field.GetRawConstantValue() is string value)
            {
                target.Add(value.Trim().ToLowerInvariant());
            }
        }
    }

    /// <summary>
    /// Validates the canonical JSON form rather than the object. Any string field in the serialized
    /// bundle, including ones added later, is therefore covered.
    /// </summary>
    private static bool AllSerializedStringsAreSafe(DrareriaRedactedEvidenceBundle value)
    {
        using var document = JsonDocument.Parse(
            DrareriaCanonicalDigest.Canonicalize(value));
        return AllSerializedStringsAreSafe(document.RootElement, "");
    }

    /// <summary>
    /// Array items inherit their parent's property name. Every entry of "reasonCodes" or
    /// "allowedEngines" is therefore judged by that name's rules. The root starts with an empty
    /// name.
    /// </summary>
    private static bool AllSerializedStringsAreSafe(
        JsonElement element,
        string propertyName)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                return element.EnumerateObject().All(property =>
                    AllSerializedStringsAreSafe(property.Value, property.Name));
            case JsonValueKind.Array:
                return element.EnumerateArray()
                    .All(item => AllSerializedStringsAreSafe(item, propertyName));
            case JsonValueKind.String:
                var raw = element.GetString() ?? "";
                // Format checks use the trimmed, lower-cased value, but the GUID and timestamp
                // parses use the raw string.
                var value = raw.Trim().ToLowerInvariant();
                // Empty strings and redacted tokens are accepted in any field. Other values pass
                // only if their property name admits that specific form.
                if (value.Length == 0 || IsRedactedToken(value)) return true;
                if (IsCatalogField(propertyName) && PublicCatalogTokens.Contains(value)) return true;
                if (IsDigestField(propertyName) && IsSha256Digest(value)) return true;
                if (propertyName == "bundleId" && IsBundleId(value)) return true;
                // Format "D" accepts only the 36-character hyphenated GUID form.
                if (IsGuidField(propertyName) && Guid.TryParseExact(raw, "D", out _)) return true;
                // Any string that falls through every rule, such as readable text in a non-catalog
                // field, makes the whole bundle fail Verify.
                return IsTimestampField(propertyName)
                    && DateTimeOffset.TryParse(raw, out _);
            // Numbers, booleans and nulls carry no text and are always accepted, for example the
            // size bucket and risk level.
            default:
                return true;
        }
    }

    /// <summary>
    /// Names are matched exactly and case-sensitively against the serialized property names; a
    /// catalog value outside these fields is rejected unless it has another accepted form.
    /// </summary>
    private static bool IsCatalogField(string propertyName) => propertyName is
        "failureCode" or "contentKind" or "reasonCodes" or "failureCategory" or "expectedOutcome"
        or "preferredEngine" or "candidateEngine" or "signatureStatus" or "failurePatternId"
        or "evidenceEventCode" or "failureReasonCodes" or "officeArchitecture" or "capabilityId"
        or "actualEngine" or "actionId" or "parameterSchemaVersion" or "requiredEngine"
        or "allowedEngines" or "engine" or "authorizationStatus" or "officeProduct" or "officeVersion"
        or "isolationMode" or "resultCode" or "code";

    /// <summary>
    /// The suffix match means names like "contentHash", "fileNameHash" and "receiptDigest" all
    /// require a full sha256 digest.
    /// </summary>
    private static bool IsDigestField(string propertyName) =>
        propertyName.EndsWith("Hash", StringComparison.Ordinal)
        || propertyName.EndsWith("Digest", StringComparison.Ordinal)
        || propertyName.EndsWith("Fingerprint", StringComparison.Ordinal);

    private static bool IsGuidField(string propertyName) =>
        propertyName is "runId" or "taskId" or "workflowId" or "attemptId";

    /// <summary>
    /// Any property ending in "AtUtc" may hold a string that parses as a date and time.
    /// </summary>
    private static bool IsTimestampField(string propertyName) =>
        propertyName.EndsWith("AtUtc", StringComparison.Ordinal);

    /// <summary>
    /// Same 71-character rule that SafeDigest uses to decide whether to keep a value.
    /// </summary>
    private static bool IsSha256Digest(string value) =>
        value.Length == 71 && value.StartsWith("sha256:", StringComparison.Ordinal)
        && value[7..].All(character => character is >= '0' and <= '9'
            or >= 'a' and <= 'f');

    /// <summary>
    /// Matches exactly what SafeToken produces: the "redacted:" prefix plus 24 lower-case hex
    /// characters.
    /// </summary>
    private static bool IsRedactedToken(string value) =>
        value.Length == 33 && value.StartsWith("redacted:", StringComparison.Ordinal)
        && value[9..].All(character => character is >= '0' and <= '9'
            or >= 'a' and <= 'f');

    /// <summary>
    /// Matches the shape Build assigns: "evidence-" plus 16 lower-case hex characters.
    /// </summary>
    private static bool IsBundleId(string value) =>
        value.Length == 25 && value.StartsWith("evidence-", StringComparison.Ordinal)
        && value[9..].All(character => character is >= '0' and <= '9'
            or >= 'a' and <= 'f');
}
