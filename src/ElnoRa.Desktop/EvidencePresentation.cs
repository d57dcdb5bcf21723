/*
 * Turns stability and compatibility evidence objects into display rows made only of preformatted
 * strings. It also holds the desktop executable's entry point and the routine that launches the
 * background agent. Each row builder runs the matching policy check first and throws
 * InvalidDataException rather than display unverified evidence. Summary is different: it accepts
 * null and does no verification. Timestamps are shown in the machine's local zone, and ratios go
 * through one helper that prints a dash when there is nothing to divide by.
 */
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;

namespace ElnoRa.Desktop;

/// <summary>
/// Grid row for one stability metrics snapshot. Every column is already text, so the view does no
/// formatting of its own.
/// </summary>
public sealed record StabilityMetricsViewRow
{
    public string Window { get; init; } = "";
    public string TerminalRuns { get; init; } = "";
    public string CommittedRate { get; init; } = "";
    public string ZeroTouchRate { get; init; } = "";
    public string Recovery { get; init; } = "";
    public string DuplicateReceipts { get; init; } = "";
    public string FalseSuccess { get; init; } = "";
    public string ProcessEscapeRate { get; init; } = "";
    public string EvidenceReady { get; init; } = "";
}

/// <summary>
/// Grid row for one compatibility qualification attestation. An empty string means the row was
/// never filled from an attestation.
/// </summary>
public sealed record CompatibilityAttestationViewRow
{
    public string Environment { get; init; } = "";
    public string Matrix { get; init; } = "";
    public string ProductVersion { get; init; } = "";
    public string GoldenSet { get; init; } = "";
    public string Result { get; init; } = "";
    public string Cases { get; init; } = "";
    public string FinishedAt { get; init; } = "";
    public string EvidenceId { get; init; } = "";
}

public sealed record CompatibilityMatrixViewRow
{
    public string Matrix { get; init; } = "";
    public string ProductVersion { get; init; } = "";
    public string GoldenSet { get; init; } = "";
    public string Coverage { get; init; } = "";
    public string Result { get; init; } = "";
    /// <summary>
    /// Defaults to "No", so a row built without a report never shows runtime authorization.
    /// </summary>
    public string RuntimeAuthorization { get; init; } = "No";
    public string GeneratedAt { get; init; } = "";
    public string EvidenceId { get; init; } = "";
}

public static class EvidencePresentation
{
    public static StabilityMetricsViewRow Metrics(StabilityMetricsSnapshot value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Verification runs before any field is read, so an invalid snapshot produces an exception
        // instead of a row.
        if (!StabilityMetricsPolicy.Verify(value))
            throw new InvalidDataException("The stability metrics snapshot failed validation.");
        return new StabilityMetricsViewRow
        {
            Window = $"{Local(value.WindowStartUtc):MM-dd HH:mm} → {Local(value.WindowEndUtc):MM-dd HH:mm}",
            TerminalRuns = value.TotalTerminalRuns.ToString(),
            CommittedRate = Percent(value.CommittedRuns, value.TotalTerminalRuns),
            ZeroTouchRate = Percent(value.ZeroTouchCommittedRuns, value.TotalTerminalRuns),
            Recovery = $"{value.RecoveredRuns}/{value.RetriedRuns}",
            DuplicateReceipts = value.DuplicateSucceededReceiptActions.ToString(),
            FalseSuccess = value.FalseSuccessInvariantViolations.ToString(),
            ProcessEscapeRate = Percent(value.TerminationFailureCount, value.TerminationObservationCount),
            EvidenceReady = StabilityMetricsPolicy.HasRouteOptimizationEvidence(value)
                ? "Evidence is sufficient (not the same as automatic authorization)"
                : $"Observing (at least {StabilityMetricsPolicy.MinimumRouteOptimizationSamples} terminal states)"
        };
    }
    public static CompatibilityAttestationViewRow Attestation(CompatibilityQualificationAttestation value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (!CompatibilityQualificationPolicy.Verify(value))
            throw new InvalidDataException("The compatibility qualification attestation failed validation.");
        return new CompatibilityAttestationViewRow
        {
            Environment = value.EnvironmentLabel,
            Matrix = value.MatrixId,
            ProductVersion = value.ProductVersion,
            GoldenSet = $"{value.GoldenSetId} · {value.GoldenSetVersion}",
            Result = value.Passed ? "Passed" : value.Refused ? "Pre-check refused" : "Not passed",
            Cases = $"{value.Cases.Count(item => item.Passed)}/{value.Cases.Count}",
            FinishedAt = Local(value.FinishedAtUtc).ToString("yyyy-MM-dd HH:mm"),
            EvidenceId = value.AttestationId
        };
    }
    public static CompatibilityMatrixViewRow Matrix(CompatibilityMatrixReport value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (!CompatibilityQualificationPolicy.VerifyReport(value))
            throw new InvalidDataException("The compatibility matrix report failed validation.");
        return new CompatibilityMatrixViewRow
        {
            Matrix = value.MatrixId,
            ProductVersion = value.ProductVersion,
            GoldenSet = $"{value.GoldenSetId} · {value.GoldenSetVersion}",
            Coverage = $"{value.Cells.Count(item => item.Passed)}/{value.Cells.Count}",
            Result = value.Passed ? "Coverage passed" : "Coverage not passed",
            RuntimeAuthorization = value.RuntimeAuthorization ? "Yes" : "No",
            GeneratedAt = Local(value.GeneratedAtUtc).ToString("yyyy-MM-dd HH:mm"),
            EvidenceId = value.ReportId
        };
    }
    /// <summary>
    /// Used for a one-line status text, and null means no snapshot exists yet. The snapshot is not
    /// verified here, unlike in Metrics.
    /// </summary>
    public static string Summary(StabilityMetricsSnapshot? value)
    {
        if (value is null) return "No stability metrics snapshot has been generated yet.";
        return $"Latest window: terminal states {value.TotalTerminalRuns}, zero-touch success {Percent(value.ZeroTouchCommittedRuns, value.TotalTerminalRuns)}, "
            + $"duplicate success receipts {value.DuplicateSucceededReceiptActions}, "
            + $"false-success invariant violations {value.FalseSuccessInvariantViolations}.";
    }
    /// <summary>
    /// A zero or negative denominator shows "—" instead of calling Rate. Otherwise the rate is
    /// formatted with "P1", which multiplies by 100 and keeps one decimal in the current culture: a
    /// rate of 0.125 shows about as "12.5 %".
    /// </summary>
    private static string Percent(int numerator, int denominator)
        => denominator <= 0 ? "—" : StabilityMetricsPolicy.Rate(numerator, denominator).ToString("P1");
    private static DateTimeOffset Local(DateTimeOffset value) => value.ToLocalTime();
}

public static class Program
{
    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment. This entry point passes
    /// autoStartAgent false, so the host never calls StartAgent from this executable.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
        => DesktopApplicationHost.Run(args, "ElnoRa.Desktop.exe", autoStartAgent: false);

    internal static void StartAgent(ElnoRaPaths paths)
    {
        // The agent is looked for only beside the running application, and nothing happens if it
        // is missing.
        var agent = Path.Combine(AppContext.BaseDirectory, "ElnoRa.Agent.exe");
        if (!File.Exists(agent)) return;
        var handoff = AgentUpgradeHandoff.ReplaceStaleIdleAgent(paths, agent);
        if (!handoff.AllowsCurrentAgentStart)
        {
            // A NoExistingAgent outcome is not shown to the user. Any other refusal shows its
            // message as a warning, and no agent is started.
            if (handoff.Outcome != AgentHandoffOutcome.NoExistingAgent)
                WpfMessageBox.Show(handoff.Message, "ElnoRa Agent Version Handoff", WpfMessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var startInfo = new ProcessStartInfo
        {
            FileName = agent,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // The data root is passed as "--home", so the agent uses the same data directory as the
        // desktop.
        startInfo.ArgumentList.Add("--home");
        startInfo.ArgumentList.Add(paths.Root);
        Process.Start(startInfo);
        AppSettings settings;
        // The repository is initialized before settings are read and is disposed as soon as they
        // have been copied out.
        using (var repository = new ElnoRaRepository(paths)) { repository.Initialize(); settings = repository.GetSettings(); }
        var startup = new StartupRegistration();
        // The login startup entry follows the stored StartAgentAtLogin setting and points at the
        // same agent path and data root that were just launched.
        startup.Set(settings.StartAgentAtLogin, agent, paths.Root);
    }
}
