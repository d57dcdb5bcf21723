/*
 * Bundles signer and RFC 3161 timestamp facts into one immutable record, so two results compare
 * equal when every property matches.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using ElnoRa.Licensing;

namespace ElnoRa.Licensing.Windows;

internal sealed record AuthenticodeInspection(
    string SignerCertificateSha256,
    int SignerCount,
    string Rfc3161TokenSha256,
    string MessageImprintAlgorithmOid,
    DateTimeOffset TimestampUtc);
