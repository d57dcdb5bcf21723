/*
 * Immutable recovery evidence record; strings and ReasonCodes default to empty, while
 * CompletedAtUtc is nullable and stays null unless an initializer sets it.
 */
using System;
using System.Collections.Generic;

namespace ElnoRa.Core;

public sealed record DrareriaRedactedRecoveryEvidence
{
    public string ActionId { get; init; } = "";

    public Guid AttemptId { get; init; }

    public string DecisionId { get; init; } = "";

    public DrareriaControlledRecoveryAction Action { get; init; }

    public DrareriaRecoveryActionStatus Status { get; init; }

    public int ActionOrdinal { get; init; }

    public bool AutomaticExecution { get; init; }

    public string ResultCode { get; init; } = "";

    /// <summary>
    /// Record equality compares this list by reference, not element by element.
    /// </summary>
    public IReadOnlyList<string> ReasonCodes { get; init; } = Array.Empty<string>();

    public DateTimeOffset CreatedAtUtc { get; init; }

    public DateTimeOffset? CompletedAtUtc { get; init; }
}
