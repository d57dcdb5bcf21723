/*
 * Scans a directory of JSON plan material envelopes and returns the one envelope that passes every
 * check. It must pass signature verification, match the caller's provisional binding and intent,
 * and have resolvable keys for its certificate, builder and policy grant. GetMaterial wraps
 * GetMaterialCore and turns I/O, access, format, argument and cryptographic failures into null.
 * The core walks the files in name order, skips any envelope that fails a check, and attaches the
 * three resolved keys to the accepted material. Zero matches and several matches both give null,
 * so an ambiguous directory never yields a plan.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using ElnoRa.Core;
using ElnoRa.Infrastructure;

namespace ElnoRa.Agent;

public sealed partial class LocalDrareriaStageFivePlanProvider : IDrareriaStageFiveExecutionPlanProvider
{
    private const int MaximumMaterialBytes = 2 * 1024 * 1024;
    /// <summary>
    /// At most 128 files are considered; a directory holding more makes the lookup return null
    /// rather than reading a subset.
    /// </summary>
    private const int MaximumMaterialFiles = 128;
    private readonly string _directory;
    private readonly IDrareriaStageFiveTrustedKeyResolver _trustedKeys;

    public LocalDrareriaStageFivePlanProvider(
        string directory,
        IDrareriaStageFiveTrustedKeyResolver trustedKeys)
    {
        // The directory is made absolute once, against the current directory at construction time,
        // so later changes to the process's working directory do not move it.
        _directory = Path.GetFullPath(directory);
        _trustedKeys = trustedKeys
            ?? throw new ArgumentNullException(nameof(trustedKeys));
    }

    public DrareriaStageFivePlanMaterial? GetMaterial(
        DrareriaStageFivePlanProviderContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        try
        {
            return GetMaterialCore(context);
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is UnauthorizedAccessException
            || exception is InvalidDataException
            || exception is ArgumentException
            || exception is CryptographicException
            || exception is System.Security.SecurityException)
        {
            return null;
        }
    }

    private DrareriaStageFivePlanMaterial? GetMaterialCore(
        DrareriaStageFivePlanProviderContext context)
    {
        // A missing directory, or one that is a reparse point such as a junction or symbolic link,
        // yields no material.
        if (!Directory.Exists(_directory)
            || new DirectoryInfo(_directory).Attributes.HasFlag(
                FileAttributes.ReparsePoint))
        {
            return null;
        }
        // Taking one file more than the cap is enough to detect an oversized directory without
        // listing all of it. Case-insensitive name ordering makes the scan order deterministic.
        var files = Directory.EnumerateFiles(
                _directory,
                "*.json",
                SearchOption.TopDirectoryOnly)
            .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
            .Take(MaximumMaterialFiles + 1)
            .ToArray();
        if (files.Length > MaximumMaterialFiles)
        {
            return null;
        }
        var matches = new List<DrareriaStageFivePlanMaterial>();
        foreach (var path in files)
        {
            // Once two candidates are accepted the result is ambiguous, so scanning stops early
            // with null. A second match found in the last file is caught by the final count check
            // instead.
            if (matches.Count > 1)
            {
                return null;
            }
            var envelope = Read(path);
            var key = envelope is null
                ? null
                : Resolve(envelope.Issuer, envelope.KeyId);
            // Unreadable envelopes, unknown issuer or key id, and envelopes that fail verification
            // at the current UTC time are skipped rather than treated as errors.
            if (envelope is null
                || key is null
                || !DrareriaStageFiveMaterialEnvelopeVerifier.Verify(
                    envelope,
                    key,
                    DateTimeOffset.UtcNow))
            {
                continue;
            }
            var material = envelope.Material;
            // The source registration must equal the provisional binding on engine, implementation
            // id, implementation version and asset hash. Both source and target must carry the
            // intent's capability and action. The target engine only needs to be allowed by the
            // intent's engine policy.
            if (material.SourceRegistration.Engine
                    != context.ProvisionalBound.Engine
                || material.SourceRegistration.ImplementationId
                    != context.ProvisionalBound.ImplementationId
                || material.SourceRegistration.ImplementationVersion
                    != context.ProvisionalBound.ImplementationVersion
                || material.SourceRegistration.AssetHash
                    != context.ProvisionalBound.AssetHash
                || material.SourceRegistration.CapabilityId
                    != context.Intent.CapabilityId
                || material.SourceRegistration.ActionId
                    != context.Intent.ActionId
                || material.TargetRegistration.CapabilityId
                    != context.Intent.CapabilityId
                || material.TargetRegistration.ActionId
                    != context.Intent.ActionId
                || !context.Intent.EnginePolicy.Allows(
                    material.TargetRegistration.Engine))
            {
                continue;
            }
            // Each referenced signer must resolve. A missing certificate or policy grant gives a
            // null issuer and key id, which Resolve maps to null, so the file is skipped.
            var certificateKey = Resolve(
                material.EquivalenceCertificate?.Issuer,
                material.EquivalenceCertificate?.KeyId);
            var builderKey = Resolve(
                material.TargetRegistration.ReliabilityContract.BuilderIssuer,
                material.TargetRegistration.ReliabilityContract.BuilderKeyId);
            var policyKey = Resolve(
                material.PolicyScopeGrant?.Issuer,
                material.PolicyScopeGrant?.KeyId);
            if (certificateKey is null
                || builderKey is null
                || policyKey is null)
            {
                continue;
            }
            // The accepted material is copied with the three resolved keys attached, and that copy
            // is what the caller receives.
            matches.Add(material with
            {
                CertificateTrustedKey = certificateKey,
                BuilderTrustedKey = builderKey,
                PolicyScopeTrustedKey = policyKey,
            });
        }
        return matches.Count == 1 ? matches[0] : null;
    }

    private DrareriaTrustedEs256PublicKey? Resolve(
        string? issuer,
        string? keyId)
    {
        // A blank or whitespace issuer or key id returns null without consulting the key resolver.
        if (string.IsNullOrWhiteSpace(issuer) || string.IsNullOrWhiteSpace(keyId))
        {
            return null;
        }
        return _trustedKeys.Resolve(issuer, keyId);
    }
}
