/*
 * Round-trips a signed run result between two separate homes. FinishSignedRun seeds a repository
 * with a trusted publisher key, an imported package, a valid binding profile and an authorization.
 * It then queues a run under them, moves the run to Running, records an attempt and marks the run
 * Succeeded. The test signs a result submission with a device key, exports it to a zip package and
 * imports it into a second home. It then edits result.json inside the archive and checks that
 * verification rejects the change.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing;

namespace ElnoRa.Tests.Infrastructure;

public sealed class SignedResultPackageTests
{
    /// <summary>
    /// The binding profile, the authorization, the run snapshot and the result build context all
    /// use these same two values.
    /// </summary>
    private const string DeviceId = "device-1", DeviceKeyId = "device-key-1";

    [Fact]
    public void Signed_result_is_exported_and_imported_back_and_a_tampered_one_is_refused()
    {
        using var home = new InfrastructureTestHome();
        using var deviceKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var runId = FinishSignedRun(home);
        var service = new SignedResultPackageService(home.Repository);
        // The signer callback gets the bytes to sign and returns an ECDSA P-256 signature computed
        // with SHA-256.
        var submission = service.BuildAndSave(runId, new SignedResultBuildContextV1
        {
            DeviceId = DeviceId, DeviceSignerKeyId = DeviceKeyId, IssuerId = "issuer-1", ControllerId = "controller-1"
        }, data => deviceKey.SignData(data, HashAlgorithmName.SHA256));
        var package = Path.Combine(home.Root, "run.ofresult");
        service.Export(package, submission);
        // Import and ReadAndVerify receive only the public half of the device key, exported as a
        // JWK under DeviceKeyId.
        var trusted = StrictJws.ExportPublicJwk(DeviceKeyId, deviceKey);

        using var other = new InfrastructureTestHome();
        // The second home holds none of the first home's records, so the import has to rest on the
        // package and the trusted key alone.
        var receipt = new SignedResultPackageService(other.Repository).Import(package, trusted, DateTimeOffset.UtcNow);
        Assert.Equal(SignedResultImportOutcomeV1.Imported, receipt.Outcome);
        Assert.Equal(submission.Result.ResultId, other.Repository.GetSignedResultSubmission(submission.Result.ResultId)!.Result.ResultId);

        // Replaces result.json by reading it, deleting the entry and writing a new one with the
        // device id changed, leaving the other entries untouched.
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Update))
        {
            var entry = archive.GetEntry("result.json")!;
            string json;
            using (var reader = new StreamReader(entry.Open())) json = reader.ReadToEnd();
            entry.Delete();
            using var writer = new StreamWriter(archive.CreateEntry("result.json").Open());
            writer.Write(json.Replace(DeviceId, "device-2", StringComparison.Ordinal));
        }
        // The changed content no longer matches its recorded hash, so ReadAndVerify throws with
        // code RESULT_HASH_MISMATCH.
        Assert.Equal("RESULT_HASH_MISMATCH", Assert.Throws<SignedProtocolException>(() => SignedResultPackageService.ReadAndVerify(package, trusted)).Code);
    }

    private static Guid FinishSignedRun(InfrastructureTestHome home)
    {
        var repository = home.Repository;
        var task = InfrastructureTestHome.ExcelTask();
        repository.SaveTask(task);
        var now = DateTimeOffset.UtcNow;
        // Hash returns the lower-case hex SHA-256 of the UTF-8 text with a sha256: prefix, and
        // here it only fills hash fields from plain labels.
        string Hash(string value) => "sha256:" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        // Time converts an instant to UTC and formats it with the protocol's timestamp format.
        string Time(DateTimeOffset value) => value.ToUniversalTime().ToString(ElnoRaProtocolRuntimeGuard.TimestampFormat);
        using var publisherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publisher = StrictJws.ExportPublicJwk("publisher-key-1", publisherKey);
        repository.SaveSignedTaskPublisher(new SignedTaskPublisherRecordV1
        {
            PublisherId = "publisher-1", KeyId = publisher.KeyId, PublicKeyThumbprint = SignedTaskPackageService.ComputePublisherThumbprint(publisher),
            Curve = publisher.Curve, X = publisher.X, Y = publisher.Y, TrustState = SignedTaskPublisherTrustState.Trusted, TrustedAtUtc = now
        });
        var package = new SignedTaskPackageRecordV1
        {
            PackageId = "package-1", TaskDefinitionId = "task-1", TaskVersion = "1.0.0", TaskDefinitionHash = Hash("definition"), PackageHash = Hash("package"),
            PublisherId = "publisher-1", PublisherKeyId = publisher.KeyId, State = SignedTaskPackageState.InstalledDisabled, RiskLevel = "Low",
            ArchiveSha256 = Hash("archive"), InstallPath = home.Root, ManifestJson = "{}", TaskDefinitionJson = "{}", RequirementsJson = "{}", SignatureJson = "{}", ImportedAtUtc = now
        };
        // The import evidence repeats the package's identifiers, hashes and state so that it
        // agrees with the package record.
        repository.SaveSignedTaskPackageImport(package, [], new SignedTaskPackageImportEvidenceV1
        {
            ArchiveSha256 = package.ArchiveSha256, PackageId = package.PackageId, TaskDefinitionId = package.TaskDefinitionId, TaskVersion = package.TaskVersion,
            PackageHash = package.PackageHash, PublisherId = package.PublisherId, PublisherKeyId = package.PublisherKeyId,
            Outcome = SignedTaskPackageImportOutcome.Imported, State = package.State, StableCode = "IMPORTED_UNBOUND", Summary = "test", RecordedAtUtc = now
        });
        // The profile binds this device and device key to the package's id, package hash, task id,
        // version and definition hash.
        var profile = new SignedTaskBindingProfileV1
        {
            BindingProfileId = "binding-1", DeviceId = DeviceId, DeviceKeyId = DeviceKeyId, PackageId = package.PackageId, PackageHash = package.PackageHash,
            TaskDefinitionId = package.TaskDefinitionId, TaskVersion = package.TaskVersion, TaskDefinitionHash = package.TaskDefinitionHash,
            Status = SignedTaskBindingStatus.Valid, ValidationCode = "TASK_BINDING_VALID", CreatedAt = Time(now), ValidatedAt = Time(now), BindingProfileHash = Hash("binding")
        };
        repository.SaveSignedTaskBindingProfile(profile, new Dictionary<string, string>());
        // The authorization refers to the profile by id and hash, allows manual runs up to five,
        // and is valid from one minute ago until one day ahead.
        var authorization = new SignedTaskAuthorizationV1
        {
            AuthorizationId = "authorization-1", DeviceId = DeviceId, DeviceKeyId = DeviceKeyId, PackageId = package.PackageId, PackageHash = package.PackageHash,
            TaskDefinitionId = package.TaskDefinitionId, TaskVersion = package.TaskVersion, TaskDefinitionHash = package.TaskDefinitionHash,
            BindingProfileId = profile.BindingProfileId, BindingProfileHash = profile.BindingProfileHash, RequiredEngine = "excel_vba", MaximumRiskLevel = "Low",
            ManualAllowed = true, ValidFrom = Time(now.AddMinutes(-1)), ValidUntil = Time(now.AddDays(1)), MaxRuns = 5, CreatedBy = "operator",
            CreatedAt = Time(now), AuthorizationSealHash = Hash("seal")
        };
        repository.SaveSignedTaskAuthorization(authorization);
        // The run is queued for the local task, together with a snapshot of the authorization,
        // profile and package it was approved under, in Manual scope.
        var runId = repository.QueueSignedTaskRun(task.Id, authorization, new SignedBoundRunSnapshotV1
        {
            AuthorizationId = authorization.AuthorizationId, BindingProfileId = profile.BindingProfileId, BindingProfileHash = profile.BindingProfileHash,
            TaskDefinitionId = package.TaskDefinitionId, TaskDefinitionHash = package.TaskDefinitionHash, PackageHash = package.PackageHash,
            DeviceId = DeviceId, DeviceKeyId = DeviceKeyId, Scope = SignedTaskExecutionScope.Manual, CreatedAtUtc = now
        });
        Assert.True(repository.Transition(runId, TaskRunStatus.Ready, TaskRunStatus.Running));
        var attemptId = Guid.NewGuid();
        // The attempt names the current process as its worker and points at the run's attempt
        // folder path, which is not created here.
        repository.AddAttempt(new TaskAttemptRecord
        {
            Id = attemptId, FenceToken = Guid.NewGuid(), TaskRunId = runId, AttemptNumber = 1, WorkerPid = Environment.ProcessId,
            WorkerStartTimeUtcTicks = DateTime.UtcNow.Ticks, StartedAtUtc = now, RuntimeDirectory = home.Paths.RuntimeAttemptDirectory(runId, attemptId)
        });
        // The run must reach Succeeded before it is returned for BuildAndSave.
        Assert.True(repository.Transition(runId, TaskRunStatus.Running, TaskRunStatus.Succeeded));
        return runId;
    }
}
