/*
 * Turns raw license-decision values into an immutable display record for the Service Center.
 * Create trims and fills in defaults, masks the license ID, derives a URL-style plan ID from the
 * plan name, caps the reason code, computes remaining days, and deduplicates and sorts
 * entitlements. CalculateRemainingDays and MaskLicenseId are public, so other callers can use them
 * on their own.
 */
namespace ElnoRa.Core;

/// <summary>
/// Local authorization state shown in Service Center. It is cached read-only data copied from the existing license
/// decision; callers cannot use it to replace creation, validation, expiry or authorization checks.
/// </summary>
public sealed record LicenseSnapshot
{
    /// <summary>
    /// Create never sets this, so every snapshot it builds carries version 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public required string ProductName { get; init; }
    public required string ClientVersion { get; init; }
    /// <summary>
    /// Null when no usable ID was supplied; MaskedLicenseId is then "Not activated".
    /// </summary>
    public string? LicenseId { get; init; }
    public required string MaskedLicenseId { get; init; }
    public required string PlanId { get; init; }
    public required string PlanName { get; init; }
    public required ServiceCenterLicenseStatus Status { get; init; }
    public required string ReasonCode { get; init; }
    public required DateTimeOffset EffectiveAtUtc { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    /// <summary>
    /// Null exactly when ExpiresAtUtc is null.
    /// </summary>
    public int? RemainingDays { get; init; }
    public required IReadOnlyList<string> Entitlements { get; init; }
    public DateTimeOffset? LastValidatedAtUtc { get; init; }
    public DateTimeOffset? NextValidationAtUtc { get; init; }
}

public static class LicenseSnapshotFactory
{
    public static LicenseSnapshot Create(string clientVersion, string? licenseId, string? planName,
        ServiceCenterLicenseStatus status, string? reasonCode, DateTimeOffset effectiveAtUtc,
        DateTimeOffset? expiresAtUtc, IEnumerable<string> entitlements,
        DateTimeOffset? lastValidatedAtUtc, DateTimeOffset? nextValidationAtUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientVersion);
        ArgumentNullException.ThrowIfNull(entitlements);
        string normalizedLicenseId = (licenseId ?? "").Trim();
        // A blank plan name gets a readable fallback that depends on status. That fallback also
        // feeds NormalizePlanId, so an unlicensed snapshot gets the plan ID "not-activated".
        string normalizedPlanName = string.IsNullOrWhiteSpace(planName) ? status == ServiceCenterLicenseStatus.Unlicensed
            ? "Not activated" : "Unspecified plan" : planName.Trim();
        // Entitlements drop blanks, are trimmed and are deduplicated case-insensitively, keeping
        // the first spelling seen. They are then sorted ignoring case, so [" b", "A", "a", ""]
        // becomes ["A", "b"].
        return new LicenseSnapshot
        {
            ProductName = "ElnoRa",
            ClientVersion = clientVersion.Trim(),
            LicenseId = normalizedLicenseId.Length == 0 ? null : normalizedLicenseId,
            MaskedLicenseId = MaskLicenseId(normalizedLicenseId),
            PlanId = NormalizePlanId(normalizedPlanName),
            PlanName = normalizedPlanName,
            Status = status,
            ReasonCode = NormalizeReasonCode(reasonCode),
            EffectiveAtUtc = effectiveAtUtc,
            ExpiresAtUtc = expiresAtUtc,
            RemainingDays = CalculateRemainingDays(effectiveAtUtc, expiresAtUtc),
            Entitlements = entitlements.Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray(),
            LastValidatedAtUtc = lastValidatedAtUtc,
            NextValidationAtUtc = nextValidationAtUtc,
        };
    }

    /// <summary>
    /// Counts whole days from effectiveAtUtc, not from the current clock, rounding any partial day
    /// up and clamping past expiries to 0. For example, 36 hours gives 1.5, which becomes 2, and an
    /// expiry before the effective time gives 0.
    /// </summary>
    public static int? CalculateRemainingDays(DateTimeOffset effectiveAtUtc, DateTimeOffset? expiresAtUtc) =>
        expiresAtUtc is null ? null : Math.Max(0, (int)Math.Ceiling((expiresAtUtc.Value - effectiveAtUtc).TotalDays));

    public static string MaskLicenseId(string? licenseId)
    {
        string value = (licenseId ?? "").Trim();
        if (value.Length == 0) return "Not activated";
        if (value.Length <= 8) return new string('*', value.Length);
        // Here length is at least 9, so the prefix is always 3 characters: "ABCDEFGHIJ" becomes
        // "ABC****GHIJ".
        return value[..Math.Min(3, value.Length - 4)] + "****" + value[^4..];
    }

    /// <summary>
    /// Keeps lowercase ASCII letters and digits after NFKC and collapses each run of other
    /// characters into one '-'. "Team Plus!" yields "team-plus" once the trailing dash is trimmed.
    /// A name with no ASCII letters or digits falls back to "plan-" plus 16 lowercase hex
    /// characters of the SHA-256 of the untrimmed-by-this-method name, so the same name always maps
    /// to the same ID.
    /// </summary>
    private static string NormalizePlanId(string planName)
    {
        var builder = new System.Text.StringBuilder(); bool separator = false;
        foreach (char raw in planName.Normalize(System.Text.NormalizationForm.FormKC))
        {
            char value = char.ToLowerInvariant(raw);
            if (char.IsAsciiLetterOrDigit(value)) { builder.Append(value); separator = false; }
            else if (!separator && builder.Length > 0) { builder.Append('-'); separator = true; }
            // Caps the ID at 64 characters before trimming dashes.
            if (builder.Length >= 64) break;
        }
        string id = builder.ToString().Trim('-');
        if (id.Length == 0)
        {
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(planName)))[..16];
            id = "plan-" + hash.ToLowerInvariant();
        }
        return id;
    }

    /// <summary>
    /// Blank or null becomes "None"; otherwise the trimmed text is cut to at most 100 characters.
    /// </summary>
    private static string NormalizeReasonCode(string? value) =>
        (value ?? "").Trim() is var normalized && normalized.Length == 0 ? "None" :
        normalized[..Math.Min(normalized.Length, 100)];
}
