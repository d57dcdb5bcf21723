/*
 * Declares immutable records carrying service center messages, FAQ entries, plugin catalog items
 * and a product introduction, with value-based equality.
 */
using System;
using System.Collections.Generic;

namespace ElnoRa.Core;

public sealed record ServiceCenterMessage(
    string Id,
    string Category,
    string Priority,
    string Title,
    string Body,
    DateTimeOffset PublishedAtUtc,
    string DisplayPolicy,
    IReadOnlyList<ServiceCenterLink> Links);

/// <summary>
/// IsBuiltIn defaults to false when a caller omits it.
/// </summary>
public sealed record ServiceCenterFaqEntry(
    string Id,
    string CategoryId,
    string Question,
    string Answer,
    IReadOnlyList<string> Keywords,
    DateTimeOffset UpdatedAtUtc,
    bool SupportEscalationAllowed,
    bool IsBuiltIn = false);

/// <summary>
/// IsInstalled and UpdateAvailable are stored as given, not derived from the version strings.
/// </summary>
public sealed record ServiceCenterPluginCatalogItem(
    string PluginId,
    string Title,
    string Summary,
    string OnlineVersion,
    string InstalledVersion,
    bool IsInstalled,
    bool UpdateAvailable,
    Uri? DetailsUrl,
    string StatusText);

public sealed record ServiceCenterProductIntroduction(
    string ProductName,
    string ProductSummary);
