/*
 * Immutable validator result record; Code defaults to empty and Succeeded to false.
 */
namespace ElnoRa.Core;

public sealed record DrareriaRedactedValidationEvidence
{
    public string ValidatorId { get; init; } = "";

    public int ValidatorVersion { get; init; }

    public bool Succeeded { get; init; }

    public string Code { get; init; } = "";
}
