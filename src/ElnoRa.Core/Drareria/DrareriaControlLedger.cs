/*
 * Normalizes, validates and content-hashes recovery commands, recovery action records and circuit
 * records, and moves commands and circuits between states. Each Seal trims text fields, converts
 * timestamps to UTC, dedupes and sorts reason codes, blanks ContentHash, runs the matching
 * Validate and then stores a SHA-256 canonical digest of that normalized copy. Verify reseals a
 * copy and compares hashes, so a record edited without resealing, or one that fails validation,
 * yields false instead of an exception. Claim, Deny, Complete, RecordFailure and Reset first
 * Verify their input, raise Revision with overflow checking and return a freshly sealed copy.
 */
using System.Collections.Generic;
using System.Linq;

namespace ElnoRa.Core;

public static class DrareriaControlLedger
{
    public static DrareriaRecoveryCommand Seal(DrareriaRecoveryCommand draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // ContentHash is blanked so the digest is computed over an empty hash rather than a
        // previous one; null text fields become empty strings, which Validate rejects where a
        // value is required.
        var normalized = draft with
        {
            CommandId = (draft.CommandId ?? "").Trim(),
            ContentHash = "",
            DecisionId = (draft.DecisionId ?? "").Trim(),
            Engine = DrareriaEngineIds.Normalize(draft.Engine),
            ImplementationDigest = (draft.ImplementationDigest ?? "").Trim(),
            IntentSnapshotHash = (draft.IntentSnapshotHash ?? "").Trim(),
            BoundSnapshotHash = (draft.BoundSnapshotHash ?? "").Trim(),
            NotBeforeUtc = draft.NotBeforeUtc.ToUniversalTime(),
            CreatedAtUtc = draft.CreatedAtUtc.ToUniversalTime(),
            ClaimedAtUtc = draft.ClaimedAtUtc?.ToUniversalTime(),
            CompletedAtUtc = draft.CompletedAtUtc?.ToUniversalTime(),
            ReasonCodes = NormalizeReasons(draft.ReasonCodes)
        };
        Validate(normalized);
        // Drafts that differ only in surrounding whitespace, time zone offset or reason-code order
        // normalize to the same values before hashing.
        var digest = DrareriaCanonicalDigest.Sha256(normalized);
        return normalized with { ContentHash = digest };
    }

    public static DrareriaRecoveryActionRecord Seal(DrareriaRecoveryActionRecord draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var normalized = draft with
        {
            ActionId = (draft.ActionId ?? "").Trim(),
            ContentHash = "",
            DecisionId = (draft.DecisionId ?? "").Trim(),
            InputDigest = (draft.InputDigest ?? "").Trim(),
            ResultCode = (draft.ResultCode ?? "").Trim(),
            CreatedAtUtc = draft.CreatedAtUtc.ToUniversalTime(),
            CompletedAtUtc = draft.CompletedAtUtc?.ToUniversalTime(),
            ReasonCodes = NormalizeReasons(draft.ReasonCodes)
        };
        Validate(normalized);
        return normalized with { ContentHash = DrareriaCanonicalDigest.Sha256(normalized) };
    }

    public static DrareriaCircuitRecord Seal(DrareriaCircuitRecord draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var normalized = draft with
        {
            CircuitKey = NormalizeCircuitKey(draft.CircuitKey),
            ContentHash = "",
            LastFailureAtUtc = draft.LastFailureAtUtc?.ToUniversalTime(),
            OpenedAtUtc = draft.OpenedAtUtc?.ToUniversalTime(),
            ResetAtUtc = draft.ResetAtUtc?.ToUniversalTime(),
            UpdatedAtUtc = draft.UpdatedAtUtc.ToUniversalTime()
        };
        Validate(normalized);
        return normalized with { ContentHash = DrareriaCanonicalDigest.Sha256(normalized) };
    }

    public static bool Verify(DrareriaCircuitRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        try
        {
            // The copy is resealed with its hash cleared, so the stored hash matches only if the
            // stored fields were already in normalized form.
            var normalized = Seal(record with { ContentHash = "" });
            // CircuitKey is checked first: a stored key of " Db " normalizes to "db", so that
            // record fails before the hashes are compared.
            return string.Equals(record.CircuitKey, normalized.CircuitKey, StringComparison.Ordinal)
                && string.Equals(record.ContentHash, normalized.ContentHash, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            // Validation failures inside Seal surface as ArgumentException and become false here.
            return false;
        }
    }

    /// <summary>
    /// Unlike the circuit overload, only ContentHash is compared directly; unnormalized fields show
    /// up through a different recomputed hash.
    /// </summary>
    public static bool Verify(DrareriaRecoveryActionRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        try
        {
            var normalized = Seal(record with { ContentHash = "" });
            return string.Equals(
                record.ContentHash,
                normalized.ContentHash,
                StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public static bool Verify(DrareriaRecoveryCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        try
        {
            var normalized = Seal(command with { ContentHash = "" });
            return string.Equals(command.ContentHash, normalized.ContentHash, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Moves Scheduled to Claimed; Seal stores claimedAtUtc as UTC, and Validate then requires it
    /// to be no earlier than CreatedAtUtc.
    /// </summary>
    public static DrareriaRecoveryCommand Claim(
        DrareriaRecoveryCommand command,
        DateTimeOffset claimedAtUtc)
    {
        // A tampered or unsealed command fails Verify and is refused here just like a command in
        // the wrong state.
        if (!Verify(command) || command.State != DrareriaRecoveryCommandState.Scheduled)
        {
            throw new ArgumentException("Only a valid scheduled recovery command can be claimed.");
        }

        return Seal(command with
        {
            ContentHash = "",
            Revision = checked(command.Revision + 1),
            State = DrareriaRecoveryCommandState.Claimed,
            ClaimedAtUtc = claimedAtUtc
        });
    }

    /// <summary>
    /// Ends a still-Scheduled command without a claim; the new reason codes are appended to the old
    /// ones and Seal trims, dedupes and sorts the union.
    /// </summary>
    public static DrareriaRecoveryCommand Deny(
        DrareriaRecoveryCommand command,
        IEnumerable<string> reasonCodes,
        DateTimeOffset completedAtUtc)
    {
        if (!Verify(command) || command.State != DrareriaRecoveryCommandState.Scheduled)
        {
            throw new ArgumentException("Only a valid scheduled recovery command can be denied.");
        }

        // A null reasonCodes makes Concat throw ArgumentNullException.
        return Seal(command with
        {
            ContentHash = "",
            Revision = checked(command.Revision + 1),
            State = DrareriaRecoveryCommandState.Denied,
            ReasonCodes = command.ReasonCodes.Concat(reasonCodes).ToArray(),
            CompletedAtUtc = completedAtUtc
        });
    }

    /// <summary>
    /// Only a Claimed command can complete, so a completed command has gone Scheduled, Claimed,
    /// Completed and keeps the ClaimedAtUtc from its claim.
    /// </summary>
    public static DrareriaRecoveryCommand Complete(
        DrareriaRecoveryCommand command,
        IEnumerable<string> reasonCodes,
        DateTimeOffset completedAtUtc)
    {
        if (!Verify(command) || command.State != DrareriaRecoveryCommandState.Claimed)
        {
            throw new ArgumentException("Only a valid claimed recovery command can complete.");
        }

        return Seal(command with
        {
            ContentHash = "",
            Revision = checked(command.Revision + 1),
            State = DrareriaRecoveryCommandState.Completed,
            ReasonCodes = command.ReasonCodes.Concat(reasonCodes).ToArray(),
            CompletedAtUtc = completedAtUtc
        });
    }

    /// <summary>
    /// Builds revision 1 with no failures; Seal trims and lower-cases the key, and Validate rejects
    /// an empty key, a threshold below 1 or a default timestamp.
    /// </summary>
    public static DrareriaCircuitRecord CreateClosed(
        string circuitKey,
        int failureThreshold,
        DateTimeOffset updatedAtUtc)
    {
        return Seal(new DrareriaCircuitRecord
        {
            CircuitKey = circuitKey,
            Revision = 1,
            State = DrareriaCircuitState.Closed,
            ConsecutiveFailures = 0,
            FailureThreshold = failureThreshold,
            UpdatedAtUtc = updatedAtUtc
        });
    }

    /// <summary>
    /// Counts one more consecutive failure and opens the circuit once the count reaches the
    /// threshold; ResetAtUtc is cleared and UpdatedAtUtc becomes the failure time.
    /// </summary>
    public static DrareriaCircuitRecord RecordFailure(
        DrareriaCircuitRecord current,
        DateTimeOffset failureAtUtc)
    {
        ArgumentNullException.ThrowIfNull(current);
        if (!Verify(current))
        {
            throw new ArgumentException(
                "Current DRARERIA circuit digest is invalid.",
                nameof(current));
        }

        // Converted before the comparison and before storing, so both sides are UTC instants.
        var normalizedFailure = failureAtUtc.ToUniversalTime();
        // An equal timestamp is accepted; only a failure earlier than the last update is rejected.
        if (normalizedFailure < current.UpdatedAtUtc)
        {
            throw new ArgumentOutOfRangeException(
                nameof(failureAtUtc),
                "Circuit updates must be chronological.");
        }

        // checked makes an overflowing count throw OverflowException instead of wrapping negative.
        var failures = checked(current.ConsecutiveFailures + 1);
        // Example: threshold 3 with 2 prior failures gives failures = 3, so the circuit opens;
        // with 1 prior failure it stays Closed.
        var open = failures >= current.FailureThreshold;
        // An Open circuit that fails again keeps its first OpenedAtUtc rather than taking the
        // latest failure time; a Closed result clears it, which Validate requires.
        return Seal(current with
        {
            ContentHash = "",
            Revision = checked(current.Revision + 1),
            State = open ? DrareriaCircuitState.Open : DrareriaCircuitState.Closed,
            ConsecutiveFailures = failures,
            LastFailureAtUtc = normalizedFailure,
            OpenedAtUtc = open
                ? current.OpenedAtUtc ?? normalizedFailure
                : null,
            ResetAtUtc = null,
            UpdatedAtUtc = normalizedFailure
        });
    }

    /// <summary>
    /// Closes the circuit and zeroes the count whatever the current state, while LastFailureAtUtc
    /// is kept; ResetAtUtc and UpdatedAtUtc both take the reset time.
    /// </summary>
    public static DrareriaCircuitRecord Reset(
        DrareriaCircuitRecord current,
        DateTimeOffset resetAtUtc)
    {
        ArgumentNullException.ThrowIfNull(current);
        if (!Verify(current))
        {
            throw new ArgumentException(
                "Current DRARERIA circuit digest is invalid.",
                nameof(current));
        }

        var normalizedReset = resetAtUtc.ToUniversalTime();
        if (normalizedReset < current.UpdatedAtUtc)
        {
            throw new ArgumentOutOfRangeException(
                nameof(resetAtUtc),
                "Circuit updates must be chronological.");
        }

        return Seal(current with
        {
            ContentHash = "",
            Revision = checked(current.Revision + 1),
            State = DrareriaCircuitState.Closed,
            ConsecutiveFailures = 0,
            OpenedAtUtc = null,
            ResetAtUtc = normalizedReset,
            UpdatedAtUtc = normalizedReset
        });
    }

    /// <summary>
    /// Completed, Denied and Terminal must carry CompletedAtUtc and every other status must not; a
    /// null CompletedAtUtc makes the lifted ordering comparison false, so it never fails that
    /// check.
    /// </summary>
    private static void Validate(DrareriaRecoveryActionRecord value)
    {
        var terminalStatus = value.Status is DrareriaRecoveryActionStatus.Completed
            or DrareriaRecoveryActionStatus.Denied
            or DrareriaRecoveryActionStatus.Terminal;
        if (value.SchemaVersion < 1
            || value.ActionId.Length == 0
            || value.TaskRunId == Guid.Empty
            || value.AttemptId == Guid.Empty
            || value.ActionOrdinal < 0
            || value.CreatedAtUtc == default
            || terminalStatus != value.CompletedAtUtc.HasValue
            || value.CompletedAtUtc < value.CreatedAtUtc)
        {
            throw new ArgumentException("DRARERIA recovery action record is invalid.");
        }
    }

    private static void Validate(DrareriaRecoveryCommand value)
    {
        // Scheduled carries neither timestamp, Claimed carries only ClaimedAtUtc, and Completed
        // and Denied need CompletedAtUtc; any other state must lack CompletedAtUtc.
        var terminalState = value.State is DrareriaRecoveryCommandState.Completed
            or DrareriaRecoveryCommandState.Denied;
        // A target attempt must be exactly the next one, e.g. source attempt 2 must target 3;
        // NotBeforeUtc may equal CreatedAtUtc but not precede it.
        if (value.SchemaVersion < 1
            || value.CommandId.Length == 0
            || value.Revision < 1
            || value.TaskRunId == Guid.Empty
            || value.SourceAttemptId == Guid.Empty
            || value.SourceAttemptNumber < 1
            || value.TargetAttemptNumber != value.SourceAttemptNumber + 1
            || value.Action is
                DrareriaControlledRecoveryAction.StartReplacementAttempt
                or DrareriaControlledRecoveryAction.RebindCertifiedSameEngineVersion
            || value.Engine.Length == 0
            || value.ImplementationDigest.Length == 0
            || value.IntentSnapshotHash.Length == 0
            || value.BoundSnapshotHash.Length == 0
            || value.NotBeforeUtc == default
            || value.CreatedAtUtc == default
            || value.NotBeforeUtc < value.CreatedAtUtc
            || (value.State == DrareriaRecoveryCommandState.Scheduled
                && (value.ClaimedAtUtc.HasValue || value.CompletedAtUtc.HasValue))
            || (value.State == DrareriaRecoveryCommandState.Claimed
                && (value.ClaimedAtUtc is null || value.CompletedAtUtc.HasValue))
            || terminalState != value.CompletedAtUtc.HasValue
            || value.ClaimedAtUtc < value.CreatedAtUtc
            || value.CompletedAtUtc < value.CreatedAtUtc)
        {
            throw new ArgumentException("DRARERIA recovery command is invalid.");
        }
    }

    /// <summary>
    /// Count and state must agree: Open needs at least FailureThreshold failures and an
    /// OpenedAtUtc, Closed needs fewer and none, and no recorded time may be later than
    /// UpdatedAtUtc.
    /// </summary>
    private static void Validate(DrareriaCircuitRecord value)
    {
        if (value.SchemaVersion < 1
            || value.CircuitKey.Length == 0
            || value.Revision < 1
            || value.FailureThreshold < 1
            || value.ConsecutiveFailures < 0
            || value.UpdatedAtUtc == default
            || (value.State == DrareriaCircuitState.Open
                && (value.ConsecutiveFailures < value.FailureThreshold
                    || value.OpenedAtUtc is null))
            || (value.State == DrareriaCircuitState.Closed
                && (value.ConsecutiveFailures >= value.FailureThreshold
                    || value.OpenedAtUtc is not null))
            || value.LastFailureAtUtc > value.UpdatedAtUtc
            || value.OpenedAtUtc > value.UpdatedAtUtc
            || value.ResetAtUtc > value.UpdatedAtUtc)
        {
            throw new ArgumentException("DRARERIA circuit state is invalid.");
        }
    }

    /// <summary>
    /// Example: [" b", "a", null, "b"] becomes ["a", "b"]; null and blank entries drop, duplicates
    /// collapse ordinally and ordinal sorting keeps the digest independent of input order.
    /// </summary>
    private static string[] NormalizeReasons(IEnumerable<string> values)
    {
        return (values ?? Array.Empty<string>())
            .Select(item => (item ?? "").Trim())
            .Where(item => item.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(item => item, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// " Db-Main " and "db-main" therefore name the same circuit, using the invariant culture.
    /// </summary>
    private static string NormalizeCircuitKey(string value) =>
        (value ?? "").Trim().ToLowerInvariant();
}
