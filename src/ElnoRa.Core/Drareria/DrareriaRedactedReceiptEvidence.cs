/*
 * Immutable receipt evidence record that holds lists of validation and artifact evidence records.
 * Every string and list property defaults to empty, so an initializer may leave any of them out
 * without producing null.
 */
using System;
using System.Collections.Generic;

namespace ElnoRa.Core;

public sealed record DrareriaRedactedReceiptEvidence
{
    public string ReceiptId { get; init; } = "";

    public Guid AttemptId { get; init; }

    public string ActualEngine { get; init; } = "";

    public string ImplementationDigest { get; init; } = "";

    public string EnvironmentDigest { get; init; } = "";

    public string InputDigest { get; init; } = "";

    public string RecoveryAction { get; init; } = "";

    public string ValidatorSetVersion { get; init; } = "";

    /// <summary>
    /// Record equality compares these lists by reference, so two receipts holding equal but
    /// separate lists are not equal.
    /// </summary>
    public IReadOnlyList<DrareriaRedactedValidationEvidence> ValidationResults { get; init; } = Array.Empty<DrareriaRedactedValidationEvidence>();

    public IReadOnlyList<DrareriaRedactedArtifactEvidence> Artifacts { get; init; } = Array.Empty<DrareriaRedactedArtifactEvidence>();

    public DateTimeOffset CommittedAtUtc { get; init; }

    public string ReceiptDigest { get; init; } = "";
}
