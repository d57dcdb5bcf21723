/*
 * Checks that EngineFactory.Create refuses the Wps engine with VBA, throwing
 * EnglishEditionCapabilityException with code OF-EDITION-001.
 */
using ElnoRa.Core;
using ElnoRa.Engines;

namespace ElnoRa.Tests.Engines;

public sealed class EngineFactoryTests
{
    [Fact]
    public void Create_RefusesLegacyWpsCapabilities()
    {
        var exception = Assert.Throws<EnglishEditionCapabilityException>(() => EngineFactory.Create(SpreadsheetEngineKind.Wps, MacroRuntimeType.Vba));
        Assert.Equal("OF-EDITION-001", exception.Code);
    }
}
