using System.Security.Cryptography;
using System.Text.Json;
using ElnoRa.Agent;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing;

namespace ElnoRa.Tests.Agent;

public sealed class AgentTrustTests
{
    [Fact]
    public void Stage_five_provider_accepts_only_material_signed_by_a_key_its_resolver_trusts()
    {
        using var home = new AgentTestHome();
        using var trusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var unknown = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var key = PublicKey("issuer.example", "k1", trusted);
        var resolver = new DictionaryResolver(key);
        var bound = new BoundRunSnapshot { Engine = "excel_vba", ImplementationId = "impl", ImplementationVersion = "1.0.0", AssetHash = "sha256:asset" };
        var intent = new RunIntentSnapshot
        {
            CapabilityId = "report", ActionId = "build",
            EnginePolicy = new ExecutionEnginePolicy { Mode = DrareriaEnginePolicyMode.Allowed, AllowedEngines = ["excel_vba"] }
        };
        var registration = new DrareriaImplementationRegistration
        {
            CapabilityId = "report", ActionId = "build", Engine = "excel_vba", ImplementationId = "impl",
            ImplementationVersion = "1.0.0", AssetHash = "sha256:asset",
            ReliabilityContract = new ReliabilityContract { BuilderIssuer = "issuer.example", BuilderKeyId = "k1" }
        };
        var material = new DrareriaStageFivePlanMaterial
        {
            SourceRegistration = registration, TargetRegistration = registration,
            EquivalenceCertificate = new EngineEquivalenceCertificate { Issuer = "issuer.example", KeyId = "k1" },
            PolicyScopeGrant = new DrareriaStageFivePolicyScopeGrant { Issuer = "issuer.example", KeyId = "k1" }
        };
        var directory = Path.Combine(home.Home.Root, "materials");
        Directory.CreateDirectory(directory);
        var provider = new LocalDrareriaStageFivePlanProvider(directory, resolver);
        var context = new DrareriaStageFivePlanProviderContext
        {
            Run = new TaskRunRecord(), Snapshot = new TaskRunSnapshot(), RuntimeContext = new RuntimeContext(),
            Settings = new AppSettings(), Intent = intent, ProvisionalBound = bound,
            LicenseDecision = new LicensePolicyDecision
            {
                Status = LicenseStatus.Unknown, Reason = LicenseDenialReason.NoEntitlement, EffectiveNowUtc = DateTimeOffset.UtcNow,
                Features = new HashSet<string>(), MaxConcurrentTasks = 0
            }
        };

        WriteSigned(Path.Combine(directory, "a.json"), material, "k1", unknown);
        Assert.Null(provider.GetMaterial(context));

        WriteSigned(Path.Combine(directory, "a.json"), material, "k1", trusted);
        var accepted = provider.GetMaterial(context);
        Assert.Equal(key, accepted?.BuilderTrustedKey);
        Assert.Equal(key, accepted?.PolicyScopeTrustedKey);
    }

    [Theory]
    [InlineData("tampered", "OF-LIC-JWS-005")]
    [InlineData("expired", "JOB_EXPIRED")]
    [InlineData("other-device", "JOB_DEVICE_MISMATCH")]
    public void Signed_job_command_is_refused(string variant, string code)
    {
        using var controller = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var keys = new Es256KeySet([StrictJws.ExportPublicJwk("ctl-1", controller)]);
        var now = DateTimeOffset.UtcNow;
        var job = new SignedJobV1
        {
            JobId = "job-1", IssuerId = "controller-a", SignerKeyId = "ctl-1",
            Target = new SignedJobTargetV1 { DeviceId = "device-1" },
            TaskRef = new SignedJobTaskReferenceV1 { TaskDefinitionId = "task-1", TaskVersion = "1", TaskDefinitionHash = "sha256:" + new string('a', 64) },
            AuthorizationRef = new SignedJobAuthorizationReferenceV1 { AuthorizationId = "auth-1", BindingProfileId = "profile-1", BindingProfileHash = "sha256:" + new string('b', 64) },
            Validity = new SignedJobValidityV1 { IssuedAt = Stamp(now), NotBefore = Stamp(now), ExpiresAt = Stamp(now.AddMinutes(5)) },
            TransportExtension = new SignedJobTransportExtensionV1
            {
                Remote = new SignedJobRemoteExtensionV1 { TenantId = "tenant-1", ControllerId = "controller-a", CommandId = Guid.NewGuid().ToString("D") }
            }
        };
        var jws = StrictJws.Sign(JsonSerializer.SerializeToElement(job, SignedProtocolJson.Options), SignedJobCommandVerifier.TokenType, "ctl-1", controller);
        var verified = SignedJobCommandVerifier.Verify(jws, keys, "controller-a", "tenant-1", "device-1", now);
        Assert.Equal("device-1", verified.DeviceId);

        if (variant == "tampered")
        {
            var parts = jws.Split('.');
            jws = parts[0] + "." + StrictJws.EncodeBase64Url(JsonSerializer.SerializeToUtf8Bytes(
                JsonSerializer.SerializeToElement(job with { JobId = "job-2" }, SignedProtocolJson.Options))) + "." + parts[2];
        }
        var refused = Assert.Throws<LicenseTokenException>(() => SignedJobCommandVerifier.Verify(
            jws, keys, "controller-a", "tenant-1", variant == "other-device" ? "device-2" : "device-1",
            variant == "expired" ? now.AddMinutes(20) : now));
        Assert.Equal(code, refused.ReasonCode);
    }

    [Theory]
    [InlineData("https://control.example.test/", true)]
    [InlineData("http://control.example.test/", false)]
    public void Remote_worker_configuration_requires_an_https_origin(string serviceBaseUri, bool accepted)
    {
        var directory = Directory.CreateTempSubdirectory("elnora-remote-").FullName;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllText(Path.Combine(directory, "remote-worker-runtime.json"), JsonSerializer.Serialize(new
        {
            schemaVersion = 1, enabled = true, serviceBaseUri, controllerId = "controller-a",
            trustedCommandKeys = new[] { StrictJws.ExportPublicJwk("ctl-1", key) }
        }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));

        if (accepted)
        {
            Assert.True(RemoteWorkerRuntimeConfiguration.Load(directory).Enabled);
        }
        else
        {
            Assert.Throws<InvalidDataException>(() => RemoteWorkerRuntimeConfiguration.Load(directory));
        }
        Assert.False(RemoteWorkerRuntimeConfiguration.Load(Path.Combine(directory, "absent")).Enabled);
        Directory.Delete(directory, recursive: true);
    }

    [Fact]
    public void Message_monitor_prompts_unread_messages_not_yet_notified()
    {
        using var home = new AgentTestHome();
        var paths = home.Home.Paths;
        new ServiceCenterMessageStateStore(paths).Save(new ServiceCenterMessageState { ReadIds = ["msg-read"] });
        new ServiceCenterMessageNotificationStateStore(paths).Save(new ServiceCenterMessageNotificationState
        {
            FeedContentVersion = "20260101000000", NotifiedIds = ["msg-shown", "msg-version"]
        });
        ServiceCenterMessage Message(string id, string policy) =>
            new(id, "product", "normal", id, "body", DateTimeOffset.UtcNow, policy, []);
        var messages = new[]
        {
            Message("msg-new", "once-per-message"), Message("msg-read", "once-per-message"),
            Message("msg-shown", "once-per-message"), Message("msg-version", "once-per-version"),
            Message("msg-center", "message-center")
        };

        string[] Prompts(string version) => [.. ServiceCenterMessageMonitor.SelectPrompts(messages,
            new ServiceCenterMessageStateStore(paths).Load(), new ServiceCenterMessageNotificationStateStore(paths).Load(), version)
            .Select(item => item.Id)];

        Assert.Equal(["msg-new"], Prompts("20260101000000"));
        Assert.Equal(["msg-new", "msg-version"], Prompts("20260201000000"));
    }

    private static DrareriaTrustedEs256PublicKey PublicKey(string issuer, string keyId, ECDsa key)
    {
        var parameters = key.ExportParameters(false);
        return new DrareriaTrustedEs256PublicKey
        {
            Issuer = issuer, KeyId = keyId,
            X = StrictJws.EncodeBase64Url(parameters.Q.X!), Y = StrictJws.EncodeBase64Url(parameters.Q.Y!)
        };
    }

    private static void WriteSigned(string path, DrareriaStageFivePlanMaterial material, string keyId, ECDsa key)
    {
        var envelope = new DrareriaStageFiveMaterialEnvelope
        {
            Issuer = "issuer.example", KeyId = keyId, IssuedAtUtc = DateTimeOffset.UtcNow.AddMinutes(-1),
            ExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(1), Material = material
        };
        var signature = key.SignData(DrareriaStageFiveMaterialEnvelopeVerifier.SigningInput(envelope),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        AtomicJsonFile.Write(path, envelope with { Signature = StrictJws.EncodeBase64Url(signature) });
    }

    private static string Stamp(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");

    private sealed class DictionaryResolver(DrareriaTrustedEs256PublicKey key) : IDrareriaStageFiveTrustedKeyResolver
    {
        public DrareriaTrustedEs256PublicKey? Resolve(string issuer, string keyId) =>
            issuer == key.Issuer && keyId == key.KeyId ? key : null;
    }
}
