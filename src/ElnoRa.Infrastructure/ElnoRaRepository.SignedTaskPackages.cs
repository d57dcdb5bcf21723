/*
 * Stores signed task publishers, imported packages, their file lists and import evidence in SQL
 * tables created by an additive migration. Triggers abort any update or delete on packages, files
 * and evidence. A publisher save checks the key shape and thumbprint, then upserts under
 * _transactionGate while refusing key changes and un-revocation. A package import writes the
 * package row, each file row and one evidence row inside a savepoint, so they are kept or undone
 * together; evidence can also be recorded on its own. Reads map each row dictionary back to a
 * record type through ReadPublisher, ReadPackage or an inline selector.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Licensing;
using SignedProtocol = ElnoRa.Core.SignedProtocolValidator;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository : IDisposable
{
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running the migration again changes nothing.
    /// Publishers are keyed by (publisher_id, key_id), and a thumbprint may appear on one row only.
    /// Packages are keyed by package_hash and reference a publisher key. The triggers leave INSERT
    /// as the only write on packages, files and evidence, while publishers stay updatable. Evidence
    /// has no foreign key, so its rows can name packages that were never stored.
    /// </summary>
    private void ApplySignedTaskPackageMigration() =>
        ApplyAdditiveMigration(
            SignedTaskPackageMigrationVersion,
            """
            CREATE TABLE IF NOT EXISTS signed_task_publishers(
                publisher_id TEXT NOT NULL,
                key_id TEXT NOT NULL,
                public_key_thumbprint TEXT NOT NULL,
                curve TEXT NOT NULL,
                x TEXT NOT NULL,
                y TEXT NOT NULL,
                trust_state INTEGER NOT NULL,
                trusted_at_utc TEXT NOT NULL,
                revoked_at_utc TEXT NULL,
                PRIMARY KEY(publisher_id,key_id),
                UNIQUE(public_key_thumbprint)
            );
            CREATE TABLE IF NOT EXISTS signed_task_packages(
                package_hash TEXT PRIMARY KEY,
                package_id TEXT NOT NULL,
                task_definition_id TEXT NOT NULL,
                task_version TEXT NOT NULL,
                task_definition_hash TEXT NOT NULL,
                publisher_id TEXT NOT NULL,
                publisher_key_id TEXT NOT NULL,
                state INTEGER NOT NULL,
                risk_level TEXT NOT NULL,
                contains_executable_assets INTEGER NOT NULL,
                archive_sha256 TEXT NOT NULL,
                install_path TEXT NOT NULL,
                manifest_json TEXT NOT NULL,
                task_definition_json TEXT NOT NULL,
                requirements_json TEXT NOT NULL,
                signature_json TEXT NOT NULL,
                imported_at_utc TEXT NOT NULL,
                UNIQUE(package_id,task_version,package_hash),
                UNIQUE(task_definition_id,task_version,task_definition_hash),
                FOREIGN KEY(publisher_id,publisher_key_id)
                    REFERENCES signed_task_publishers(publisher_id,key_id)
            );
            CREATE TABLE IF NOT EXISTS signed_task_package_files(
                package_hash TEXT NOT NULL,
                relative_path TEXT NOT NULL,
                content_type TEXT NOT NULL,
                size INTEGER NOT NULL,
                sha256 TEXT NOT NULL,
                executable_asset INTEGER NOT NULL,
                PRIMARY KEY(package_hash,relative_path),
                FOREIGN KEY(package_hash) REFERENCES signed_task_packages(package_hash)
                    ON DELETE RESTRICT
            );
            CREATE TABLE IF NOT EXISTS signed_task_import_evidence(
                import_id TEXT PRIMARY KEY,
                archive_sha256 TEXT NOT NULL,
                package_id TEXT NOT NULL,
                task_definition_id TEXT NOT NULL,
                task_version TEXT NOT NULL,
                package_hash TEXT NOT NULL,
                publisher_id TEXT NOT NULL,
                publisher_key_id TEXT NOT NULL,
                outcome INTEGER NOT NULL,
                state INTEGER NULL,
                stable_code TEXT NOT NULL,
                summary TEXT NOT NULL,
                evidence_json TEXT NOT NULL,
                recorded_at_utc TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_signed_task_packages_identity
                ON signed_task_packages(task_definition_id,task_version);
            CREATE INDEX IF NOT EXISTS idx_signed_task_packages_package
                ON signed_task_packages(package_id,task_version);
            CREATE INDEX IF NOT EXISTS idx_signed_task_import_recorded
                ON signed_task_import_evidence(recorded_at_utc DESC);
            CREATE TRIGGER IF NOT EXISTS trg_signed_task_packages_no_update
                BEFORE UPDATE ON signed_task_packages
                BEGIN SELECT RAISE(ABORT,'signed task packages are immutable'); END;
            CREATE TRIGGER IF NOT EXISTS trg_signed_task_packages_no_delete
                BEFORE DELETE ON signed_task_packages
                BEGIN SELECT RAISE(ABORT,'signed task packages are immutable'); END;
            CREATE TRIGGER IF NOT EXISTS trg_signed_task_files_no_update
                BEFORE UPDATE ON signed_task_package_files
                BEGIN SELECT RAISE(ABORT,'signed task package files are immutable'); END;
            CREATE TRIGGER IF NOT EXISTS trg_signed_task_files_no_delete
                BEFORE DELETE ON signed_task_package_files
                BEGIN SELECT RAISE(ABORT,'signed task package files are immutable'); END;
            CREATE TRIGGER IF NOT EXISTS trg_signed_task_import_evidence_no_update
                BEFORE UPDATE ON signed_task_import_evidence
                BEGIN SELECT RAISE(ABORT,'signed task import evidence is append-only'); END;
            CREATE TRIGGER IF NOT EXISTS trg_signed_task_import_evidence_no_delete
                BEFORE DELETE ON signed_task_import_evidence
                BEGIN SELECT RAISE(ABORT,'signed task import evidence is append-only'); END;
            """);

    public void SaveSignedTaskPublisher(SignedTaskPublisherRecordV1 publisher)
    {
        ArgumentNullException.ThrowIfNull(publisher);
        SignedProtocol.RequireText(publisher.PublisherId, nameof(publisher.PublisherId));
        SignedProtocol.RequireText(publisher.KeyId, nameof(publisher.KeyId));
        SignedProtocol.RequireSha256Digest(publisher.PublicKeyThumbprint, nameof(publisher.PublicKeyThumbprint));
        // Only P-256 keys with both coordinates pass. A Revoked state must carry RevokedAtUtc, and
        // TrustedAtUtc must not be the default value.
        if (publisher.Curve != "P-256" ||
            string.IsNullOrWhiteSpace(publisher.X) ||
            string.IsNullOrWhiteSpace(publisher.Y) ||
            publisher.TrustedAtUtc == default ||
            (publisher.TrustState == SignedTaskPublisherTrustState.Revoked &&
             publisher.RevokedAtUtc is null))
            throw new InvalidDataException("Signed task publisher record is invalid.");
        // Recomputes the thumbprint from the key coordinates, so a stored thumbprint matches its
        // key; a mismatch rejects the record before the lock is taken.
        if (SignedTaskPackageService.ComputePublisherThumbprint(
                new Es256PublicJwk(publisher.KeyId, publisher.Curve, publisher.X, publisher.Y)) !=
            publisher.PublicKeyThumbprint)
            throw new InvalidDataException("Signed task publisher thumbprint is invalid.");
        lock (_transactionGate)
        {
            // The existing row is read and the new one written under the same lock, so another
            // save through this gate cannot slip between the check and the write.
            var existing = GetSignedTaskPublisher(publisher.PublisherId, publisher.KeyId);
            // For an existing (publisher, key) pair, any change to thumbprint, curve, X or Y is
            // refused, and so is any move from Revoked to another state. Trust state otherwise and
            // both timestamps may still change.
            if (existing is not null &&
                (existing.PublicKeyThumbprint != publisher.PublicKeyThumbprint ||
                 existing.Curve != publisher.Curve || existing.X != publisher.X ||
                 existing.Y != publisher.Y ||
                 (existing.TrustState == SignedTaskPublisherTrustState.Revoked &&
                  publisher.TrustState != SignedTaskPublisherTrustState.Revoked)))
                throw new InvalidDataException(
                    "Signed task publisher keys are immutable and revocation is permanent.");
            // A null revocation time is written as bare SQL NULL; otherwise the ISO text is
            // quoted.
            var revokedAt = publisher.RevokedAtUtc is null ? "NULL" : Q(Iso(publisher.RevokedAtUtc.Value));
            // INSERT OR IGNORE followed by UPDATE works as an upsert. A new pair is inserted and
            // the UPDATE rewrites the same values; an existing pair skips the insert and takes the
            // new trust state and timestamps. The UNIQUE thumbprint constraint still rejects a
            // thumbprint already held by another key.
            _database.Execute(
                "INSERT OR IGNORE INTO signed_task_publishers(" +
                "publisher_id,key_id,public_key_thumbprint,curve,x,y,trust_state,trusted_at_utc,revoked_at_utc) VALUES(" +
                Q(publisher.PublisherId) + "," + Q(publisher.KeyId) + "," +
                Q(publisher.PublicKeyThumbprint) + "," + Q(publisher.Curve) + "," +
                $"{Q(publisher.X)},{Q(publisher.Y)},{(int)publisher.TrustState}," +
                Q(Iso(publisher.TrustedAtUtc)) + "," + revokedAt + ");" +
                "UPDATE signed_task_publishers SET public_key_thumbprint=" +
                Q(publisher.PublicKeyThumbprint) + "," +
                $"curve={Q(publisher.Curve)},x={Q(publisher.X)},y={Q(publisher.Y)}," +
                $"trust_state={(int)publisher.TrustState},trusted_at_utc={Q(Iso(publisher.TrustedAtUtc))}," +
                "revoked_at_utc=" + revokedAt + " WHERE publisher_id=" + Q(publisher.PublisherId) +
                " AND key_id=" + Q(publisher.KeyId) + ";");
        }
    }

    /// <summary>
    /// Returns null when no row matches; the primary key and LIMIT 1 give SingleOrDefault at most
    /// one row.
    /// </summary>
    public SignedTaskPublisherRecordV1? GetSignedTaskPublisher(
        string publisherId,
        string keyId)
    {
        var row = _database.Query(
            "SELECT * FROM signed_task_publishers" +
            $" WHERE publisher_id={Q(publisherId)} AND key_id={Q(keyId)} LIMIT 1;")
            .SingleOrDefault();
        return row is null ? null : ReadPublisher(row);
    }

    public SignedTaskPackageRecordV1? GetSignedTaskPackage(string packageHash)
    {
        var row = _database.Query(
            "SELECT * FROM signed_task_packages WHERE package_hash=" + Q(packageHash) + " LIMIT 1;")
            .SingleOrDefault();
        return row is null ? null : ReadPackage(row);
    }

    /// <summary>
    /// Newest imports come first, and package_hash breaks ties so the order is stable.
    /// </summary>
    public IReadOnlyList<SignedTaskPackageRecordV1> ListSignedTaskPackages() =>
        _database.Query(
                "SELECT * FROM signed_task_packages ORDER BY imported_at_utc DESC,package_hash;")
            .Select(ReadPackage).ToArray();

    /// <summary>
    /// Returns rows that share the version and either the package id or the task definition id,
    /// oldest first. An empty list means no stored package claims this package or task definition
    /// at this version.
    /// </summary>
    public IReadOnlyList<SignedTaskPackageRecordV1> FindSignedTaskPackageConflicts(
        string packageId,
        string taskDefinitionId,
        string taskVersion) =>
        _database.Query(
                "SELECT * FROM signed_task_packages WHERE " +
                $"(package_id={Q(packageId)} OR task_definition_id={Q(taskDefinitionId)})" +
                " AND task_version=" + Q(taskVersion) + " ORDER BY imported_at_utc;")
            .Select(ReadPackage).ToArray();

    /// <summary>
    /// Size is parsed with the invariant culture, and executable_asset is true for any nonzero
    /// value; rows come back ordered by relative path.
    /// </summary>
    public IReadOnlyList<SignedTaskPackageFileRecordV1> ListSignedTaskPackageFiles(string packageHash) =>
        _database.Query(
                "SELECT * FROM signed_task_package_files WHERE package_hash=" + Q(packageHash) +
                " ORDER BY relative_path;")
            .Select(row => new SignedTaskPackageFileRecordV1
            {
                PackageHash = row["package_hash"],
                RelativePath = row["relative_path"],
                ContentType = row["content_type"],
                Size = long.Parse(row["size"], CultureInfo.InvariantCulture),
                Sha256 = row["sha256"],
                ExecutableAsset = I(row["executable_asset"]) != 0
            }).ToArray();

    public void SaveSignedTaskPackageImport(
        SignedTaskPackageRecordV1 package,
        IReadOnlyList<SignedTaskPackageFileRecordV1> files,
        SignedTaskPackageImportEvidenceV1 evidence)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(evidence);
        var savepoint = "signed_task_import";
        // A savepoint is used rather than BEGIN, so the import can run inside an outer
        // transaction. The package row goes in first because the file rows reference its hash.
        lock (_transactionGate)
        {
            _database.Execute("SAVEPOINT " + savepoint + ";");
            try
            {
                // ContainsExecutableAssets is stored as 1 unless it is false. A package_hash that
                // is already stored breaks the primary key, and the catch below undoes everything.
                _database.Execute(
                    "INSERT INTO signed_task_packages(package_hash,package_id,task_definition_id,task_version,task_definition_hash," +
                    "publisher_id,publisher_key_id,state,risk_level,contains_executable_assets,archive_sha256,install_path,manifest_json,task_definition_json,requirements_json,signature_json,imported_at_utc) VALUES(" +
                    Q(package.PackageHash) + "," + Q(package.PackageId) + "," +
                    Q(package.TaskDefinitionId) + "," + Q(package.TaskVersion) + "," +
                    Q(package.TaskDefinitionHash) + "," + Q(package.PublisherId) + "," +
                    $"{Q(package.PublisherKeyId)},{(int)package.State},{Q(package.RiskLevel)}," +
                    $"{(package.ContainsExecutableAssets != false ? 1 : 0)},{Q(package.ArchiveSha256)}," +
                    Q(package.InstallPath) + "," + Q(package.ManifestJson) + "," +
                    Q(package.TaskDefinitionJson) + "," + Q(package.RequirementsJson) + "," +
                    Q(package.SignatureJson) + "," + Q(Iso(package.ImportedAtUtc)) + ");");
                // Each file is its own INSERT; a repeated relative path under the same hash breaks
                // the primary key and rolls back the whole import.
                foreach (var file in files)
                    _database.Execute(
                        "INSERT INTO signed_task_package_files(package_hash,relative_path,content_type,size,sha256,executable_asset) VALUES(" +
                        $"{Q(file.PackageHash)},{Q(file.RelativePath)},{Q(file.ContentType)}," +
                        $"{file.Size},{Q(file.Sha256)},{(file.ExecutableAsset != false ? 1 : 0)});");
                // Evidence is written last, inside the same savepoint, so this call's evidence row
                // is kept only if the package and all its files were stored.
                InsertSignedTaskImportEvidence(evidence);
                _database.Execute("RELEASE SAVEPOINT " + savepoint + ";");
            }
            catch
            {
                // On any failure the savepoint is rolled back, then released. This removes the
                // partial package and file rows and closes the savepoint before the exception is
                // rethrown.
                _database.Execute("ROLLBACK TO SAVEPOINT " + savepoint + ";");
                _database.Execute("RELEASE SAVEPOINT " + savepoint + ";");
                throw;
            }
        }
    }

    /// <summary>
    /// Records evidence with no package row; the evidence table has no foreign key, so nothing else
    /// needs to exist first.
    /// </summary>
    public void RecordSignedTaskImportEvidence(SignedTaskPackageImportEvidenceV1 evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        lock (_transactionGate) InsertSignedTaskImportEvidence(evidence);
    }

    /// <summary>
    /// The limit is clamped to 1..5000, so 0 or a negative value returns one row and 10000 returns
    /// 5000. Entries are rebuilt from evidence_json, not from the separate columns.
    /// </summary>
    public IReadOnlyList<SignedTaskPackageImportEvidenceV1> ListSignedTaskImportEvidence(
        int limit = 100)
        => _database.Query(
                "SELECT evidence_json FROM signed_task_import_evidence" +
                $" ORDER BY recorded_at_utc DESC LIMIT {Math.Clamp(limit, 1, 5000)};")
            .Select(row => ElnoRaJson.Deserialize<SignedTaskPackageImportEvidenceV1>(row["evidence_json"]))
            .ToArray();

    private void InsertSignedTaskImportEvidence(SignedTaskPackageImportEvidenceV1 evidence)
    {
        // The with-expression yields a new record whose Summary is redacted, and both the summary
        // column and the serialized JSON come from it. All other fields are stored as given.
        var hardened = evidence with
        {
            Summary = SecretRedactor.Redact(evidence.Summary)
        };
        // A null State is written as bare SQL NULL, otherwise as its integer formatted with the
        // invariant culture. Outcome is also stored as an integer.
        _database.Execute(
            "INSERT INTO signed_task_import_evidence(import_id,archive_sha256,package_id,task_definition_id,task_version,package_hash,publisher_id,publisher_key_id,outcome,state,stable_code,summary,evidence_json,recorded_at_utc) VALUES(" +
            $"{Q(hardened.ImportId)},{Q(hardened.ArchiveSha256)},{Q(hardened.PackageId)}," +
            Q(hardened.TaskDefinitionId) + "," + Q(hardened.TaskVersion) + "," +
            Q(hardened.PackageHash) + "," + Q(hardened.PublisherId) + "," +
            $"{Q(hardened.PublisherKeyId)},{(int)hardened.Outcome}," +
            $"{(hardened.State is null ? "NULL" : ((int)hardened.State.Value).ToString(CultureInfo.InvariantCulture))}," +
            $"{Q(hardened.StableCode)},{Q(hardened.Summary)}," +
            Q(ElnoRaJson.Serialize(hardened)) + "," + Q(Iso(hardened.RecordedAtUtc)) + ");");
    }

    /// <summary>
    /// Reverses the publisher column layout; trust_state is cast from its stored integer back to
    /// the enum, and revoked_at_utc is parsed as nullable.
    /// </summary>
    private static SignedTaskPublisherRecordV1 ReadPublisher(
        IReadOnlyDictionary<string, string> row) =>
        new()
        {
            PublisherId = row["publisher_id"],
            KeyId = row["key_id"],
            PublicKeyThumbprint = row["public_key_thumbprint"],
            Curve = row["curve"],
            X = row["x"],
            Y = row["y"],
            TrustState = (SignedTaskPublisherTrustState)I(row["trust_state"]),
            TrustedAtUtc = ParseTime(row["trusted_at_utc"]),
            RevokedAtUtc = ParseNullableTime(row["revoked_at_utc"])
        };

    /// <summary>
    /// Reverses the package INSERT column by column. State is cast from its integer, and
    /// contains_executable_assets is true for any nonzero value.
    /// </summary>
    private static SignedTaskPackageRecordV1 ReadPackage(
        IReadOnlyDictionary<string, string> row) =>
        new()
        {
            PackageHash = row["package_hash"],
            PackageId = row["package_id"],
            TaskDefinitionId = row["task_definition_id"],
            TaskVersion = row["task_version"],
            TaskDefinitionHash = row["task_definition_hash"],
            PublisherId = row["publisher_id"],
            PublisherKeyId = row["publisher_key_id"],
            State = (SignedTaskPackageState)I(row["state"]),
            RiskLevel = row["risk_level"],
            ContainsExecutableAssets = I(row["contains_executable_assets"]) != 0,
            ArchiveSha256 = row["archive_sha256"],
            InstallPath = row["install_path"],
            ManifestJson = row["manifest_json"],
            TaskDefinitionJson = row["task_definition_json"],
            RequirementsJson = row["requirements_json"],
            SignatureJson = row["signature_json"],
            ImportedAtUtc = ParseTime(row["imported_at_utc"])
        };
}
