/*
 * Immutable record holding a route's identifier, whether it was admitted, and reason codes.
 */
namespace ElnoRa.Core;

public sealed record DrareriaAdmissionResult
{
    public string RouteId { get; init; } = "";
    public bool Admitted { get; init; }
    public IReadOnlyList<string> ReasonCodes { get; init; } = Array.Empty<string>();
}
