using ElnoRa.Contracts;
using ElnoRa.Infrastructure;

namespace ElnoRa.Agent;

public enum ResultIoState
{
    Clean = 0,
    NeedsReview = 2
}

public enum ResultIoRepairAction
{
    None = 0,
    HoldForReview = 2
}

public sealed record ResultIoContext(
    Guid TaskRunId,
    int AttemptNumber,
    Guid FenceToken,
    string RuntimeDirectory,
    DateTimeOffset ObservedAtUtc);

public sealed record ResultIoCapability;

public sealed record ResultIoRepairResult(
    ResultIoRepairAction Action,
    ResultIoState State,
    string ResultCode,
    string SafeDetail);

/// <summary>
/// Checks the result files of a running attempt: a result.json that belongs to another run is
/// held for review.
/// </summary>
public sealed class ResultIoRepairService
{
    public ResultIoRepairResult Repair(ResultIoContext context, ResultIoCapability capability)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(capability);
        var resultPath = Path.Combine(context.RuntimeDirectory, "result.json");
        if (File.Exists(resultPath))
        {
            try
            {
                var result = AtomicJsonFile.Read<ResultDocument>(resultPath);
                // A document that reads as null counts the same as one from another run. Only
                // TaskRunId is compared here; AttemptId and the fence token are not checked.
                if (result is null || result.TaskRunId != context.TaskRunId)
                {
                    return new ResultIoRepairResult(ResultIoRepairAction.HoldForReview, ResultIoState.NeedsReview,
                        "OF-RESULT-001", "A result.json that does not belong to this run appeared in the attempt folder.");
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                // The Worker may still be replacing it; completion validates it once the Worker exits.
            }
        }
        // A missing file, a file still being replaced, and a matching run all report Clean with an
        // empty code and detail.
        return new ResultIoRepairResult(ResultIoRepairAction.None, ResultIoState.Clean, "", "");
    }
}
