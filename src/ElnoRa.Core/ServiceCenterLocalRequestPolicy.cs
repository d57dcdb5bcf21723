/*
 * Validates a service-center request draft field by field and renders it into a plain-text message
 * with a SHA-256 content fingerprint. Prepare normalizes each input through Allowed (a key check
 * against one of the lookup tables), SingleLine or MultiLine (length and control-character
 * checks). It then enforces cross-field and per-type rules and assembles the body from a common
 * header, a type-specific section, an optional redacted license block and fixed privacy text. The
 * lookup tables act both as whitelists and as label sources, so any key that passed Allowed can
 * later be indexed without a missing-key failure. Every validation failure surfaces as an
 * InvalidOperationException carrying a user-facing message.
 */
namespace ElnoRa.Core;

using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

public static class ServiceCenterLocalRequestPolicy
{
    /// <summary>
    /// Both disclosure strings are appended verbatim to every body, so editing their wording
    /// changes the fingerprint even for identical draft input.
    /// </summary>
    public const string NativeSubmissionPrivacyDisclosure =
        "Secure native submission adds the transport fields requestId, createdAtUtc, subject, body, contentFingerprint, clientVersion, device.publicJwk, device.keyProvider and deviceProof. The service derives a stable public-key thumbprint from device.publicJwk to authenticate the submission, prevent replay and abuse, and deduplicate the request.";

    public const string NativeSubmissionProcessingDisclosure =
        "The operations email contains this preview plus request and client metadata, including clientVersion and device.keyProvider; it excludes contentFingerprint, device.publicJwk, deviceProof, the derived thumbprint, source IP and HMAC guard keys or values. Application logs exclude the preview, contact details, requestId, public key, proof, thumbprint, source IP and HMAC guard data. The source IP prefix is HMACed for rate limiting. HMAC-protected replay and deduplication markers are retained for 10 minutes while processing and 24 hours after acceptance; the request body follows the operations mailbox retention policy, for which no automatic deletion period is currently configured.";

    /// <summary>
    /// Fails on the first rule broken, in the order written below. The returned timestamp is
    /// converted to UTC. A blank requestId is replaced by a generated one.
    /// </summary>
    public static PreparedServiceCenterRequest Prepare(
        ServiceCenterRequestDraft draft,
        LicenseSnapshot snapshot,
        DateTimeOffset createdAtUtc,
        string? requestId = null)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // Allowed rejects an empty or null value because no table has an empty key. Every
        // enumerated field on the draft must therefore carry a valid key, including fields the
        // chosen request type never renders.
        var requestType = Allowed(draft.RequestType, RequestTypes, "Request type");
        var name = SingleLine(draft.Name, 100, "Contact");
        var email = SingleLine(draft.Email, 254, "Email");
        var whatsApp = SingleLine(draft.WhatsApp, 40, "WhatsApp number");
        var phone = SingleLine(draft.Phone, 40, "Phone");
        // The lengths are taken after trimming, so a contact field holding only spaces counts as
        // not provided.
        if (email.Length == 0 && whatsApp.Length == 0 && phone.Length == 0)
        {
            throw new InvalidOperationException("Provide at least one of email, WhatsApp or phone.");
        }
        // The format is checked only when an email is present, because the contact rule above
        // already allows it to be empty.
        if (email.Length > 0 && !IsValidEmail(email))
        {
            throw new InvalidOperationException("The email format is invalid.");
        }
        if (requestType == "subscription" && email.Length == 0)
        {
            throw new InvalidOperationException("An email address is required to subscribe to product news.");
        }
        // Consent is checked after the contact rules, so a draft with bad contact data reports
        // that problem first.
        if (!draft.PrivacyAccepted)
        {
            throw new InvalidOperationException("Confirm that the previewed content, including any contact details you entered, will be sent to the ElnoRa service system.");
        }

        var intent = Allowed(draft.Intent, PurchaseIntents, "Purchase intent");
        var plan = Allowed(draft.PlanId, Plans, "Plan of interest");
        var company = SingleLine(draft.Company, 150, "Company or team");
        // Length is measured after CRLF is folded to a single LF, so "a\r\nb" counts as 3
        // characters. Subscriptions allow 1000 characters and every other type allows 4000.
        var note = MultiLine(draft.Note, requestType == "subscription" ? 1000 : 4000, "Notes");
        // Null topics become an empty list, and each topic must be a known key. Duplicates are
        // dropped and the rest are sorted ordinally, so ["offers","product_updates","offers"]
        // becomes ["offers","product_updates"]. The body and fingerprint therefore do not depend
        // on the order in which topics were selected.
        var topics = (draft.Topics ?? Array.Empty<string>())
            .Select(topic => Allowed(topic, Topics, "Subscription topic"))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
        if (requestType == "subscription" && topics.Length == 0)
        {
            throw new InvalidOperationException("Select at least one subscription topic.");
        }
        var issueCategory = Allowed(draft.IssueCategory, IssueCategories, "Issue category");
        var urgency = Allowed(draft.Urgency, Urgencies, "Urgency");
        var affectedVersion = SingleLine(draft.AffectedVersion, 100, "Affected version");
        var environment = MultiLine(draft.Environment, 2000, "Environment details");
        var preferredTime = SingleLine(draft.PreferredContactTime, 200, "Preferred contact time");
        var appointment = SingleLine(draft.AppointmentTime, 200, "Appointment time");
        var customizationType = Allowed(draft.CustomizationType, CustomizationTypes, "Customization type");
        var targetPlatform = Allowed(draft.TargetPlatform, TargetPlatforms, "Target platform");
        var deadline = SingleLine(draft.DesiredDeadline, 100, "Desired deadline");
        var budget = Allowed(draft.BudgetRange, BudgetRanges, "Budget range");

        // Guarded cases are tried in order and the first match throws. For remote_assistance the
        // checks run as missing appointment, then missing note, then boundary not accepted, then
        // credential phrases. Types with no matching case fall through with no extra check.
        switch (requestType)
        {
            case "after_sales" when note.Length == 0:
                throw new InvalidOperationException("Describe the after-sales issue.");
            case "remote_assistance" when appointment.Length == 0:
                throw new InvalidOperationException("Provide the preferred remote assistance time.");
            case "remote_assistance" when note.Length == 0:
                throw new InvalidOperationException("Describe the issue you need help with.");
            case "remote_assistance" when !draft.RemoteBoundaryAccepted:
                throw new InvalidOperationException("Confirm that remote assistance only collects appointment details and does not start control software automatically.");
            // The regex has a 100 ms timeout. A timeout raises RegexMatchTimeoutException rather
            // than the InvalidOperationException used for other failures.
            case "remote_assistance" when RemoteCredentialPattern.IsMatch(note) || RemoteCredentialPattern.IsMatch(environment) || RemoteCredentialPattern.IsMatch(appointment):
                throw new InvalidOperationException("Do not enter remote connection codes, verification codes or session passwords; share them through a human channel after the appointment is confirmed.");
            case "customization" when note.Length == 0:
                throw new InvalidOperationException("Describe the customization requirement.");
        }

        // The ID is resolved only after all draft validation has passed, so an invalid
        // caller-supplied ID is reported last.
        var id = NormalizeRequestId(requestId);
        var lines = new List<string>
        {
            "ElnoRa local Service Center request",
            "",
            "Request ID: " + id,
            $"Submitted at: {createdAtUtc.ToUniversalTime():O}",
            "Request type: " + RequestTypes[requestType],
            "Contact: " + Display(name),
            "Email: " + Display(email),
            "WhatsApp: " + Display(whatsApp),
            "Phone: " + Display(phone)
        };

        // Every table indexer here is safe because each key already passed Allowed against the
        // same table.
        switch (requestType)
        {
            case "purchase_interest":
                lines.Add("Purchase intent: " + PurchaseIntents[intent]);
                lines.Add("Plan of interest: " + Plans[plan]);
                lines.Add("Company or team: " + Display(company));
                AppendNote(lines, note);
                break;
            case "subscription":
                lines.Add("Subscription topics: " + string.Join(", ", topics.Select(topic => Topics[topic])));
                AppendNote(lines, note);
                break;
            case "after_sales":
                lines.Add("Issue category: " + IssueCategories[issueCategory]);
                lines.Add("Urgency: " + Urgencies[urgency]);
                lines.Add("Affected version: " + Display(affectedVersion));
                lines.Add("Environment details:");
                lines.Add(Display(environment));
                lines.Add("Preferred contact time: " + Display(preferredTime));
                AppendNote(lines, note);
                break;
            case "remote_assistance":
                // Display is not needed here because the guard above guarantees the appointment is
                // non-empty.
                lines.Add("Preferred appointment time: " + appointment);
                lines.Add("Environment details:");
                lines.Add(Display(environment));
                AppendNote(lines, note);
                lines.Add("Remote boundary: only appointment and environment details are collected; ElnoRa never starts remote control software automatically and never asks for or stores a session password.");
                break;
            case "customization":
                lines.Add("Customization type: " + CustomizationTypes[customizationType]);
                lines.Add("Target platform: " + TargetPlatforms[targetPlatform]);
                lines.Add("Company or team: " + Display(company));
                lines.Add("Desired deadline: " + Display(deadline));
                lines.Add("Budget range: " + BudgetRanges[budget]);
                AppendNote(lines, note);
                break;
        }

        lines.Add("");
        // A null snapshot, whether unrequested or simply absent, is rendered as "Not included"
        // instead of throwing.
        AppendLicenseSnapshot(lines, draft.IncludeLicenseSnapshot ? snapshot : null);
        lines.Add("");
        lines.Add("Privacy boundary: the contact details and request information shown above are sent to the ElnoRa service system. No business files, task history, file paths, raw hardware serials, run logs or full license IDs are included. A pseudonymous device public key and proof are included as described below.");
        lines.Add(NativeSubmissionPrivacyDisclosure);
        lines.Add(NativeSubmissionProcessingDisclosure);

        // Lines are joined with the platform newline and hashed as UTF-8. Identical drafts can
        // therefore yield different fingerprints on Windows and Unix. The fingerprint is 64
        // uppercase hex characters.
        var body = string.Join(Environment.NewLine, lines);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
        // Subject and body carry the same ID, and the fingerprint covers only the body.
        return new PreparedServiceCenterRequest
        {
            RequestId = id,
            CreatedAtUtc = createdAtUtc.ToUniversalTime(),
            Subject = "[ElnoRa] " + RequestTypes[requestType] + " " + id,
            Body = body,
            ContentFingerprint = hash
        };
    }

    /// <summary>
    /// Snapshot strings are checked with the same SingleLine rules as user input. A masked ID
    /// longer than 64 characters, or one containing a control character, makes Prepare throw. The
    /// expiry line is added only when a value is present.
    /// </summary>
    private static void AppendLicenseSnapshot(ICollection<string> lines, LicenseSnapshot? snapshot)
    {
        lines.Add("Redacted authorization details:");
        if (snapshot is null)
        {
            lines.Add("Not included");
            return;
        }
        lines.Add("License: " + SingleLine(snapshot.MaskedLicenseId, 64, "License"));
        lines.Add("Plan: " + SingleLine(snapshot.PlanName, 100, "Plan"));
        lines.Add("Status: " + StatusText(snapshot.Status));
        lines.Add("Client version: " + SingleLine(snapshot.ClientVersion, 100, "Client version"));
        if (snapshot.ExpiresAtUtc is { } expiresAtUtc)
        {
            lines.Add($"Expires at: {expiresAtUtc.ToUniversalTime():O}");
        }
    }

    /// <summary>
    /// An empty note is printed as "Not provided" so the heading is never left without content.
    /// </summary>
    private static void AppendNote(ICollection<string> lines, string note)
    {
        lines.Add("Notes / requirement details:");
        lines.Add(note.Length == 0 ? "Not provided" : note);
    }

    /// <summary>
    /// A generated ID is "OF-SVC-" plus 12 uppercase hex digits, 19 characters in all, which itself
    /// meets the 8–40 rule. A supplied ID is trimmed first, so " REQ-12345 " becomes "REQ-12345".
    /// An ID such as "abc" or one containing "_" is rejected.
    /// </summary>
    private static string NormalizeRequestId(string? requestId)
    {
        if (string.IsNullOrWhiteSpace(requestId))
        {
            return "OF-SVC-" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
        }
        var value = requestId.Trim();
        if (value.Length is < 8 or > 40 || value.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-'))
        {
            throw new InvalidOperationException("The request ID is invalid.");
        }
        return value;
    }

    /// <summary>
    /// The tables use an ordinal comparer, so matching is case-sensitive: "Excel" fails where
    /// "excel" passes. The trimmed key is returned, never the label.
    /// </summary>
    private static string Allowed(string? value, IReadOnlyDictionary<string, string> allowed, string field)
    {
        var normalized = (value ?? "").Trim();
        if (!allowed.ContainsKey(normalized))
        {
            throw new InvalidOperationException(field + " is invalid.");
        }
        return normalized;
    }

    /// <summary>
    /// Length counts UTF-16 code units after trimming. Every control character is rejected,
    /// including tab and newline, which keeps each value to one rendered line.
    /// </summary>
    private static string SingleLine(string? value, int maximumLength, string field)
    {
        var normalized = (value ?? "").Trim();
        if (normalized.Length > maximumLength || normalized.Any(char.IsControl))
        {
            throw new InvalidOperationException(field + " contains content that is not allowed.");
        }
        return normalized;
    }

    /// <summary>
    /// CRLF and lone CR are folded to LF before trimming and checking, and only LF and tab survive
    /// among control characters. The result is re-expanded to the platform newline, so the stored
    /// text can be longer than the limit it was checked against.
    /// </summary>
    private static string MultiLine(string? value, int maximumLength, string field)
    {
        var normalized = (value ?? "").Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
        if (normalized.Length > maximumLength || normalized.Any(character => char.IsControl(character) && character != '\n' && character != '\t'))
        {
            throw new InvalidOperationException(field + " contains content that is not allowed.");
        }
        return normalized.Replace("\n", Environment.NewLine, StringComparison.Ordinal);
    }

    private static bool IsValidEmail(string value)
    {
        try
        {
            var address = new MailAddress(value);
            return address.Address.Equals(value, StringComparison.OrdinalIgnoreCase);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Shared placeholder for optional fields, so a blank field reads the same everywhere in the
    /// body.
    /// </summary>
    private static string Display(string value) => value.Length == 0 ? "Not provided" : value;

    /// <summary>
    /// Any enum value not listed, including a cast integer, maps to "Unknown" instead of throwing.
    /// </summary>
    private static string StatusText(ServiceCenterLicenseStatus status) => status switch
    {
        ServiceCenterLicenseStatus.Unlicensed => "Not activated",
        ServiceCenterLicenseStatus.Trial => "Trial",
        ServiceCenterLicenseStatus.Active => "Active",
        ServiceCenterLicenseStatus.Expiring => "Expiring",
        ServiceCenterLicenseStatus.Expired => "Expired",
        ServiceCenterLicenseStatus.Disabled => "Disabled",
        ServiceCenterLicenseStatus.ValidationError => "Validation error",
        _ => "Unknown"
    };

    /// <summary>
    /// \s* allows zero spaces, so "sessionpassword" and "AnyDesk code" both match. IgnoreCase
    /// covers mixed capitalisation.
    /// </summary>
    private static readonly Regex RemoteCredentialPattern = new(
        @"(?:connection\s*code|access\s*code|verification\s*code|remote\s*password|session\s*(?:code|password)|(?:anydesk|todesk)\s*(?:code|password))",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Keys are the values accepted from drafts. Labels appear in both the subject and the body. A
    /// key added here becomes valid at once, but Prepare only writes the common lines for it unless
    /// a section case is added.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> RequestTypes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["purchase_interest"] = "Purchase, renewal or upgrade enquiry",
        ["subscription"] = "Subscribe to product news",
        ["after_sales"] = "After-sales issue",
        ["remote_assistance"] = "Book remote assistance",
        ["customization"] = "Customization request"
    };

    /// <summary>
    /// Validated for every request type, but rendered only for purchase_interest.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> PurchaseIntents = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["purchase"] = "First purchase",
        ["renewal"] = "Renewal",
        ["upgrade"] = "Upgrade plan",
        ["plugin"] = "Purchase a plugin",
        ["consultation"] = "Need advice"
    };

    /// <summary>
    /// The plan label is written only in the purchase_interest section. A valid key is still
    /// required for every request type.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Plans = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["unsure"] = "Not sure yet",
        ["trial"] = "Trial",
        ["standard"] = "Standard",
        ["professional"] = "Professional",
        ["enterprise"] = "Enterprise"
    };

    /// <summary>
    /// Topics are sorted by key rather than by label, so the rendered order follows these key
    /// strings.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Topics = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["product_updates"] = "Product updates",
        ["plugin_updates"] = "Plugin updates",
        ["offers"] = "Plans and offers"
    };

    /// <summary>
    /// Rendered only in the after_sales section, together with Urgencies below.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> IssueCategories = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["general"] = "General enquiry",
        ["installation"] = "Installation, upgrade or repair",
        ["licensing"] = "Activation, authorization or renewal",
        ["task_execution"] = "Tasks, schedules or workflows",
        ["plugin"] = "EXE plugin or VBA module",
        ["excel"] = "Microsoft Excel environment",
        ["other"] = "Other issue"
    };

    /// <summary>
    /// Required for every request type even though only after_sales prints it.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Urgencies = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["normal"] = "Normal",
        ["important"] = "Important",
        ["blocking"] = "Blocking use"
    };

    /// <summary>
    /// Only customization requests render this label. Other types must still send one of these
    /// keys.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> CustomizationTypes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["automation"] = "Automation solution",
        ["vba"] = "VBA macro or module",
        ["workflow"] = "Tasks, schedules or workflows",
        ["exe_plugin"] = "Packaged EXE plugin",
        ["integration"] = "System integration",
        ["consultation"] = "Requirements advice"
    };

    /// <summary>
    /// Required for every request type but rendered only for customization requests.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> TargetPlatforms = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["excel"] = "Microsoft Excel",
        ["standalone"] = "Standalone EXE / other system"
    };

    /// <summary>
    /// Like the other customization-only tables, this one must hold a valid key for every draft,
    /// because Allowed runs regardless of request type.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> BudgetRanges = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["unsure"] = "Not sure yet",
        ["request_quote"] = "Request a USD estimate",
        ["budget_available"] = "USD budget available to discuss"
    };
}
