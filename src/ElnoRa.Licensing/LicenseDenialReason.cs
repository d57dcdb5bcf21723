namespace ElnoRa.Licensing;

public enum LicenseDenialReason
{
    None = 0,
    NoEntitlement,
    DeviceMismatch,
    TamperDetected,
    ProtocolMismatch,
    ClockRollbackDetected,
    OfflineGraceExpired,
    Expired,
    Revoked,
    Suspended,
    FeatureNotGranted,
    ConcurrencyLimitReached,
    TicketInvalid,
    TicketReplayDetected,
    ExecutionTicketContextMismatch,
    LicensingStateUnavailable,
    SecureStoreUnavailable
}
