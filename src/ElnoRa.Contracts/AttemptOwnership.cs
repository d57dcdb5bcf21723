namespace ElnoRa.Contracts;

/// <summary>
/// Ownership facts captured by the Worker after launching and verifying the Office process for one attempt.
/// </summary>
public sealed record AttemptOwnership
{
    /// <summary>Task run identifier.</summary>
    public Guid TaskRunId { get; init; }

    /// <summary>Attempt identifier.</summary>
    public Guid AttemptId { get; init; }

    /// <summary>Verified Worker process identity.</summary>
    public ProcessIdentity Worker { get; init; } = new();

    /// <summary>Office process identity.</summary>
    public ProcessIdentity Office { get; init; }

    /// <summary>Top-level Office window handle owned by the attempt.</summary>
    public long OfficeHwnd { get; init; }

    /// <summary>Whether process, creation time, window and command-line evidence were verified.</summary>
    public bool OfficeOwnershipVerified { get; init; }

    /// <summary>Observed Office process name.</summary>
    public string OfficeProcessName { get; init; } = "";

    /// <summary>Whether the Office process existed before the attempt launch.</summary>
    public bool OfficeWasPreexisting { get; init; }

    /// <summary>Engine that owns the Office document.</summary>
    public string Engine { get; init; } = "";

    /// <summary>Capture timestamp in UTC.</summary>
    public DateTimeOffset CapturedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
