/*
 * Covers the signed task protocol. A portable macro task definition is validated and hashed into a
 * sha256 digest that is stable under reordering but changes with content. Invalid variants must be
 * refused with a stable error code. Canonical JSON is read back through a strict deserializer that
 * refuses members outside the contract. MacroTask returns a fresh valid definition on each call,
 * so each case derives its variant with `with` and no state is shared.
 */
using ElnoRa.Core;

namespace ElnoRa.Tests.Core;

public sealed class SignedProtocolTests
{
    /// <summary>
    /// A single-step Office macro task with every step policy set; it is meant to pass Validate,
    /// and each case alters exactly one field of it.
    /// </summary>
    private static PortableTaskDefinitionV1 MacroTask() => new()
    {
        TaskDefinitionId = "task-monthly-report",
        TaskVersion = "1.0",
        DisplayName = "Monthly report",
        TaskKind = PortableTaskActionIdentifiers.MacroTaskKind,
        RequiredEngine = "excel_vba",
        RequiredCapabilities = [PortableTaskActionIdentifiers.TaskExecuteCapability, PortableTaskActionIdentifiers.OfficeMacroCapability],
        RiskLevel = "Medium",
        Definition = new PortableTaskBodyV1
        {
            Steps =
            [
                new PortableTaskStepV1
                {
                    StepId = "execute",
                    Action = PortableTaskActionIdentifiers.OfficeMacro,
                    EntryPoint = "ElnoRaExecute",
                    InvocationMode = nameof(MacroInvocationMode.ElnoRaProtocol),
                    InputIterationMode = nameof(InputIterationMode.RunOnce),
                    InputPathHandlingMode = nameof(InputPathHandlingMode.ExpandFoldersIntoFiles),
                    InputFilePatterns = "*.xlsx",
                    RecurseInputDirectories = false,
                    InactivityTimeoutMinutes = 30,
                    MaxRuntimeMinutes = 240,
                    GracefulCancelSeconds = 60,
                    HeartbeatExpectedSeconds = 60,
                    RetryCount = 1,
                    RetryDelaySeconds = 60,
                    FailurePolicy = nameof(FailurePolicy.Continue),
                    BackupPolicy = nameof(BackupPolicy.CopyToWorkspace)
                }
            ]
        }
    };

    [Fact]
    public void The_task_digest_is_canonical_and_binds_the_content()
    {
        var task = MacroTask();
        // Validate runs first, so a broken fixture shows up as a throw here rather than as a
        // confusing hash mismatch below.
        SignedProtocolValidator.Validate(task);
        var hash = SignedProtocolDigests.ComputeTaskDefinitionHash(task);

        Assert.Matches("^sha256:[0-9a-f]{64}$", hash);
        // Reversing RequiredCapabilities keeps the same digest, so the hash does not depend on
        // capability order. Changing DisplayName does change it, so display text is bound into the
        // digest.
        Assert.Equal(hash, SignedProtocolDigests.ComputeTaskDefinitionHash(task with { RequiredCapabilities = [.. task.RequiredCapabilities.Reverse()] }));
        Assert.NotEqual(hash, SignedProtocolDigests.ComputeTaskDefinitionHash(task with { DisplayName = "Other" }));
        // Canonical form sorts object keys at every depth ("a" before "z", "b" before "c"), keeps
        // array order and null values, and drops all whitespace.
        Assert.Equal("{\"a\":[1,{\"b\":true,\"c\":null}],\"z\":\"x\"}",
            SignedProtocolCanonicalJson.CanonicalizeJson("{ \"z\": \"x\", \"a\": [1, {\"c\": null, \"b\": true}] }"));
    }

    /// <summary>
    /// Pairs a case name with the error code its variant must raise; the switch in the theory maps
    /// each name to the single field it changes.
    /// </summary>
    public static TheoryData<string, string> InvalidTasks => new()
    {
        { "wps-engine", "OF-EDITION-001" },
        { "unknown-kind", "SIGNED_PROTOCOL_CONTRACT_INVALID" },
        { "local-path", "TASK_PACKAGE_NON_PORTABLE_RESOURCE" },
        { "bad-backup-policy", "SIGNED_PROTOCOL_CONTRACT_INVALID" },
    };

    [Theory]
    [MemberData(nameof(InvalidTasks))]
    public void Invalid_portable_tasks_are_refused_with_a_stable_code(string caseName, string code)
    {
        var task = MacroTask();
        var step = task.Definition.Steps[0];
        // The step is taken from the valid task, so a variant that replaces the step list changes
        // only one step field. The discard arm covers "bad-backup-policy".
        task = caseName switch
        {
            "wps-engine" => task with { RequiredEngine = "wps_js" },
            "unknown-kind" => task with { TaskKind = "Script" },
            "local-path" => task with { Definition = new() { Steps = [step with { ResourceReferences = ["C:/data/in.xlsx"] }] } },
            _ => task with { Definition = new() { Steps = [step with { BackupPolicy = "Overwrite" }] } }
        };

        // Only the exception's Code is compared, so message wording can change without breaking
        // this test.
        Assert.Equal(code, Assert.Throws<SignedProtocolException>(() => SignedProtocolValidator.Validate(task)).Code);
    }

    [Fact]
    public void Strict_json_rejects_members_outside_the_contract()
    {
        // Canonicalize writes camelCase member names without spaces, which the Replace below
        // depends on to find the exact displayName text.
        var json = SignedProtocolCanonicalJson.Canonicalize(MacroTask());
        Assert.Equal(MacroTask().DisplayName, SignedProtocolJson.DeserializeStrict<PortableTaskDefinitionV1>(json).DisplayName);

        // Inserting a member right after displayName keeps the JSON well formed, so the throw
        // comes from the unknown member and not from a parse error.
        var tampered = json.Replace("\"displayName\":\"Monthly report\"", "\"displayName\":\"Monthly report\",\"extra\":{\"unknown\":1}");
        Assert.Throws<SignedProtocolException>(() => SignedProtocolJson.DeserializeStrict<PortableTaskDefinitionV1>(tampered));
        // Strict reading of TaskDefinition also throws on an empty object, so refusal is not
        // limited to unknown members.
        Assert.Throws<SignedProtocolException>(() => SignedProtocolJson.DeserializeStrict<TaskDefinition>("{}"));
    }
}
