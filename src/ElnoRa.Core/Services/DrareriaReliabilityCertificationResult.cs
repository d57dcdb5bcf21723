/*
 * Init-only records hold data and define no behavior. Certification and equivalence-verification
 * results pair a success flag with reason codes. A verification context names an environment, a
 * scenario and an evaluation time. A compatibility matrix view holds timestamped entries, each
 * linking a source and a target under a certificate. Every string and list defaults to empty
 * rather than null.
 */
using System;
using System.Collections.Generic;

namespace ElnoRa.Core;

public sealed record DrareriaReliabilityCertificationResult
{
    public bool Succeeded { get; init; }

    public string ContractId { get; init; } = "";

    /// <summary>
    /// Starts as an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> ReasonCodes { get; init; } = [];
}

public sealed record DrareriaEquivalenceVerificationContext
{
    public string EnvironmentId { get; init; } = "";

    public string ScenarioId { get; init; } = "";

    public DateTimeOffset EvaluatedAtUtc { get; init; }
}

public sealed record DrareriaEquivalenceVerificationResult
{
    public bool Succeeded { get; init; }

    public string CertificateId { get; init; } = "";

    public string CertificateDigest { get; init; } = "";

    public IReadOnlyList<string> ReasonCodes { get; init; } = [];
}

public sealed record DrareriaCompatibilityMatrixEntry
{
    public string CapabilityId { get; init; } = "";

    public string ActionId { get; init; } = "";

    public string SourceRegistrationDigest { get; init; } = "";

    public string SourceImplementationId { get; init; } = "";

    public string SourceEngine { get; init; } = "";

    public string TargetRegistrationDigest { get; init; } = "";

    public string TargetImplementationId { get; init; } = "";

    public string TargetEngine { get; init; } = "";

    public string CertificateId { get; init; } = "";

    public int CertificateVersion { get; init; }

    public IReadOnlyList<string> EnvironmentIds { get; init; } = [];

    public DateTimeOffset ValidFromUtc { get; init; }

    public DateTimeOffset ValidUntilUtc { get; init; }

    /// <summary>
    /// Revoked and Trusted are separate flags; nothing here derives either from the other or from
    /// the validity window.
    /// </summary>
    public bool Revoked { get; init; }

    public bool Trusted { get; init; }

    public IReadOnlyList<string> VerificationReasonCodes { get; init; } = [];
}

public sealed record DrareriaCompatibilityMatrixView
{
    /// <summary>
    /// Stays 1 unless the creator sets another value.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public DateTimeOffset GeneratedAtUtc { get; init; }

    public IReadOnlyList<DrareriaCompatibilityMatrixEntry> Entries { get; init; } = [];
}
