/*
 * Decides how to respond to a classified VBA or Office UI error and returns an immutable trace of
 * that decision. Decide checks hard admission gates, adds up an evidence score and maps it to a
 * confidence stratum. It then builds a fixed list of recovery candidates and picks the best
 * eligible one. Finally it hashes the inputs and results with SHA-256 to form the decision
 * identifier. No state is shared between calls. The separate Office macro recovery policy denies
 * automatic recovery for every non-null task.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElnoRa.Core;

/// <summary>
/// Immutable trace of a fail-closed DRARERIA runtime decision.
/// </summary>
public sealed record DrareriaUiDecisionTrace
{
    /// <summary>Gets the stable decision identifier; it carries no evidence itself.</summary>
    public required string DecisionId { get; init; }

    /// <summary>Gets the SHA-256 of the canonical decision input and policy material.</summary>
    public required string InputDigest { get; init; }

    /// <summary>Gets the fixed algorithm policy version.</summary>
    public int PolicyVersion { get; init; }

    /// <summary>Gets whether the new work/input item should be quarantined.</summary>
    public bool Quarantine { get; init; }

    /// <summary>Gets the user-facing confidence stratum.</summary>
    public required string Confidence { get; init; }

    /// <summary>Gets the numeric certainty score in the range 0 through 100; it is not a probability.</summary>
    public int Score { get; init; }

    /// <summary>Gets whether the safety hard gate was passed.</summary>
    public bool HardGatePassed { get; init; }

    /// <summary>Gets the deterministic DRARERIA runtime state path.</summary>
    public required IReadOnlyList<string> StatePath { get; init; }

    /// <summary>Gets every deterministic admission, scoring and recovery reason code.</summary>
    public required IReadOnlyList<string> ReasonCodes { get; init; }

    /// <summary>Gets all evaluated recovery candidates in their fixed evaluation order.</summary>
    public required IReadOnlyList<DrareriaUiRecoveryCandidateDecision> RecoveryCandidates { get; init; }

    /// <summary>Gets the selected top-1 recovery action.</summary>
    public required string SelectedRecovery { get; init; }

    /// <summary>Gets whether automatic same-route execution is itself allowed; a recommended future action is not confused with this grant.</summary>
    public bool AllowsAutomaticRetry { get; init; }

    /// <summary>Gets the runtime state to apply.</summary>
    public required string RecommendedState { get; init; }

    /// <summary>Gets a user-facing copy of the recommended action.</summary>
    public required string RecommendedAction { get; init; }
}

/// <summary>
/// Immutable automatic recovery decision for one VBA-domain business impact.
/// </summary>
/// <param name="Allowed">Whether DRARERIA may run isolation plus recovery automatically.</param>
/// <param name="Reason">The deterministic recovery policy reason.</param>
public sealed record DrareriaOfficeMacroRecoverySafety(bool Allowed, string Reason);

/// <summary>
/// Admits automatic VBA recovery only while its side-effect boundary remains behind the local API.
/// </summary>
public static class DrareriaOfficeMacroRecoveryPolicy
{
    /// <summary>
    /// Evaluates whether automatic recovery is safe; the current execution chain always denies it.
    /// </summary>
    /// <param name="task">The task definition.</param>
    /// <returns>The deterministic admission result for isolation and recovery continuation.</returns>
    public static DrareriaOfficeMacroRecoverySafety Evaluate(TaskDefinition task)
    {
        // A null task throws; any other task gets the same denial, and none of its content is
        // read.
        ArgumentNullException.ThrowIfNull(task);
        return new DrareriaOfficeMacroRecoverySafety(
            Allowed: false,
            Reason: "The current VBA COM execution chain cannot prove that external file, database, network or shell side effects are idempotent; DRARERIA allows isolation and manual recovery only.");
    }
}

/// <summary>
/// Selects fail-closed runtime recovery actions from deterministic evidence and policy.
/// </summary>
public static class DrareriaRuntimeDecisionAlgorithm
{
    /// <summary>Fixed algorithm policy version included in the decision digest.</summary>
    public const int PolicyVersion = 2;

    /// <summary>
    /// This one threshold is used three times: as the quarantine cut-off, as the lower bound of the
    /// "high" confidence stratum and as the fixed score of the isolate candidate.
    /// </summary>
    private const int QuarantineThreshold = 75;

    /// <summary>
    /// Decides the deterministic outcome from evidence and policy inputs.
    /// </summary>
    /// <param name="input">The deterministic decision input.</param>
    /// <param name="error">The classified error descriptor to evaluate.</param>
    /// <returns>The deterministic DRARERIA runtime decision.</returns>
    public static DrareriaUiDecisionTrace Decide(
        DrareriaUiDecisionInput input,
        DrareriaUiErrorDescriptor error)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(error);

        // Admission failures are collected before scoring, and the score is still computed when
        // admission fails. The trace therefore always carries a score, even for untrusted
        // evidence.
        var failures = AdmissionFailures(input, error);
        bool admitted = failures.Count == 0;
        var reasons = new List<string>();
        // AggregateScore appends its weighted signal codes to reasons as it goes, so those codes
        // come before everything added below.
        int score = AggregateScore(input, error, reasons);
        string confidence = Confidence(score, admitted);
        // Quarantine needs both admission and a score of at least 75. An admitted decision scoring
        // 74 would stay in Suspect, and a rejected one never quarantines, whatever its score.
        bool quarantine = admitted && score >= QuarantineThreshold;
        // Inserting at index 0 puts the admission verdict ahead of the signal codes. When
        // admission fails, the failure codes are joined with commas in the order AdmissionFailures
        // checked them.
        reasons.Insert(
            0,
            admitted
                ? "admission.all-hard-gates-passed"
                : "admission.rejected:" + string.Join(",", failures));
        reasons.Add("classification." + confidence);

        // Every candidate is kept, eligible or not, so the trace and the digest show the full
        // evaluation.
        var candidates = BuildRecoveryCandidates(input, error.Category, admitted);
        // First cannot throw, because manual.review is always eligible. The highest score wins,
        // and ties go to the ordinal-smaller ActionId. For example, an admitted OfficeBusy error
        // with automatic retry allowed selects retry.same-route.delayed (100) over
        // retry.clean-owned-instance (90).
        var selected = candidates
            .Where(item => item.Eligible)
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.ActionId, StringComparer.Ordinal)
            .First();
        reasons.Add("recovery.selected:" + selected.ActionId);
        // Only ineligible candidates are listed with their rejection reason; eligible candidates
        // that were not selected get no reason code.
        reasons.AddRange(candidates.Where(item => !item.Eligible)
            .Select(item => "recovery.rejected:" + item.ActionId + ":" + item.Reason));

        string material = DecisionMaterial(
            input,
            error,
            admitted,
            score,
            confidence,
            selected.ActionId,
            candidates,
            failures);
        // Convert.ToHexString produces 64 uppercase hex characters from the 32-byte hash.
        string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
        // Only the first 16 hex characters are used, giving an identifier of the form
        // "drareria-ui-v2-" followed by 16 digits. A change to any input field changes it.
        string decisionId = "drareria-ui-v" + PolicyVersion + "-" + digest[..16];
        // The manual review path keeps the error's own advice. Any other path appends the eligible
        // reason text of the selected candidate.
        string recommendedAction = selected.ActionId == "manual.review"
            ? error.RecommendedAction
            : error.RecommendedAction + " DRARERIA recovery path: " + selected.Reason;

        // AllowsAutomaticRetry needs both quarantine and an automatic selected candidate.
        // Selecting an automatic candidate alone never grants a retry.
        return new DrareriaUiDecisionTrace
        {
            DecisionId = decisionId,
            InputDigest = digest,
            PolicyVersion = PolicyVersion,
            Quarantine = quarantine,
            Confidence = confidence,
            Score = score,
            HardGatePassed = admitted,
            StatePath = quarantine
                ? ["Running", "Suspect", "Quarantined"]
                : ["Running", "Suspect"],
            ReasonCodes = reasons,
            RecoveryCandidates = candidates,
            SelectedRecovery = selected.ActionId,
            AllowsAutomaticRetry = quarantine && selected.Automatic,
            RecommendedState = quarantine ? "Quarantined" : "Suspect",
            RecommendedAction = recommendedAction
        };
    }

    /// <summary>
    /// Every check runs, rather than stopping at the first failure, so one input can collect
    /// several codes. The fixed check order also feeds the digest.
    /// </summary>
    private static IReadOnlyList<string> AdmissionFailures(
        DrareriaUiDecisionInput input,
        DrareriaUiErrorDescriptor error)
    {
        var failures = new List<string>();
        void Require(bool failed, string code)
        {
            if (failed) failures.Add(code);
        }

        Require(!input.OfficeOwnershipVerified, "office-ownership-unverified");
        // A missing expected PID usually also triggers process-mismatch, unless the evidence PID
        // carries the same non-positive value.
        Require(input.ExpectedProcessId <= 0, "expected-pid-missing");
        Require(input.EvidenceProcessId != input.ExpectedProcessId, "process-mismatch");
        Require(input.WindowHandle == 0, "window-handle-missing");
        Require(!input.IsVisible, "window-not-visible");
        Require(!input.IsModal, "window-not-modal");
        Require(!input.AppearedAfterMacroStart, "window-predates-macro");
        // Any editable value, tree or list counts as a failure; only dialogs without these
        // surfaces pass this gate.
        Require(input.HasEditableValue || input.HasTree || input.HasList, "complex-input-surface");
        // Classification is incomplete if the pattern id is blank, the pattern version is below 1,
        // the error code is blank, or no matched signal starts with "semantic:".
        Require(
            string.IsNullOrWhiteSpace(error.PatternId) ||
            error.PatternVersion < 1 ||
            string.IsNullOrWhiteSpace(error.ErrorCode) ||
            !error.MatchedSignals.Any(item => item.StartsWith("semantic:", StringComparison.Ordinal)),
            "classification-incomplete");
        // A blank observed fingerprint fails even if the error's fingerprint is also blank.
        // Matching is ordinal and case-sensitive.
        Require(
            string.IsNullOrWhiteSpace(input.ObservedFingerprint) ||
            !string.Equals(error.Fingerprint, input.ObservedFingerprint, StringComparison.Ordinal),
            "fingerprint-mismatch");

        return failures;
    }

    /// <summary>
    /// The weights sum to at most 20+25+15+15+10 = 100, so the clamp only guards the range. Each
    /// weight is recorded as "code:+weight", for example "signal.semantic-error:+25".
    /// </summary>
    private static int AggregateScore(
        DrareriaUiDecisionInput input,
        DrareriaUiErrorDescriptor error,
        ICollection<string> reasons)
    {
        int score = 0;
        void Add(int weight, string code)
        {
            score += weight;
            reasons.Add(code + ":+" + weight);
        }

        // The base 20 is added unconditionally; whether the pattern id and version are valid is
        // checked only by admission.
        Add(20, "signal.versioned-pattern");
        if (error.MatchedSignals.Any(item => item.StartsWith("semantic:", StringComparison.Ordinal)))
            Add(25, "signal.semantic-error");
        if (error.MatchedSignals.Any(item => item.StartsWith("context:", StringComparison.Ordinal) ||
                                             item.StartsWith("structure:", StringComparison.Ordinal)))
            Add(15, "signal.vba-context");
        // The admission gates already require the semantic signal, a modal window that appeared
        // after the macro started, an owned process window and a bounded dialog. An admitted input
        // therefore scores at least 20+25+15+15+10 = 85, or 100 with a context or structure
        // signal.
        if (input.IsModal && input.AppearedAfterMacroStart)
            Add(15, "signal.blocking-after-start");
        if (input.OfficeOwnershipVerified &&
            input.EvidenceProcessId == input.ExpectedProcessId &&
            input.WindowHandle != 0)
            Add(15, "signal.owned-process-window");
        if (!input.HasEditableValue && !input.HasTree && !input.HasList)
            Add(10, "signal.bounded-dialog-structure");
        return Math.Clamp(score, 0, 100);
    }

    /// <summary>
    /// Rejected evidence is "untrusted" whatever its score. Otherwise the stratum comes from the
    /// thresholds: 90 or more is confirmed, 75 is high and 60 is medium. For example, 85 maps to
    /// "high" and 100 to "confirmed".
    /// </summary>
    private static string Confidence(int score, bool admitted) =>
        !admitted ? "untrusted" :
        score >= 90 ? "confirmed" :
        score >= QuarantineThreshold ? "high" :
        score >= 60 ? "medium" :
        "low";

    private static IReadOnlyList<DrareriaUiRecoveryCandidateDecision> BuildRecoveryCandidates(
        DrareriaUiDecisionInput input,
        string category,
        bool admitted)
    {
        // Categories are compared as exact, case-sensitive strings, so a differently cased
        // category matches none of these flags.
        bool transient = category == "VbaRuntimeError";
        bool interrupted = category == "VbaExecutionInterrupted";
        bool busy = category == "OfficeBusy";
        bool automaticCategory = transient || interrupted || busy;
        // Automatic recovery needs all six conditions at once. Failing any one makes both retry
        // candidates ineligible, and Rejection then reports the first failed condition.
        bool automatic =
            admitted &&
            automaticCategory &&
            input.AutomaticRetryConfigured &&
            input.AutomaticRecoverySafe &&
            input.OfficeOwnershipVerified &&
            input.DedicatedOfficeInstance;
        // Isolation applies only to VbaRuntimeError, and only when the current input can be
        // isolated and its file is present.
        bool isolate =
            admitted &&
            transient &&
            input.CanIsolateCurrentInput &&
            input.CurrentFilePresent;
        bool repair =
            admitted &&
            category == "VbaCompileError";
        bool environment =
            admitted &&
            category == "VbaProjectAccessBlocked";
        bool sameEngine =
            admitted &&
            input.SameEngineRebindAvailable;
        bool crossEngine =
            admitted &&
            input.CertifiedCrossEngineRebindAvailable &&
            input.AllowCrossEngineRecovery;

        // This fixed order is the evaluation order stored in the trace and hashed into the digest.
        // manual.review is always eligible. Once admitted, its score of 40 loses to any other
        // eligible candidate, the lowest of which scores 55. When rejected it is the only eligible
        // candidate.
        return
        [
            Candidate(
                "retry.same-route.delayed",
                automatic && busy,
                automatic: true,
                score: 100,
                "Retry the same route in a new dedicated Office instance after a delay.",
                Rejection(admitted, busy, input, "Only Office Busy errors allow a delayed same-route retry.")),
            Candidate(
                "retry.clean-owned-instance",
                automatic,
                automatic: true,
                score: interrupted ? 95 : busy ? 90 : 85,
                "Clean up the isolated current instance and retry the same route in a new dedicated instance.",
                Rejection(admitted, automaticCategory, input, "This error is not a retryable transient category.")),
            Candidate(
                "isolate.current-input",
                isolate,
                automatic: false,
                score: QuarantineThreshold,
                "Isolate the current input file, continue the batch, and review that file separately.",
                !admitted ? "DRARERIA hard gate not passed." :
                !transient ? "Only run-time errors support isolation by current input." :
                "The current execution boundary offers no verifiable single-file isolation capability."),
            Candidate(
                "repair.implementation",
                repair,
                automatic: false,
                score: 100,
                "Fix and republish the corresponding VBA implementation; blind retries of the same code are not allowed.",
                !admitted ? "DRARERIA hard gate not passed." :
                "This error is not an implementation compile failure."),
            Candidate(
                "remediate.environment",
                environment,
                automatic: false,
                score: 100,
                "Fix the Trust Center or enterprise security policy, then run environment admission again.",
                !admitted ? "DRARERIA hard gate not passed." :
                "This error is not an environment security policy block."),
            Candidate(
                "rebind.same-engine-certified",
                sameEngine,
                automatic: false,
                score: 65,
                "Switch to a certified stable implementation on the same engine.",
                !admitted ? "DRARERIA hard gate not passed." :
                "No admitted same-engine alternative implementation is available."),
            Candidate(
                "rebind.cross-engine-certified",
                crossEngine,
                automatic: false,
                score: 55,
                "Switch to a certified cross-engine implementation once authorized.",
                !input.AllowCrossEngineRecovery ? "The current risk level does not authorize cross-engine recovery." :
                "No admitted cross-engine alternative implementation is available."),
            Candidate(
                "manual.review",
                true,
                automatic: false,
                score: admitted ? 40 : 100,
                admitted
                    ? "Preserve the evidence and hand over to manual review."
                    : "The evidence did not pass the hard gate; only preserving the observation for manual review is allowed.",
                "")
        ];
    }

    /// <summary>
    /// The checks run in order and the first that applies sets the text. A rejected admission
    /// therefore hides category and configuration reasons. This is used only by the two retry
    /// candidates.
    /// </summary>
    private static string Rejection(
        bool admitted,
        bool categoryEligible,
        DrareriaUiDecisionInput input,
        string categoryReason)
    {
        if (!admitted) return "DRARERIA hard gate not passed.";
        if (!categoryEligible) return categoryReason;
        if (!input.AutomaticRetryConfigured) return "The task has no automatic retry attempts remaining.";
        if (!input.AutomaticRecoverySafe) return "The task lacks a provable R0/R1 side effect and recovery boundary.";
        // Both flags share one message, so a verified but non-dedicated instance reads the same as
        // an unverified one.
        if (!input.OfficeOwnershipVerified || !input.DedicatedOfficeInstance)
            return "Dedicated ownership of the Office instance was not verified.";
        return "The recovery capability is not admitted.";
    }

    /// <summary>
    /// Automatic is forced false and Score becomes null for ineligible candidates. The eligible or
    /// rejected reason is picked by the same flag, so only one of the two texts is ever kept.
    /// </summary>
    private static DrareriaUiRecoveryCandidateDecision Candidate(
        string actionId,
        bool eligible,
        bool automatic,
        int score,
        string eligibleReason,
        string rejectedReason) =>
        new()
        {
            ActionId = actionId,
            Eligible = eligible,
            Automatic = eligible && automatic,
            Score = eligible ? score : null,
            Reason = eligible ? eligibleReason : rejectedReason
        };

    /// <summary>
    /// Fields are joined with "|" in a fixed order using their default string forms: booleans
    /// become "True" or "False" and null values become empty. Reordering or adding a field changes
    /// every digest and identifier. TaskRunId and AttemptId are included, so identical evidence
    /// seen on different attempts gets different identifiers. Ineligible candidates serialize with
    /// an empty score, such as "repair.implementation:False:False:".
    /// </summary>
    private static string DecisionMaterial(
        DrareriaUiDecisionInput input,
        DrareriaUiErrorDescriptor error,
        bool admitted,
        int score,
        string confidence,
        string selectedRecovery,
        IReadOnlyList<DrareriaUiRecoveryCandidateDecision> candidates,
        IReadOnlyList<string> gateFailures) =>
        string.Join("|", new object[]
        {
            PolicyVersion,
            error.Category,
            error.PatternId,
            error.PatternVersion,
            error.ErrorCode,
            error.Fingerprint,
            input.ExpectedProcessId,
            input.EvidenceProcessId,
            input.WindowHandle,
            admitted,
            score,
            confidence,
            input.OfficeOwnershipVerified,
            input.DedicatedOfficeInstance,
            input.IsVisible,
            input.IsModal,
            input.AppearedAfterMacroStart,
            input.HasEditableValue,
            input.HasTree,
            input.HasList,
            input.CurrentFilePresent,
            input.AutomaticRetryConfigured,
            input.AutomaticRecoverySafe,
            input.CanIsolateCurrentInput,
            input.SameEngineRebindAvailable,
            input.CertifiedCrossEngineRebindAvailable,
            input.AllowCrossEngineRecovery,
            input.ObservedFingerprint,
            input.TaskRunId,
            input.AttemptId,
            input.Engine,
            input.ImplementationDigest,
            input.RuleCatalogDigest,
            string.Join(",", error.MatchedSignals),
            selectedRecovery,
            string.Join(",", gateFailures),
            string.Join(",", candidates.Select(item =>
                item.ActionId + ":" + item.Eligible + ":" + item.Automatic + ":" + item.Score))
        });
}
