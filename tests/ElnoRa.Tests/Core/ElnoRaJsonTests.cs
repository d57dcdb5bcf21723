using System.Text.Json;
using ElnoRa.Contracts;
using ElnoRa.Core;

namespace ElnoRa.Tests.Core;

public sealed class ElnoRaJsonTests
{
    [Fact]
    public void Runtime_context_round_trips_through_context_json()
    {
        var context = new RuntimeContext
        {
            TaskRunId = Guid.NewGuid(),
            TaskKind = AutomationTaskKind.ExecutablePlugin,
            Engine = SpreadsheetEngineKind.Executable,
            BackupPolicy = BackupPolicy.CopyToWorkspace,
            DrareriaRecoveryControlMode = DrareriaControlMode.Advisory,
            InputPaths = ["C:\\in\\a.xlsx"],
            PluginParameters = new Dictionary<string, JsonElement> { ["Sheet"] = JsonDocument.Parse("\"Q1\"").RootElement },
            PluginCredentialIds = new Dictionary<string, string> { ["password"] = "plugin:cred" }
        };

        var json = ElnoRaJson.Serialize(context);
        var copy = ElnoRaJson.Deserialize<RuntimeContext>(json);

        Assert.Contains("\"taskRunId\"", json);
        Assert.Equal(json, ElnoRaJson.Serialize(copy));
        Assert.Equal("Q1", copy.PluginParameters["Sheet"].GetString());
        Assert.Equal(BackupPolicy.CopyToWorkspace, copy.BackupPolicy);
    }

    [Fact]
    public void Result_document_round_trips_through_result_json()
    {
        var result = new ResultDocument
        {
            TaskRunId = Guid.NewGuid(),
            AttemptId = Guid.NewGuid(),
            Code = "OF-MACRO-002",
            ExitCode = 3,
            ResultFiles = ["out.xlsx"],
            FailureDiagnostic = new FailureDiagnosticDocument()
        };

        var copy = ElnoRaJson.Deserialize<ResultDocument>(ElnoRaJson.SerializeCompact(result));

        Assert.Equal(ElnoRaJson.SerializeCompact(result), ElnoRaJson.SerializeCompact(copy));
        Assert.Equal(3, copy.ExitCode);
        Assert.NotNull(copy.FailureDiagnostic);
    }
}
