/*
 * Pins down part of TaskStateMachine's transition table. For allowed pairs, CanTransition must
 * return true and Ensure must not throw. For refused pairs, CanTransition must return false and
 * Ensure must throw InvalidOperationException. It also checks which statuses count as terminal.
 */
using ElnoRa.Core;

namespace ElnoRa.Tests.Core;

public sealed class TaskStateMachineTests
{
    [Theory]
    [InlineData(TaskRunStatus.Pending, TaskRunStatus.Ready)]
    [InlineData(TaskRunStatus.Ready, TaskRunStatus.WaitingForLicense)]
    [InlineData(TaskRunStatus.Ready, TaskRunStatus.NeedsReview)]
    [InlineData(TaskRunStatus.WaitingForLicense, TaskRunStatus.Ready)]
    [InlineData(TaskRunStatus.Running, TaskRunStatus.Stalled)]
    [InlineData(TaskRunStatus.Cancelling, TaskRunStatus.TimedOut)]
    [InlineData(TaskRunStatus.Failed, TaskRunStatus.Retrying)]
    [InlineData(TaskRunStatus.Retrying, TaskRunStatus.Ready)]
    public void Allowed_transitions_pass(TaskRunStatus from, TaskRunStatus to)
    {
        Assert.True(TaskStateMachine.CanTransition(from, to));
        // Ensure is called bare, so the test fails only if it throws.
        TaskStateMachine.Ensure(from, to);
    }

    /// <summary>
    /// Pending cannot skip Ready to reach Running, and WaitingForLicense must pass back through
    /// Ready. Succeeded, Stalled and NeedsReview cannot move on to the targets listed here.
    /// </summary>
    [Theory]
    [InlineData(TaskRunStatus.Pending, TaskRunStatus.Running)]
    [InlineData(TaskRunStatus.WaitingForLicense, TaskRunStatus.Running)]
    [InlineData(TaskRunStatus.Succeeded, TaskRunStatus.Retrying)]
    [InlineData(TaskRunStatus.Stalled, TaskRunStatus.Succeeded)]
    [InlineData(TaskRunStatus.NeedsReview, TaskRunStatus.Ready)]
    public void Refused_transitions_throw(TaskRunStatus from, TaskRunStatus to)
    {
        Assert.False(TaskStateMachine.CanTransition(from, to));
        Assert.Throws<InvalidOperationException>(() => TaskStateMachine.Ensure(from, to));
    }

    [Fact]
    public void Only_finished_states_are_terminal()
    {
        // NeedsReview is terminal even though Ready can lead to it, which is why NeedsReview to
        // Ready is refused above. Retrying and WaitingForLicense are not terminal.
        Assert.True(TaskStateMachine.IsTerminal(TaskRunStatus.NeedsReview));
        Assert.False(TaskStateMachine.IsTerminal(TaskRunStatus.Retrying));
        Assert.False(TaskStateMachine.IsTerminal(TaskRunStatus.WaitingForLicense));
    }
}
