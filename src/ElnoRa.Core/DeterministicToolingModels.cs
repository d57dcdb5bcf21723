/*
 * Declares an immutable report record with no behavior of its own; its init-only properties carry
 * identifiers, hashes, pass and authorization flags, reason codes and per-cell results.
 */
using System.Security.Cryptography;
using ElnoRa.Core.Policy;
using SystemEnvironment = System.Environment;
using SysMath = System.Math;

namespace ElnoRa.Core
{
    public sealed record CompatibilityMatrixReport
    {
        /// <summary>
        /// Starts at 1 unless an initializer sets another value.
        /// </summary>
        public int SchemaVersion { get; init; } = 1;
        /// <summary>
        /// Unset string properties stay empty rather than null.
        /// </summary>
        public string ReportId { get; init; } = "";
        public string ContentHash { get; init; } = "";
        public string MatrixId { get; init; } = "";
        public string DefinitionHash { get; init; } = "";
        public string ProductVersion { get; init; } = "";
        public string GoldenSetId { get; init; } = "";
        public string GoldenSetVersion { get; init; } = "";
        public string GoldenSetHash { get; init; } = "";
        /// <summary>
        /// If left unset, this holds default(DateTimeOffset), which is MinValue, not the creation
        /// time.
        /// </summary>
        public DateTimeOffset GeneratedAtUtc { get; init; }
        /// <summary>
        /// Both flags start false unless set.
        /// </summary>
        public bool Passed { get; init; }
        public bool RuntimeAuthorization { get; init; }
        /// <summary>
        /// Unset lists default to empty arrays, so readers can enumerate them without a null check.
        /// </summary>
        public IReadOnlyList<string> ReasonCodes { get; init; } = Array.Empty<string>();
        public IReadOnlyList<CompatibilityMatrixCellResult> Cells { get; init; } = Array.Empty<CompatibilityMatrixCellResult>();
    }
}
