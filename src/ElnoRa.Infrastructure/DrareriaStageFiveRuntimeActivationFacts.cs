using System;
using System.Collections.Generic;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

/// <summary>
/// Runtime facts that can affect whether one sealed Stage-5 plan remains worth furnishing to a task worker.
/// </summary>
public sealed record DrareriaStageFiveRuntimeActivationFacts
{
    /// <summary>
    /// The default set matches feature names case-insensitively; a set supplied through init keeps
    /// its own comparer.
    /// </summary>
    public IReadOnlySet<string> LicensedFeatures { get; init; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Flags left unset default to false.
    /// </summary>
    public bool TargetEngineConcurrencyAvailable { get; init; }
    public bool ResourcesStillOwned { get; init; }
    public bool ExecutionTicketIssuerSupportsTargetEngine { get; init; }
    public bool LivePolicyReverified { get; init; }
}
