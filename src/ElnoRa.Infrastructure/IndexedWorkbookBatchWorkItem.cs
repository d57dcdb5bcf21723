/*
 * Describes one prepared batch: its range, its derived context, its directory and its workbook
 * copy.
 */
using ElnoRa.Contracts;

namespace ElnoRa.Infrastructure;

public sealed record IndexedWorkbookBatchWorkItem
{
    public IndexedWorkbookBatchRange Range { get; init; } = new(1, 1);

    public RuntimeContext Context { get; init; } = new();

    public string BatchDirectory { get; init; } = "";

    public string TemporaryWorkbookPath { get; init; } = "";
}
