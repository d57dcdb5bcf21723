/*
 * Pairs a signed task package export request with the privacy audit of its projection, each
 * defaulting to a new empty instance.
 */
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed record PortableTaskExportDraftV1
{
    public SignedTaskPackageExportRequestV1 Request { get; init; } = new();

    public PortableTaskProjectionAuditV1 PrivacyAudit { get; init; } = new();
}
