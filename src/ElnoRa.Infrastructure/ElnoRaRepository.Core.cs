/*
 * Validates and stores write-once records for the repository, and resolves the VBA modules and
 * plugin that a task refers to. Artifact receipts, recovery commands and circuit rows are written
 * with SQL text built from quoted literals. Where a keyed insert finds an existing row, it
 * succeeds without writing only when the stored digest equals the new one, and throws otherwise.
 * The VBA helpers load each referenced module version, check size, line and compatibility limits,
 * and require exactly one entry module. Small static helpers at the end turn values into SQL
 * literals and parse stored text back into values.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed partial class ElnoRaRepository : IDisposable
{
/// <summary>
/// The receipt is verified before any query, so an invalid receipt never reaches the table. A row
/// with the same receipt id is accepted only if its digest matches, and then nothing is written.
/// Only when neither lookup finds a row is a new row inserted.
/// </summary>
private void SaveArtifactReceiptInternal(DrareriaArtifactReceipt receipt)
{
    var verification = DrareriaArtifactReceiptService.Verify(receipt);
    if (!verification.Succeeded)
        throw new InvalidDataException("Artifact receipt is invalid: " + verification.Code + "; " + verification.Message);
    var receiptJson = ElnoRaJson.Serialize(receipt);
    var exactById = _database.Query("SELECT receipt_digest FROM artifact_receipts WHERE receipt_id=" + Q(receipt.ReceiptId) + ";").SingleOrDefault();
    if (exactById is not null) { EnsureSameHash("artifact_receipts", exactById["receipt_digest"], receipt.ReceiptDigest); return; }
    // Checks for an earlier receipt for the same task run and attempt under another receipt id. A
    // matching digest still returns without writing, while a different digest throws.
    var otherReceipt = _database.Query("SELECT receipt_digest FROM artifact_receipts WHERE task_run_id=" + Q(receipt.TaskRunId.ToString("D")) + " AND attempt_id=" + Q(receipt.AttemptId.ToString("D")) + ";").SingleOrDefault();
    if (otherReceipt is not null) { EnsureSameHash("artifact_receipts", otherReceipt["receipt_digest"], receipt.ReceiptDigest); return; }
    _database.Execute("INSERT INTO artifact_receipts(receipt_id,task_run_id,attempt_id,receipt_digest,receipt_json,committed_at_utc)" + " VALUES(" + Q(receipt.ReceiptId) + "," + Q(receipt.TaskRunId.ToString("D")) + "," + Q(receipt.AttemptId.ToString("D")) + "," + Q(receipt.ReceiptDigest) + "," + Q(receiptJson) + "," + Q(Iso(receipt.CommittedAtUtc)) + ");");
}

/// <summary>
/// Re-verifies JSON read back from storage, so a stored receipt that fails verification surfaces as
/// InvalidDataException instead of being returned.
/// </summary>
private DrareriaArtifactReceipt ReadArtifactReceipt(string json)
{
    var receipt = ElnoRaJson.Deserialize<DrareriaArtifactReceipt>(json);
    var verification = DrareriaArtifactReceiptService.Verify(receipt);
    if (!verification.Succeeded) throw new InvalidDataException("Stored artifact receipt is invalid: " + verification.Code + "; " + verification.Message);
    return receipt;
}

/// <summary>
/// Throws unless the receipt verifies and belongs to this task run with a non-empty attempt id. If
/// the event carries an attempt id, it must equal the receipt's, every artifact must come from that
/// attempt, and both sides must list the same number of artifacts.
/// </summary>
private static void ValidateReceiptForArtifacts(Guid taskRunId, IReadOnlyList<TaskArtifactRecord> artifacts, TaskEventRecord taskEvent, DrareriaArtifactReceipt receipt)
{
    if (!DrareriaArtifactReceiptService.Verify(receipt).Succeeded || receipt.TaskRunId != taskRunId || receipt.AttemptId == Guid.Empty || (taskEvent.AttemptId is { } eventAttemptId && eventAttemptId != receipt.AttemptId)
        || artifacts.Any(item => item.AttemptId != receipt.AttemptId) || artifacts.Count != receipt.Artifacts.Count)
        throw new ArgumentException("The artifact receipt is not bound to the successful run artifacts.", nameof(receipt));
    // Each artifact becomes "path|size|HASH", with backslashes turned into slashes and hex
    // upper-cased, and the list is sorted ordinally so order does not matter. For example, a\b.txt
    // of 10 bytes with hash "ab" becomes "a/b.txt|10|AB" on both sides.
    var actual = artifacts.Select(item => $"{item.RelativePath.Replace('\\', '/')}|{item.SizeBytes}|{item.Sha256.ToUpperInvariant()}").OrderBy(item => item, StringComparer.Ordinal).ToArray();
    var expected = receipt.Artifacts.Select(item => $"{item.RelativePath.Replace('\\', '/')}|{item.SizeBytes}|{item.Sha256.ToUpperInvariant()}").OrderBy(item => item, StringComparer.Ordinal).ToArray();
    // Compared element by element after sorting, so duplicate entries must appear the same number
    // of times on both sides.
    if (!actual.SequenceEqual(expected, StringComparer.Ordinal)) throw new ArgumentException("The artifact receipt does not describe the committed artifact set.", nameof(receipt));
}


/// <summary>
/// Write-once insert keyed by one column. An existing key with an equal content_hash is a no-op,
/// and a different hash throws. remainingColumns and remainingValues are SQL fragments placed after
/// the key and must already be quoted and in matching order.
/// </summary>
private void InsertImmutableJson(string table, string keyColumn, string key, string contentHash, string json, string remainingColumns, string remainingValues)
{
    var existing = _database.Query($"SELECT content_hash FROM {table} WHERE {keyColumn}={Q(key)};").SingleOrDefault();
    if (existing is not null)
    {
        EnsureSameHash(table, existing["content_hash"], contentHash);
        return;
    }
    _database.Execute($"INSERT INTO {table}({keyColumn},{remainingColumns})" +
        $" VALUES({Q(key)},{remainingValues});");
}

/// <summary>
/// Ordinal comparison, so hashes that differ only in letter case count as a conflict.
/// </summary>
private static void EnsureSameHash(string table, string existing, string requested)
{
    if (!string.Equals(existing, requested, StringComparison.Ordinal))
        throw new InvalidDataException($"Immutable DRARERIA row conflict in {table}: existing content differs.");
}

/// <summary>
/// Unlike the other inserts here, this one checks for no existing row before executing.
/// </summary>
private void InsertDrareriaCircuit(DrareriaCircuitRecord circuit)
{
    var json = ElnoRaJson.Serialize(circuit);
    _database.Execute("INSERT INTO drareria_circuits(circuit_key,state,consecutive_failures,content_hash,circuit_json,updated_at_utc)" +
        $" VALUES({Q(circuit.CircuitKey)},{Q(circuit.State.ToString())},"
        + $"{circuit.ConsecutiveFailures},{Q(circuit.ContentHash)},{Q(json)}," + $"{Q(Iso(circuit.UpdatedAtUtc))});");
}

/// <summary>
/// Allows one command per task run and target attempt number. An existing row with another command
/// id throws, and the same id must carry the same content hash, after which nothing is written. The
/// insert stores CreatedAtUtc in both the created and updated columns.
/// </summary>
private void InsertDrareriaRecoveryCommand(DrareriaRecoveryCommand command)
{
    var json = ElnoRaJson.Serialize(command);
    var existing = _database.Query("SELECT command_id,content_hash FROM drareria_recovery_commands" +
        $" WHERE task_run_id={Q(command.TaskRunId.ToString("D"))} AND target_attempt_number={command.TargetAttemptNumber};").SingleOrDefault();
    if (existing is not null)
    {
        if (existing["command_id"] != command.CommandId) throw new InvalidDataException("Another DRARERIA recovery command already targets this attempt.");
        EnsureSameHash("drareria_recovery_commands", existing["content_hash"], command.ContentHash);
        return;
    }
    _database.Execute("INSERT INTO drareria_recovery_commands(command_id,task_run_id,source_attempt_id,target_attempt_number,state,revision,content_hash,command_json,created_at_utc,updated_at_utc)" +
        $" VALUES({Q(command.CommandId)},{Q(command.TaskRunId.ToString("D"))},{Q(command.SourceAttemptId.ToString("D"))},{command.TargetAttemptNumber},{Q(command.State.ToString())},{command.Revision},{Q(command.ContentHash)},{Q(json)},{Q(Iso(command.CreatedAtUtc))},{Q(Iso(command.CreatedAtUtc))});");
}

/// <summary>
/// Accepts only the next revision of the same circuit key, with an unchanged failure threshold and
/// an update time that does not move backwards. The new state must then be a failure transition or
/// a reset transition.
/// </summary>
private static void ValidateDrareriaCircuitTransition(DrareriaCircuitRecord current, DrareriaCircuitRecord next)
{
    if (!string.Equals(current.CircuitKey, next.CircuitKey, StringComparison.Ordinal) || next.Revision != current.Revision + 1
        || next.FailureThreshold != current.FailureThreshold || next.UpdatedAtUtc < current.UpdatedAtUtc)
        throw new InvalidDataException("DRARERIA circuit transition is stale or changes immutable policy state.");
    // A failure adds exactly one, stamps LastFailureAtUtc with the update time and has no reset
    // time, and the circuit is Open exactly when the count reaches the threshold. For example,
    // with threshold 3, going from 2 to 3 failures must be Open. OpenedAtUtc is kept from the
    // current record if set, otherwise it equals the update time.
    var isFailureTransition = next.ConsecutiveFailures == current.ConsecutiveFailures + 1 && next.LastFailureAtUtc == next.UpdatedAtUtc
        && next.ResetAtUtc is null && next.State == (next.ConsecutiveFailures >= next.FailureThreshold ? DrareriaCircuitState.Open : DrareriaCircuitState.Closed)
        && next.OpenedAtUtc == (next.State == DrareriaCircuitState.Open ? current.OpenedAtUtc ?? next.UpdatedAtUtc : null);
    // A reset does not depend on the current state, so an already closed circuit can also be
    // reset, as long as failures drop to 0 and ResetAtUtc equals the update time.
    var isResetTransition = next.State == DrareriaCircuitState.Closed && next.ConsecutiveFailures == 0 && next.OpenedAtUtc is null && next.ResetAtUtc == next.UpdatedAtUtc;
    if (!isFailureTransition && !isResetTransition) throw new InvalidDataException("DRARERIA circuit update is not a valid failure or reset transition.");
}

/// <summary>
/// Only InvalidOperationException from the rollback is swallowed, so other exception types still
/// propagate from an error path.
/// </summary>
private void TryRollback()
{
    try { _database.Execute("ROLLBACK;"); }
    catch (InvalidOperationException) { }
}

/// <summary>
/// SQLite's changes() reports rows changed by the most recent statement, so it must run on the same
/// database right after the statement it measures.
/// </summary>
private int ExecuteAndCountChanges(string sql)
{
    _database.Execute(sql);
    return I(_database.Query("SELECT changes() AS changed;").Single()["changed"]);
}

/// <summary>
/// Throws on the first failed check: blank name or trimmed name over 128 characters, a non-simple
/// code name, blank source, over 1 MiB, a line over 1023 characters, or exported attribute
/// metadata. Finally it reports the first preflight issue, analyzed without an entry macro name.
/// </summary>
private static void ValidateVbaModule(string name, string codeName, string sourceCode)
{
    if (string.IsNullOrWhiteSpace(name) || name.Trim().Length > 128) throw new InvalidOperationException("The VBA module name must not be empty and must not exceed 128 characters.");
    if (!InlineVbaRules.IsSimpleModuleName(codeName)) throw new InvalidOperationException("The VBA code module name must be a simple identifier.");
    if (string.IsNullOrWhiteSpace(sourceCode)) throw new InvalidOperationException("The VBA module source code must not be empty.");
    // Counts UTF-8 bytes, not characters: 600,000 two-byte characters are 1,200,000 bytes and
    // exceed the 1,048,576 limit.
    if (Encoding.UTF8.GetByteCount(sourceCode) > 1_048_576) throw new InvalidOperationException("A single VBA module source code must not exceed 1 MiB.");
    if (InlineVbaRules.LongestPhysicalLine(sourceCode) > 1023) throw new InvalidOperationException("A single VBA physical line must not exceed 1023 characters.");
    if (InlineVbaRules.ContainsExportMetadata(sourceCode)) throw new InvalidOperationException("The module source code must not contain Attribute VB_* metadata exported from .bas.");
    var preflight = VbaSourcePreflight.Analyze(sourceCode, null);
    if (preflight.FirstOrDefault() is { } issue) throw new InvalidOperationException($"VBA source code line {issue.LineNumber} pre-check failed: {issue.Message}");
}

/// <summary>
/// Applies the same per-module checks as ResolveVbaModules but builds no snapshots and does not
/// compare stored digests. It returns true if any referenced module is archived.
/// </summary>
private bool InspectVbaModuleCapability(TaskDefinition task)
{
    var codeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    VbaModuleVersion? entry = null;
    var entryName = ""; var archived = false; var totalBytes = 0;
    foreach (var reference in task.VbaModules)
    {
        var module = GetVbaModule(reference.ModuleId) ?? throw new InvalidOperationException($"The VBA module referenced by the task does not exist: {reference.ModuleId:D}");
        // A reference without a version uses the module's current version.
        var version = reference.Version ?? module.CurrentVersion;
        var source = GetVbaModuleVersion(module.Id, version) ?? throw new InvalidOperationException($"v{version} of VBA module \"{module.Name}\" does not exist.");
        ValidateVbaModule(module.Name, module.CodeName, source.SourceCode);
        MacroLibraryCompatibility.ValidateMetadata(source.TargetPlatform, source.SupportedEngines, source.MinimumHostVersion);
        MacroLibraryCompatibility.EnsureTaskCompatible(source.TargetPlatform, source.SupportedEngines, task.Engine, $"VBA module \"{module.Name}\" v{version}");
        // Code names are compared ignoring case, so "Main" and "main" collide.
        if (!codeNames.Add(module.CodeName)) throw new InvalidOperationException("The task contains a duplicate VBA code module name: " + module.CodeName);
        // checked makes an Int32 overflow throw OverflowException instead of wrapping past the 4
        // MiB test.
        totalBytes = checked(totalBytes + Encoding.UTF8.GetByteCount(source.SourceCode));
        archived |= module.IsArchived;
        // A second module matching the entry id throws at once, and finding none throws after the
        // loop.
        if (task.VbaEntryModuleId == module.Id) { if (entry is not null) throw new InvalidOperationException("The task must specify exactly one VBA entry module."); entry = source; entryName = module.CodeName; }
    }
    // 4,194,304 bytes is 4 MiB in total across all referenced modules.
    if (totalBytes > 4_194_304) throw new InvalidOperationException("The combined VBA module source code of the task must not exceed 4 MiB.");
    if (entry is null) throw new InvalidOperationException("The task must specify exactly one VBA entry module.");
    // Only the entry module is analyzed against task.MacroEntry; the other modules were analyzed
    // with no entry name in ValidateVbaModule.
    var issue = VbaSourcePreflight.Analyze(entry.SourceCode, task.MacroEntry).FirstOrDefault();
    if (issue is not null) throw new InvalidOperationException($"Entry module \"{entryName}\" line {issue.LineNumber} pre-check failed: {issue.Message}");
    return archived;
}

/// <summary>
/// Returns an empty list unless the task uses the module library. Besides the shared checks, it
/// recomputes each source's SHA-256 and compares it with the stored digest, ignoring case. Each
/// snapshot records the resolved version, not the possibly null requested one.
/// </summary>
private IReadOnlyList<VbaModuleSnapshot> ResolveVbaModules(TaskDefinition task)
{
    if (task.MacroSource != MacroSourceKind.ModuleLibrary) return [];
    var snapshots = new List<VbaModuleSnapshot>(task.VbaModules.Count);
    var codeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var totalBytes = 0;
    foreach (var reference in task.VbaModules)
    {
        var module = GetVbaModule(reference.ModuleId)
            ?? throw new InvalidOperationException($"The VBA module referenced by the task does not exist: {reference.ModuleId:D}");
        var version = reference.Version ?? module.CurrentVersion;
        var source = GetVbaModuleVersion(module.Id, version)
            ?? throw new InvalidOperationException($"v{version} of VBA module \"{module.Name}\" does not exist.");
        ValidateVbaModule(module.Name, module.CodeName, source.SourceCode);
        MacroLibraryCompatibility.ValidateMetadata(source.TargetPlatform, source.SupportedEngines, source.MinimumHostVersion);
        MacroLibraryCompatibility.EnsureTaskCompatible(source.TargetPlatform, source.SupportedEngines, task.Engine, $"VBA module \"{module.Name}\" v{version}");
        if (!InlineVbaRules.Sha256(source.SourceCode).Equals(source.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The source code digest of VBA module \"{module.Name}\" v{version} does not match.");
        if (!codeNames.Add(module.CodeName)) throw new InvalidOperationException("The task contains a duplicate VBA code module name: " + module.CodeName);
        totalBytes = checked(totalBytes + Encoding.UTF8.GetByteCount(source.SourceCode));
        snapshots.Add(new VbaModuleSnapshot
        {
            ModuleId = module.Id, Version = source.Version, Name = module.Name, CodeName = module.CodeName, SourceCode = source.SourceCode, Sha256 = source.Sha256,
            IsEntry = task.VbaEntryModuleId == module.Id,
            TargetPlatform = source.TargetPlatform, SupportedEngines = source.SupportedEngines, MinimumHostVersion = source.MinimumHostVersion
        });
    }
    if (totalBytes > 4_194_304) throw new InvalidOperationException("The combined VBA module source code of the task must not exceed 4 MiB.");
    // Zero entry modules, or more than one, throws before Single is called.
    if (snapshots.Count(item => item.IsEntry) != 1) throw new InvalidOperationException("The task must specify exactly one VBA entry module.");
    var entry = snapshots.Single(item => item.IsEntry);
    var preflightIssue = VbaSourcePreflight.Analyze(entry.SourceCode, task.MacroEntry).FirstOrDefault();
    if (preflightIssue is not null) throw new InvalidOperationException($"Entry module \"{entry.CodeName}\" line {preflightIssue.LineNumber} pre-check failed: {preflightIssue.Message}");
    return snapshots;
}

/// <summary>
/// Non-plugin tasks get null, and the Exact policy returns the stored id and version lookup, which
/// may itself be null. Otherwise, plugins matching the id ignoring case are filtered. Action tasks
/// need a multi-action manifest declaring that action id, and other tasks need schema version
/// exactly "1.0". The highest version by CompareVersions wins, or null if none match.
/// </summary>
public PluginRecord? ResolvePluginForTask(TaskDefinition task)
{
    if (task.TaskKind != AutomationTaskKind.ExecutablePlugin)
        return null;

    if (task.PluginVersionPolicy == PluginVersionPolicy.Exact)
        return GetPlugin(task.PluginId, task.PluginVersion);

    var actionTask = !string.IsNullOrWhiteSpace(task.PluginActionId);
    return ListPlugins()
        .Where(item => item.Id.Equals(task.PluginId, StringComparison.OrdinalIgnoreCase))
        .Where(item => actionTask
            ? PluginManifestRules.IsMultiAction(item.Manifest) && (item.Manifest.Actions ?? []).Any(action =>
                action is not null && action.Id.Equals(task.PluginActionId, StringComparison.OrdinalIgnoreCase))
            : string.Equals(item.Manifest.SchemaVersion, "1.0", StringComparison.Ordinal))
        .OrderByDescending(item => item.Version, Comparer<string>.Create(PluginManifestRules.CompareVersions))
        .FirstOrDefault();
}

    /// <summary>
    /// Wraps text in single quotes and doubles embedded quotes, so it's becomes 'it''s'.
    /// </summary>
    private static string Q(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Null becomes the unquoted keyword NULL rather than a quoted string.
    /// </summary>
    private static string QN(string? value) => value is null ? "NULL" : Q(value);

    /// <summary>
    /// Hyphenated "D" format, matching how the queries above quote task run and attempt ids.
    /// </summary>
    private static string QG(Guid? value) => value.HasValue ? Q(value.Value.ToString("D")) : "NULL";

    /// <summary>
    /// Invariant culture keeps numbers free of culture-specific formatting in SQL text.
    /// </summary>
    private static string NI(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "NULL";

    private static string NL(long? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "NULL";

    /// <summary>
    /// Booleans are stored as integers 1 and 0.
    /// </summary>
    private static int B(bool value) => value ? 1 : 0;

    /// <summary>
    /// Parses stored integer text with the invariant culture; non-numeric text throws
    /// FormatException.
    /// </summary>
    private static int I(string value) => int.Parse(value, CultureInfo.InvariantCulture);

    private static long L(string value) => long.Parse(value, CultureInfo.InvariantCulture);

    private static string Now() => Iso(DateTimeOffset.UtcNow);

    /// <summary>
    /// Converts to UTC before round-trip "O" formatting, so 10:00 at +02:00 is written as 08:00
    /// with a +00:00 offset.
    /// </summary>
    private static string Iso(DateTimeOffset value) => value.ToUniversalTime().ToString("O");

    private static string QN(DateTimeOffset? value) => value is null ? "NULL" : Q(Iso(value.Value));

    private static Guid? ParseGuid(string value) => value is null ? null : Guid.Parse(value);
    /// <summary>
    /// RoundtripKind keeps the offset written by Iso when the text is parsed back.
    /// </summary>
    private static DateTimeOffset ParseTime(string value) => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    private static DateTimeOffset? ParseNullableTime(string value) => value is null ? null : ParseTime(value);
}
