/*
 * Two authorization states with explicit values; Unauthorized is zero, the default.
 */
namespace ElnoRa.Core;

public enum DrareriaImplementationAuthorizationStatus
{
    Unauthorized = 0,
    Authorized = 1
}
