/*
 * Defines two immutable records: a draft of a service center request in which every member has a
 * default value, and a prepared request whose five members must all be set when it is created.
 */
using System;
using System.Collections.Generic;

namespace ElnoRa.Core;

/// <summary>
/// Records compare by value. Two drafts with equal strings and flags are equal, but Topics compares
/// by list reference, not by contents.
/// </summary>
public sealed record ServiceCenterRequestDraft
{
    public string RequestType { get; init; } = ServiceCenterRequestTypes.PurchaseInterest;
    public string Name { get; init; } = "";
    public string Email { get; init; } = "";
    public string WhatsApp { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Intent { get; init; } = "consultation";
    public string PlanId { get; init; } = "unsure";
    public string Company { get; init; } = "";
    public string Note { get; init; } = "";
    public string IssueCategory { get; init; } = "general";
    public string Urgency { get; init; } = "normal";
    public string AffectedVersion { get; init; } = "";
    public string Environment { get; init; } = "";
    public string PreferredContactTime { get; init; } = "";
    public string AppointmentTime { get; init; } = "";
    /// <summary>
    /// This flag, IncludeLicenseSnapshot and PrivacyAccepted default to false, so acceptance has to
    /// be set explicitly.
    /// </summary>
    public bool RemoteBoundaryAccepted { get; init; }
    public string CustomizationType { get; init; } = "automation";
    public string TargetPlatform { get; init; } = "excel";
    public string DesiredDeadline { get; init; } = "";
    public string BudgetRange { get; init; } = "unsure";
    /// <summary>
    /// Each new draft gets its own one-element list. A with-expression copies only the reference,
    /// so the copies share that list.
    /// </summary>
    public IReadOnlyList<string> Topics { get; init; } = ["product_updates"];
    public bool IncludeLicenseSnapshot { get; init; }
    public bool PrivacyAccepted { get; init; }
}

/// <summary>
/// Because the members are required, an object initializer that leaves out any of them does not
/// compile.
/// </summary>
public sealed record PreparedServiceCenterRequest
{
    public required string RequestId { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public required string Subject { get; init; }
    public required string Body { get; init; }
    public required string ContentFingerprint { get; init; }
}
