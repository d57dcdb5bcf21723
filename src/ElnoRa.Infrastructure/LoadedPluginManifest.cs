/*
 * Pairs a plugin manifest with a SHA-256 string and a manifest path.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ElnoRa.Core;

namespace ElnoRa.Infrastructure;

public sealed record LoadedPluginManifest(
    PluginManifest Manifest,
    string Sha256,
    string ManifestPath);
