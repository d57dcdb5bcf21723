/*
 * Defines two immutable records that hold data and have no behavior. The first describes an
 * equivalence claim between a source and a target implementation of a capability action, with
 * schema digests, golden-sample identifiers, validity times, revocation state and a signature. The
 * second holds an issuer, a key id and the X and Y values of an ES256 public key. Both records
 * carry Issuer and KeyId properties.
 */
using System.Diagnostics.CodeAnalysis;

namespace ElnoRa.Core
{
    public sealed record EngineEquivalenceCertificate
    {
        public int SchemaVersion { get; init; } = 1;
        public string CertificateId { get; init; } = "";
        public string ContentHash { get; init; } = "";
        public int Version { get; init; } = 1;
        public string CapabilityId { get; init; } = "";
        public string ActionId { get; init; } = "";
        public string SourceRegistrationDigest { get; init; } = "";
        public string SourceImplementationId { get; init; } = "";
        /// <summary>
        /// Each certificate gets its own new range instance by default, so this is never null
        /// unless null is set explicitly.
        /// </summary>
        public DrareriaImplementationVersionRange SourceVersionRange { get; init; } = new DrareriaImplementationVersionRange();
        public string SourceEngine { get; init; } = "";
        public string TargetRegistrationDigest { get; init; } = "";
        public string TargetImplementationId { get; init; } = "";
        public DrareriaImplementationVersionRange TargetVersionRange { get; init; } = new DrareriaImplementationVersionRange();
        public string TargetEngine { get; init; } = "";
        public string InputSchemaDigest { get; init; } = "";
        public string OutputSchemaDigest { get; init; } = "";
        public string ErrorSchemaDigest { get; init; } = "";
        public string SideEffectSchemaDigest { get; init; } = "";
        public string GoldenSampleSetId { get; init; } = "";
        public string GoldenSampleSetVersion { get; init; } = "";
        public string GoldenResultHash { get; init; } = "";
        /// <summary>
        /// Record equality compares these lists by reference, so two certificates whose lists have
        /// equal contents but are distinct instances are not equal.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> EnvironmentIds { get; init; } = System.Array.Empty<string>();
        public System.Collections.Generic.IReadOnlyList<string> ValidatorIds { get; init; } = System.Array.Empty<string>();
        public string ValidatorVersion { get; init; } = "";
        public System.Collections.Generic.IReadOnlyList<string> KnownDifferences { get; init; } = System.Array.Empty<string>();
        public System.Collections.Generic.IReadOnlyList<string> ForbiddenScenarios { get; init; } = System.Array.Empty<string>();
        /// <summary>
        /// IssuedAtUtc and ExpiresAtUtc have no initializer and default to DateTimeOffset.MinValue
        /// when they are not set.
        /// </summary>
        public System.DateTimeOffset IssuedAtUtc { get; init; }
        public System.DateTimeOffset ExpiresAtUtc { get; init; }
        /// <summary>
        /// Nothing here keeps the revocation fields consistent, so Revoked can be true while
        /// RevokedAtUtc is null.
        /// </summary>
        public bool Revoked { get; init; }
        public System.DateTimeOffset? RevokedAtUtc { get; init; }
        public string RevocationReason { get; init; } = "";
        public string Issuer { get; init; } = "";
        public string KeyId { get; init; } = "";
        public string Signature { get; init; } = "";
    }

    public sealed record DrareriaTrustedEs256PublicKey
    {
        public string Issuer { get; init; } = "";
        public string KeyId { get; init; } = "";
        /// <summary>
        /// X and Y hold the two coordinates of the P-256 public key point as strings, and their
        /// format is not checked here.
        /// </summary>
        public string X { get; init; } = "";
        public string Y { get; init; } = "";
    }
}
