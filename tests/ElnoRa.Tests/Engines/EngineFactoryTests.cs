using ElnoRa.Core;
using ElnoRa.Engines;

namespace ElnoRa.Tests.Engines;

public sealed class EngineFactoryTests
{
    [Fact]
    public void ProbeAll_ReportsEachEngineAsNotInstalledWithoutOffice()
    {
        var probes = EngineFactory.ProbeAll();

        var excel = Assert.Single(probes);
        Assert.Equal("Excel", excel.EngineName);
        Assert.False(excel.Installed);
        Assert.False(string.IsNullOrWhiteSpace(excel.Detail));
    }

    [Theory]
    [InlineData(SpreadsheetEngineKind.Excel)]
    [InlineData(SpreadsheetEngineKind.Auto)]
    public void Create_RunsVbaInExcel(SpreadsheetEngineKind kind)
    {
        var engine = EngineFactory.Create(kind, MacroRuntimeType.Vba);

        Assert.IsType<ExcelSpreadsheetEngine>(engine);
        Assert.Equal("Excel", engine.EngineName);
    }

    [Theory]
    [InlineData(SpreadsheetEngineKind.Wps, MacroRuntimeType.Vba)]
    [InlineData(SpreadsheetEngineKind.Wps, MacroRuntimeType.WpsJs)]
    [InlineData(SpreadsheetEngineKind.Excel, MacroRuntimeType.WpsJs)]
    public void Create_RefusesLegacyWpsCapabilities(SpreadsheetEngineKind kind, MacroRuntimeType runtime)
    {
        var exception = Assert.Throws<EnglishEditionCapabilityException>(() => EngineFactory.Create(kind, runtime));
        Assert.Equal("OF-EDITION-001", exception.Code);
    }

    [Fact]
    public void Create_RefusesExecutablePluginsAsSpreadsheetEngine()
    {
        var exception = Assert.Throws<ElnoRaEngineException>(() => EngineFactory.Create(SpreadsheetEngineKind.Executable, MacroRuntimeType.Vba));
        Assert.Equal("OF-CONFIG-001", exception.Code);
    }
}
