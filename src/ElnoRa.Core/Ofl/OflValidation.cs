/*
 * Draft lifecycle states for OFL documents and the string codes reported when a document fails
 * validation.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ElnoRa.Core;

/// <summary>
/// States are numbered 0 to 2 in declaration order. The default is BusinessDraft, and
/// ValidatedNotAuthorized sits between the business draft and the reviewed draft.
/// </summary>
public enum OflDraftLifecycleState
{
    BusinessDraft = 0,
    ValidatedNotAuthorized = 1,
    ReviewedDraft = 2
}

public static class OflValidationCodes
{
    /// <summary>
    /// All values share the OFL_ prefix but none uses OFL_INTENT_, which keeps them apart from the
    /// template-match codes. TemplateMismatch here is a different string from any of those codes.
    /// </summary>
    public const string DocumentInvalid = "OFL_DOCUMENT_INVALID";
    public const string DocumentDuplicateField = "OFL_DOCUMENT_DUPLICATE_FIELD";
    public const string SchemaUnsupported = "OFL_SCHEMA_UNSUPPORTED";
    public const string ContextInvalid = "OFL_CONTEXT_INVALID";
    public const string CapabilityInvalid = "OFL_CAPABILITY_INVALID";
    public const string ActionInvalid = "OFL_ACTION_INVALID";
    public const string ParameterSchemaInvalid = "OFL_PARAMETER_SCHEMA_INVALID";
    public const string DigestInvalid = "OFL_DIGEST_INVALID";
    public const string ExpectedOutcomeInvalid = "OFL_EXPECTED_OUTCOME_INVALID";
    public const string RiskInvalid = "OFL_RISK_INVALID";
    public const string EnginePolicyInvalid = "OFL_ENGINE_POLICY_INVALID";
    public const string EngineUnknown = "OFL_ENGINE_UNKNOWN";
    public const string PolicyVersionInvalid = "OFL_POLICY_VERSION_INVALID";
    public const string ReceiptReferenceInvalid = "OFL_RECEIPT_REFERENCE_INVALID";
    public const string FieldUnknown = "OFL_FIELD_UNKNOWN";
    public const string FieldForbidden = "OFL_FIELD_FORBIDDEN";
    public const string DocumentTooLarge = "OFL_DOCUMENT_TOO_LARGE";
    public const string TemplateMismatch = "OFL_TEMPLATE_MISMATCH";
}
