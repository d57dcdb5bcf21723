/*
 * Immutable record that carries one task run's status together with the details used to explain a
 * failure: error code, summary, category, pattern and fingerprint, a Drareria decision block, a
 * recommended state and action, and where and when the failure was seen. It holds data only and
 * has no logic.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElnoRa.Core;

public sealed record TaskFailureExplanation
{
    public Guid TaskRunId { get; init; }

    public TaskRunStatus Status { get; init; }

    /// <summary>
    /// Set independently of the other members, and the string properties default to empty rather
    /// than null, so an unset value reads as an empty string.
    /// </summary>
    public bool HasFailure { get; init; }

    public string ErrorCode { get; init; } = "";

    public string Summary { get; init; } = "";

    public string Category { get; init; } = "";

    public string PatternId { get; init; } = "";

    public string Fingerprint { get; init; } = "";

    public string DrareriaDecisionId { get; init; } = "";

    public int DrareriaPolicyVersion { get; init; }

    public int DrareriaScore { get; init; }

    public bool DrareriaHardGatePassed { get; init; }

    public IReadOnlyList<string> DrareriaStatePath { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> DrareriaReasonCodes { get; init; } = Array.Empty<string>();

    public string DrareriaSelectedRecovery { get; init; } = "";

    public bool DrareriaAllowsAutomaticRetry { get; init; }

    public string RecommendedState { get; init; } = "";

    public string RecommendedAction { get; init; } = "";

    public string CurrentFile { get; init; } = "";

    /// <summary>
    /// Nullable so that a missing process, attempt or detection time stays distinct from zero or a
    /// default value.
    /// </summary>
    public int? OfficePid { get; init; }

    public Guid? AttemptId { get; init; }

    public DateTimeOffset? DetectedAtUtc { get; init; }

    public string EvidenceEventCode { get; init; } = "";
}
