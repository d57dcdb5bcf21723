/*
 * Builds a throwaway ElnoRa home in the system temp folder, using a fresh folder name for each
 * instance, and opens a repository on it through Initialize. Reopen disposes that repository and
 * initializes a new one over the same files. ExcelTask supplies a ready-made VBA workbook task.
 * Dispose closes the repository before deleting the folder and ignores an IOException from the
 * delete.
 */
using ElnoRa.Core;
using ElnoRa.Infrastructure;

namespace ElnoRa.Tests.Infrastructure;

/// <summary>A fresh ElnoRa home in a temp folder with its repository opened as the Agent opens it.</summary>
internal sealed class InfrastructureTestHome : IDisposable
{
    public InfrastructureTestHome()
    {
        Root = Path.Combine(Path.GetTempPath(), "elnora-infra-" + Guid.NewGuid().ToString("N"));
        Paths = new ElnoRaPaths(Root);
        Repository = Open();
    }

    public string Root { get; }
    public ElnoRaPaths Paths { get; }
    public ElnoRaRepository Repository { get; private set; }

    public ElnoRaRepository Open()
    {
        var repository = new ElnoRaRepository(Paths);
        repository.Initialize();
        return repository;
    }

    public void Reopen()
    {
        // Dispose comes first so the new repository is opened only after the old one has let go of
        // the same files.
        Repository.Dispose();
        Repository = Open();
    }

    public static TaskDefinition ExcelTask(string name = "Monthly report") => new()
    {
        Name = name,
        Engine = SpreadsheetEngineKind.Excel,
        MacroRuntime = MacroRuntimeType.Vba,
        MacroSource = MacroSourceKind.Workbook,
        WorkbookPath = Path.Combine(Path.GetTempPath(), "report.xlsm"),
        MacroEntry = "ElnoRaExecute",
        InputPaths = [Path.Combine(Path.GetTempPath(), "input.xlsx")],
        OutputPath = Path.Combine(Path.GetTempPath(), "output")
    };

    public void Dispose()
    {
        Repository.Dispose();
        try { Directory.Delete(Root, recursive: true); }
        catch (IOException) { }
    }
}
