/*
 * Holds the run, snapshot, runtime, settings, license decision, intent and provisional bound
 * snapshot together as one immutable value.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing;

namespace ElnoRa.Agent;

/// <summary>
/// Every property is required and init-only, so a context cannot be created with any part missing.
/// </summary>
public sealed record DrareriaStageFivePlanProviderContext
{
    public required TaskRunRecord Run { get; init; }
    public required TaskRunSnapshot Snapshot { get; init; }
    public required RuntimeContext RuntimeContext { get; init; }
    public required AppSettings Settings { get; init; }
    public required LicensePolicyDecision LicenseDecision { get; init; }
    public required RunIntentSnapshot Intent { get; init; }
    public required BoundRunSnapshot ProvisionalBound { get; init; }
}
