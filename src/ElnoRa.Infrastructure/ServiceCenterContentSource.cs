namespace ElnoRa.Infrastructure;

/// <summary>
/// Explicit values fix each member's number regardless of declaration order.
/// </summary>
public enum ServiceCenterContentSource
{
    Online = 0,
    ActiveCache = 1,
    PreviousCache = 2,
    Unavailable = 3
}
