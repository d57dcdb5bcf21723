namespace ElnoRa.Infrastructure;

public sealed record IndexedWorkbookBatchRange(int StartIndex, int EndIndex)
{
    /// <summary>
    /// Both ends are inclusive, so StartIndex 3 and EndIndex 7 give a Count of 5.
    /// </summary>
    public int Count => EndIndex - StartIndex + 1;
}
