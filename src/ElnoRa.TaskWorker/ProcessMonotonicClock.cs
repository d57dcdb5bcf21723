namespace ElnoRa.TaskWorker;

/// <summary>
/// Milliseconds of the machine's monotonic clock for heartbeats: unaffected by wall-clock changes and
/// comparable between the Worker and the Agent on one machine.
/// </summary>
public static class ProcessMonotonicClock
{
    /// <summary>
    /// TickCount64 counts milliseconds since system start and does not wrap like TickCount.
    /// </summary>
    public static long MillisecondsNow() => Environment.TickCount64;
}
