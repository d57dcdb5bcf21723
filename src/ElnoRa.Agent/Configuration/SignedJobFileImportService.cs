using ElnoRa.Core;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing;

namespace ElnoRa.Agent;

public sealed record SignedJobFileImportContext
{
    /// <summary>SignedJob file import verifies the controller signature against this trusted key set.</summary>
    public required Es256KeySet TrustedKeys { get; init; }
    /// <summary>SignedJob file import uses the controller identity for signed command verification.</summary>
    public required string ControllerId { get; init; }
    /// <summary>SignedJob file import uses the tenant identity for signed command verification.</summary>
    public required string TenantId { get; init; }
    /// <summary>SignedJob file import uses the device identity for signed command verification.</summary>
    public required string DeviceId { get; init; }
    /// <summary>SignedJob file import passes the device key identity to the existing signed-job admission authorization gate.</summary>
    public required string DeviceKeyId { get; init; }
    /// <summary>SignedJob file import passes license permission state to the existing signed-job admission authorization gate.</summary>
    public required bool LicenseAllowsExecution { get; init; }
    /// <summary>SignedJob file import uses one UTC observation time for signed command verification and admission authorization.</summary>
    public required DateTimeOffset NowUtc { get; init; }
}

public sealed class SignedJobFileImportService
{
    private readonly ElnoRaRepository _repository;
    private readonly Func<string, bool>? _credentialExists;

    /// <summary>SignedJob file import persists accepted jobs through the existing signed-job admission append-only ledger workflow.</summary>
    public SignedJobFileImportService(ElnoRaRepository repository, Func<string, bool>? credentialExists = null)
    {
        _repository = repository;
        _credentialExists = credentialExists;
    }

    /// <summary>SignedJob file import reads a bounded ASCII compact JWS file, verifies the controller signature, preserves the existing signed-job admission authorization gate, and records lifecycle facts through the existing append-only ledger workflow.</summary>
    public RemoteWorkerQueueResult Import(string filePath, SignedJobFileImportContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var fullPath = Path.GetFullPath(filePath);
        if (!string.Equals(Path.GetExtension(fullPath), ".ofjob", StringComparison.OrdinalIgnoreCase))
        {
            throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "SignedJob file extension must be .ofjob.", null);
        }
        var info = new FileInfo(fullPath);
        if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "SignedJob file is missing, redirected, empty, or oversized.", null);
        }
        using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= 0L || stream.Length > 349528L)
        {
            throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "SignedJob file is missing, redirected, empty, or oversized.", null);
        }
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        if (bytes.Any(value => value > 127))
        {
            throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "SignedJob file must contain one bounded ASCII compact JWS.", null);
        }
        var jws = System.Text.Encoding.ASCII.GetString(bytes);
        if (jws.Any(char.IsWhiteSpace))
        {
            throw new SignedProtocolException("SIGNED_PROTOCOL_CONTRACT_INVALID", "SignedJob compact JWS must not contain whitespace.", null);
        }
        var command = SignedJobCommandVerifier.Verify(
            jws,
            context.TrustedKeys,
            context.ControllerId,
            context.TenantId,
            context.DeviceId,
            context.NowUtc);
        var admission = new SignedJobAdmissionService(_repository, _credentialExists);
        return admission.AcceptRemoteJob(
            new SignedJobLedgerRequestV1
            {
                Job = command.Job,
                CommandId = command.CommandId,
                JobContentHash = command.JobContentHash,
                CommandDigest = command.CommandDigest,
                ReceivedAtUtc = context.NowUtc,
            },
            new SignedTaskAuthorizationGateContextV1
            {
                DeviceId = context.DeviceId,
                DeviceKeyId = context.DeviceKeyId,
                LicenseAllowsExecution = context.LicenseAllowsExecution,
                RequestedScope = SignedTaskExecutionScope.Remote,
                NowUtc = context.NowUtc,
            });
    }
}
