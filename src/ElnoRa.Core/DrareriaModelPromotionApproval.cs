/*
 * Defines the promotion approval record for a model: its identity and hash, digests of the
 * integrity evidence and the golden replay receipt, state, approver, issuer, key id and signature.
 * A verified candidate pairs this record with the model snapshot it covers.
 */
using System.Collections.Immutable;

namespace ElnoRa.Core;

public sealed record DrareriaVerifiedModelCandidate
{
    public DrareriaModelSnapshot Model { get; init; } = new();
    /// <summary>
    /// Both members default to fresh empty instances, so a default candidate is non-null but holds
    /// only empty strings.
    /// </summary>
    public DrareriaModelPromotionApproval Promotion { get; init; } = new();
}

public sealed record DrareriaModelPromotionApproval
{
    public int SchemaVersion { get; init; } = 1;
    public string ApprovalId { get; init; } = "";
    public string ContentHash { get; init; } = "";
    public string ModelId { get; init; } = "";
    public string ModelHash { get; init; } = "";
    public string IntegrityEvidenceDigest { get; init; } = "";
    public string GoldenReplayReceiptDigest { get; init; } = "";
    public DrareriaModelPromotionState State { get; init; }
    public string ApprovedBy { get; init; } = "";
    public string Issuer { get; init; } = "";
    public string KeyId { get; init; } = "";
    public string Signature { get; init; } = "";
    public IReadOnlyList<string> ReasonCodes { get; init; } = [];
    public DateTimeOffset ApprovedAtUtc { get; init; }
}
