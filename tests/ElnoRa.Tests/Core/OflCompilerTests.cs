/*
 * Compiles OFL intent documents into run intents with the shared compiler. It checks that IDs are
 * normalized, that the content hash is repeatable and verifiable, and that specific issue codes
 * appear for fields outside the schema and for engines outside the edition.
 */
using System.Text.Json;
using ElnoRa.Core;

namespace ElnoRa.Tests.Core;

public sealed class OflCompilerTests
{
    /// <summary>
    /// A well-formed 64-character sha256 digest reused for the parameter, input and constraints
    /// digests.
    /// </summary>
    private static readonly string Digest = "sha256:" + new string('a', 64);

    /// <summary>
    /// The fixed run ID, task ID and creation time keep repeated requests identical, which the hash
    /// comparison in the first test relies on.
    /// </summary>
    private static OflCompileRequest Request(OflIntentDocument? document = null) => new()
    {
        Document = document ?? new OflIntentDocument
        {
            CapabilityId = "Office:Macro",
            ActionId = "macro:elnoraexecute",
            ParameterSchemaVersion = "1",
            ParameterDigest = Digest,
            InputDigest = Digest,
            ConstraintsDigest = Digest,
            ExpectedOutcome = "workbook-updated",
            RiskLevel = 1,
            EnginePolicy = new OflEnginePolicy { Mode = DrareriaEnginePolicyMode.Required, RequiredEngine = "Excel_VBA" }
        },
        Context = new OflCompilationContext
        {
            RunId = Guid.Parse("6f1c0a52-0d4b-4a53-9a8e-0c9c2a3b5d11"),
            TaskId = Guid.Parse("0b8b7d1e-8f7a-4c3e-9d55-2f4b6a1c9e22"),
            TriggerSource = "schedule",
            CreatedAtUtc = DateTimeOffset.Parse("2026-03-01T08:00:00Z"),
            EnterprisePolicyVersion = "1",
            DevicePolicyVersion = "1"
        }
    };

    [Fact]
    public void A_document_compiles_to_a_sealed_normalized_run_intent()
    {
        var result = OflRunIntentCompiler.Shared.Compile(Request());

        Assert.True(result.Succeeded, string.Join("; ", result.Issues.Select(issue => issue.Code)));
        var intent = result.RunIntent!;
        Assert.True(DrareriaExecutionContractBuilder.Verify(intent));
        // Mixed-case input comes out lower-cased: Office:Macro becomes office:macro, and Excel_VBA
        // becomes excel_vba.
        Assert.Equal("office:macro", intent.CapabilityId);
        Assert.Equal("excel_vba", intent.EnginePolicy.RequiredEngine);
        Assert.Equal(intent.ContentHash, OflRunIntentCompiler.Shared.Compile(Request()).RunIntent!.ContentHash);
        // Changing RiskLevel after sealing makes Verify fail, so the seal covers that field.
        Assert.False(DrareriaExecutionContractBuilder.Verify(intent with { RiskLevel = 3 }));
    }

    [Theory]
    [InlineData("localPath", "OFL_FIELD_FORBIDDEN")]
    [InlineData("apiToken", "OFL_FIELD_FORBIDDEN")]
    [InlineData("workerAdapter", "OFL_FIELD_FORBIDDEN")]
    [InlineData("colour", "OFL_FIELD_UNKNOWN")]
    public void Fields_outside_the_schema_are_refused(string field, string code)
    {
        var request = Request();
        // Extra JSON properties land in ExtensionData; forbidden names and unknown names are
        // reported with different codes.
        var document = request.Document with
        {
            ExtensionData = new() { [field] = JsonDocument.Parse("\"x\"").RootElement }
        };

        var result = OflRunIntentCompiler.Shared.Compile(request with { Document = document });

        Assert.False(result.Succeeded);
        Assert.Null(result.RunIntent);
        Assert.Contains(result.Issues, issue => issue.Code == code);
    }

    [Theory]
    [InlineData("wps", "OF-EDITION-001")]
    [InlineData("libreoffice", "OFL_ENGINE_UNKNOWN")]
    public void Engine_policies_outside_the_edition_are_refused(string engine, string code)
    {
        var request = Request();
        // wps is refused by edition (OF-EDITION-001), while libreoffice is reported as an unknown
        // engine.
        var document = request.Document with { EnginePolicy = new OflEnginePolicy { Mode = DrareriaEnginePolicyMode.Required, RequiredEngine = engine } };

        Assert.Contains(OflRunIntentCompiler.Shared.Compile(request with { Document = document }).Issues, issue => issue.Code == code);
    }
}
