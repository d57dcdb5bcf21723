/*
 * Checks a request's candidate files against a staging directory and returns a report whose
 * artifacts and results are sorted by ordinal relative path. Validate first rejects a bad staging
 * root, candidate count or allowed-extension list with one set-level failure, then hands each
 * candidate to ValidateCandidate, which shares the duplicate-path sets and the running byte total
 * across the loop. Each candidate gets path containment and reparse-point checks, size limits, a
 * SHA-256 hash, an optional expected-hash match, a format check chosen by extension, and a second
 * hash that catches changes made during validation. Only candidates passing every step become
 * validated artifacts, and the report succeeds only when every recorded result passed.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml;

namespace ElnoRa.Core;

/// <summary>Deterministically validates generated DRARERIA artifacts against a staging boundary.</summary>
public static class DrareriaArtifactValidationService
{
    /// <summary>
    /// Copied into every report so a consumer can tell which rule set produced it.
    /// </summary>
    public const string ValidatorSetVersion = "drareria-artifact-validator-set/1";
    public const int MaximumArtifactCount = 10_000;
    /// <summary>
    /// 8L * 1024^3 is 8,589,934,592 bytes per artifact; the long suffix keeps the product from
    /// overflowing int.
    /// </summary>
    public const long MaximumArtifactBytes = 8L * 1024 * 1024 * 1024;
    /// <summary>
    /// Cap on the summed size of accepted artifacts, 32 GiB; rejected artifacts never add to the
    /// running total.
    /// </summary>
    public const long MaximumTotalArtifactBytes = 32L * 1024 * 1024 * 1024;

    private const int MetadataValidatorVersion = 1;
    private const int ContentValidatorVersion = 1;
    /// <summary>
    /// Applies to JSON, JSON-lines, CSV/TSV and the basic text kinds, not to OOXML packages or
    /// generic files.
    /// </summary>
    private const long MaximumStructuredTextBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Limits on a package's zip entry count and on each required XML part's declared uncompressed
    /// length and character count.
    /// </summary>
    private const int MaximumOoxmlEntries = 100_000;
    private const long MaximumOoxmlXmlBytes = 8L * 1024 * 1024;
    /// <summary>
    /// Extension sets compare case-insensitively, so ".XLSX" and ".xlsx" select the same validator;
    /// an extension in none of them gets no content check.
    /// </summary>
    private static readonly HashSet<string> OoxmlSpreadsheetExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xlsx", ".xlsm", ".xltx", ".xltm", ".xlam"
    };
    private static readonly HashSet<string> OoxmlDocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".docm", ".dotx", ".dotm"
    };
    private static readonly HashSet<string> OoxmlPresentationExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pptx", ".pptm", ".potx", ".potm"
    };
    private static readonly HashSet<string> BasicTextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".md", ".xml", ".html", ".htm", ".js", ".bas"
    };

    /// <summary>Validates all candidate artifacts and produces a deterministic report.</summary>
    public static DrareriaArtifactValidationReport Validate(DrareriaArtifactValidationRequest request)
    {
        // Request-level problems produce one "core.artifact-set" failure with an empty relative
        // path and return at once, so the report then has no artifacts.
        ArgumentNullException.ThrowIfNull(request);
        var results = new List<DrareriaArtifactValidationResult>();
        var artifacts = new List<DrareriaValidatedArtifact>();
        var candidates = request.Candidates ?? [];
        string stagingRoot;
        // Only path-format exceptions are turned into a failure here; a root that is well-formed
        // but absent is caught by the next check.
        try { stagingRoot = Path.GetFullPath(request.StagingRoot); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            results.Add(Failure("core.artifact-set", 1, "", "DRARERIA_ARTIFACT_VALIDATION_REQUEST_INVALID", "Invalid staging root: " + exception.Message));
            return Report(artifacts, results);
        }
        // A null ExpectedArtifactCount matches neither range pattern, so it passes this check.
        if (!Directory.Exists(stagingRoot) || candidates.Count > MaximumArtifactCount
            || request.ExpectedArtifactCount is < 0 or > MaximumArtifactCount)
        {
            results.Add(Failure("core.artifact-set", 1, "", "DRARERIA_ARTIFACT_VALIDATION_REQUEST_INVALID", "The staging root or artifact count is invalid."));
            return Report(artifacts, results);
        }
        // A count mismatch is recorded as a failure but does not stop validation, so the report
        // fails yet still carries per-artifact results.
        var countMatches = request.ExpectedArtifactCount is null || request.ExpectedArtifactCount.Value == candidates.Count;
        results.Add(countMatches ? Success("core.artifact-set", 1, "")
            : Failure("core.artifact-set", 1, "", "DRARERIA_ARTIFACT_COUNT_MISMATCH", $"Expected {request.ExpectedArtifactCount} artifacts but received {candidates.Count}."));
        // Null means at least one allowed extension was malformed; the failure is already in
        // results.
        var allowedExtensions = NormalizeAllowedExtensions(request.AllowedExtensions, results);
        if (allowedExtensions is null) return Report(artifacts, results);
        // Both sets outlive the loop so a path seen in an earlier candidate, even one that later
        // failed, marks a repeat as duplicate.
        var knownPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var knownRelativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Running sum of accepted artifact sizes, updated by ValidateCandidate only after a
        // candidate fully passes.
        long totalBytes = 0;
        foreach (var candidate in candidates)
            ValidateCandidate(stagingRoot, candidate, allowedExtensions, knownPaths, knownRelativePaths, artifacts, results, ref totalBytes);
        return Report(artifacts, results);
    }

    /// <summary>
    /// Runs the per-artifact checks in a fixed order and stops at the first failure, so each
    /// candidate yields either one failure or a content result plus a metadata result.
    /// </summary>
    private static void ValidateCandidate(string stagingRoot, DrareriaArtifactValidationCandidate candidate, HashSet<string> allowedExtensions,
        ISet<string> knownPaths, ISet<string> knownRelativePaths, ICollection<DrareriaValidatedArtifact> artifacts,
        ICollection<DrareriaArtifactValidationResult> results, ref long totalBytes)
    {
        string fullPath; string relativePath;
        try
        {
            if (candidate is null || string.IsNullOrWhiteSpace(candidate.Path)) throw new ArgumentException("The artifact path is empty.");
            // A relative candidate path is resolved against the process current directory, not
            // against the staging root.
            fullPath = Path.GetFullPath(candidate.Path);
            relativePath = RelativeWithin(stagingRoot, fullPath);
            // Checks the root and every intermediate directory; the file itself is checked for a
            // reparse point through its FileInfo attributes.
            EnsureNoReparsePath(stagingRoot, relativePath);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or NotSupportedException or PathTooLongException)
        {
            // InvalidDataException comes from RelativeWithin or EnsureNoReparsePath and is
            // reported as outside staging; other caught exceptions mean a malformed path.
            results.Add(Failure("core.metadata", 1, "", exception is InvalidDataException ? "DRARERIA_ARTIFACT_PATH_OUTSIDE_STAGING" : "DRARERIA_ARTIFACT_PATH_INVALID",
                exception.Message));
            return;
        }
        // The full path and the slash-normalized relative path are both compared
        // case-insensitively.
        if (!knownPaths.Add(fullPath) || !knownRelativePaths.Add(relativePath))
        { results.Add(Failure("core.metadata", 1, relativePath, "DRARERIA_ARTIFACT_PATH_DUPLICATE", "The artifact path is duplicated.")); return; }
        var extension = Path.GetExtension(fullPath);
        // An empty allow-list accepts any extension; a file with no extension yields "" and can
        // never match a non-empty list.
        if (allowedExtensions.Count > 0 && !allowedExtensions.Contains(extension))
        { results.Add(Failure("core.metadata", 1, relativePath, "DRARERIA_ARTIFACT_EXTENSION_REJECTED", $"The extension '{extension}' is not allowed.")); return; }
        var fileInfo = new FileInfo(fullPath);
        if (!fileInfo.Exists || (fileInfo.Attributes & FileAttributes.ReparsePoint) != 0 || fileInfo.Length < 0 || fileInfo.Length > MaximumArtifactBytes)
        { results.Add(Failure("core.metadata", 1, relativePath, "DRARERIA_ARTIFACT_METADATA_INVALID", "The artifact is missing, is a reparse point, or exceeds the size limit.")); return; }
        // Overflow is clamped to long.MaxValue so the next comparison reports it as over the total
        // limit instead of throwing.
        long newTotal; try { newTotal = checked(totalBytes + fileInfo.Length); }
        catch (OverflowException) { newTotal = long.MaxValue; }
        if (newTotal > MaximumTotalArtifactBytes)
        { results.Add(Failure("core.metadata", 1, relativePath, "DRARERIA_ARTIFACT_METADATA_INVALID", "The artifact set exceeds the total size limit.")); return; }
        string sha256;
        try { sha256 = HashFile(fullPath); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { results.Add(Failure("core.metadata", 1, relativePath, "DRARERIA_ARTIFACT_METADATA_INVALID", "The artifact cannot be read: " + exception.Message)); return; }
        string normalizedExpected = "";
        // IsSha256 trims and upper-cases the expected value so it compares ordinally with the
        // upper-case hex from HashFile.
        if (!string.IsNullOrWhiteSpace(candidate.ExpectedSha256) && !IsSha256(candidate.ExpectedSha256, out normalizedExpected))
        { results.Add(Failure("core.metadata", 1, relativePath, "DRARERIA_ARTIFACT_METADATA_INVALID", "The expected SHA-256 is malformed.")); return; }
        if (!string.IsNullOrWhiteSpace(candidate.ExpectedSha256) && !sha256.Equals(normalizedExpected, StringComparison.Ordinal))
        { results.Add(Failure("core.metadata", 1, relativePath, "DRARERIA_ARTIFACT_HASH_MISMATCH", "The artifact SHA-256 does not match the expected value.")); return; }
        // A content result is recorded whether it passes or fails; on failure the metadata result
        // is never added.
        var contentResult = ValidateContent(fullPath, relativePath, extension, fileInfo.Length, out var contentKind);
        results.Add(contentResult);
        if (!contentResult.Succeeded) return;
        // Refresh re-reads file state so the post-check existence and length reflect any change
        // made while content was being read.
        fileInfo.Refresh();
        string finalSha256;
        try { finalSha256 = fileInfo.Exists ? HashFile(fullPath) : ""; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { results.Add(Failure("core.metadata", 1, relativePath, "DRARERIA_ARTIFACT_CHANGED_DURING_VALIDATION", "The artifact changed or became unreadable: " + exception.Message)); return; }
        // Comparing the first hash with a second one taken after content validation detects a file
        // replaced or edited in between.
        if (!fileInfo.Exists || fileInfo.Length < 0 || fileInfo.Length > MaximumArtifactBytes || !sha256.Equals(finalSha256, StringComparison.Ordinal))
        { results.Add(Failure("core.metadata", 1, relativePath, "DRARERIA_ARTIFACT_CHANGED_DURING_VALIDATION", "The artifact changed while it was being validated.")); return; }
        // The total advances only here, so failed candidates do not use up the set's size budget.
        totalBytes = newTotal;
        results.Add(Success("core.metadata", 1, relativePath));
        artifacts.Add(new DrareriaValidatedArtifact { RelativePath = relativePath, SourcePath = fullPath, ContentKind = contentKind, SizeBytes = fileInfo.Length, Sha256 = finalSha256 });
    }

    /// <summary>
    /// Picks a validator by extension and maps any caught parse, decode or I/O exception to that
    /// validator's failure.
    /// </summary>
    private static DrareriaArtifactValidationResult ValidateContent(string path, string relativePath, string extension, long sizeBytes, out string contentKind)
    {
        try
        {
            if (OoxmlSpreadsheetExtensions.Contains(extension)) { contentKind = "ooxml.spreadsheet"; ValidateOoxml(path, "xl/workbook.xml"); return Success("core.ooxml", 1, relativePath); }
            if (OoxmlDocumentExtensions.Contains(extension)) { contentKind = "ooxml.document"; ValidateOoxml(path, "word/document.xml"); return Success("core.ooxml", 1, relativePath); }
            if (OoxmlPresentationExtensions.Contains(extension)) { contentKind = "ooxml.presentation"; ValidateOoxml(path, "ppt/presentation.xml"); return Success("core.ooxml", 1, relativePath); }
            if (extension.Equals(".json", StringComparison.OrdinalIgnoreCase)) { contentKind = "json"; ValidateJson(path, sizeBytes); return Success("core.json", 1, relativePath); }
            if (extension.Equals(".jsonl", StringComparison.OrdinalIgnoreCase) || extension.Equals(".ndjson", StringComparison.OrdinalIgnoreCase))
            { contentKind = "json-lines"; ValidateJsonLines(path, sizeBytes); return Success("core.json-lines", 1, relativePath); }
            if (extension.Equals(".csv", StringComparison.OrdinalIgnoreCase) || extension.Equals(".tsv", StringComparison.OrdinalIgnoreCase))
            { contentKind = extension.Equals(".csv", StringComparison.OrdinalIgnoreCase) ? "csv" : "tsv"; ValidateText(path, sizeBytes, true); return Success("core.csv-text", 1, relativePath); }
            if (BasicTextExtensions.Contains(extension)) { contentKind = "text"; ValidateText(path, sizeBytes, false); return Success("core.text", 1, relativePath); }
            contentKind = "generic"; return Success("core.generic", 1, relativePath);
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException or JsonException or XmlException or DecoderFallbackException)
        {
            // The out parameter must be set on the failure path too, so the validator id is
            // recomputed from the extension; plain text and CSV/TSV failures both report
            // "text.invalid" as the kind.
            var validatorId = OoxmlSpreadsheetExtensions.Contains(extension) || OoxmlDocumentExtensions.Contains(extension) || OoxmlPresentationExtensions.Contains(extension) ? "core.ooxml"
                : extension.Equals(".json", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jsonl", StringComparison.OrdinalIgnoreCase) || extension.Equals(".ndjson", StringComparison.OrdinalIgnoreCase) ? "core.json"
                : extension.Equals(".csv", StringComparison.OrdinalIgnoreCase) || extension.Equals(".tsv", StringComparison.OrdinalIgnoreCase) ? "core.csv-text" : "core.text";
            var code = validatorId == "core.ooxml" ? "DRARERIA_ARTIFACT_OOXML_INVALID" : validatorId == "core.json" ? "DRARERIA_ARTIFACT_JSON_INVALID"
                : validatorId == "core.csv-text" ? "DRARERIA_ARTIFACT_CSV_INVALID" : "DRARERIA_ARTIFACT_TEXT_INVALID";
            contentKind = validatorId == "core.ooxml" ? "ooxml.invalid" : validatorId.StartsWith("core.json", StringComparison.Ordinal) ? "json.invalid" : "text.invalid";
            return Failure(validatorId, 1, relativePath, code, exception.Message);
        }
    }

    private static void ValidateOoxml(string path, string documentPart)
    {
        // ZipFile.OpenRead throws InvalidDataException for a file that is not a readable zip
        // archive, which ValidateContent reports as invalid OOXML.
        using var archive = ZipFile.OpenRead(path);
        var entryCount = archive.Entries.Count;
        // Fewer than two entries cannot hold both "[Content_Types].xml" and "_rels/.rels".
        if (entryCount < 2 || entryCount > MaximumOoxmlEntries) throw new InvalidDataException("The OOXML package entry count is invalid.");
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        foreach (var entry in archive.Entries)
        {
            // Backslashes are normalized before checking so "a\..\b" is caught like "a/../b";
            // ordinal keys mean names differing only in case count as distinct entries.
            var normalized = entry.FullName.Replace('\\', '/');
            if (normalized.StartsWith("/", StringComparison.Ordinal) || normalized.Split('/').Any(segment => segment == "..") || !entries.TryAdd(normalized, entry))
                throw new InvalidDataException("The OOXML package contains an unsafe or duplicate entry.");
        }
        // The content-types part and root relationships part are required for every kind;
        // documentPart is the kind-specific main part passed in by ValidateContent.
        foreach (var requiredPart in new[] { "[Content_Types].xml", "_rels/.rels", documentPart })
        {
            // Length is the entry's declared uncompressed size; the XML reader's character limit
            // below also bounds what is actually read.
            if (!entries.TryGetValue(requiredPart, out var part) || part.Length < 1 || part.Length > MaximumOoxmlXmlBytes)
                throw new InvalidDataException($"The OOXML package is missing a valid '{requiredPart}' part.");
            ValidateXmlPart(part);
        }
    }

    private static void ValidateXmlPart(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        // Prohibiting DTDs makes a DOCTYPE raise XmlException, and a null resolver stops external
        // resources from being fetched.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
            MaxCharactersInDocument = MaximumOoxmlXmlBytes, IgnoreComments = true, IgnoreProcessingInstructions = true
        });
        // Reading to the end checks only well-formedness; no schema or element content is
        // examined.
        while (reader.Read()) { }
    }

    private static void ValidateJson(string path, long sizeBytes)
    {
        EnsureStructuredTextSize(sizeBytes);
        using var stream = OpenRead(path);
        // Parsing the whole stream rejects comments, trailing commas and nesting deeper than 128
        // with JsonException.
        using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 128 });
        _ = document.RootElement.ValueKind;
    }

    private static void ValidateJsonLines(string path, long sizeBytes)
    {
        EnsureStructuredTextSize(sizeBytes);
        using var reader = OpenText(path);
        string? line; int documents = 0;
        while ((line = reader.ReadLine()) is not null)
        {
            // Blank or whitespace-only lines are skipped rather than treated as invalid documents.
            if (string.IsNullOrWhiteSpace(line)) continue;
            using var document = JsonDocument.Parse(line, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 128 });
            documents++;
        }
        // A file with only blank lines, or an empty file, fails here.
        if (documents == 0) throw new InvalidDataException("The JSON-lines artifact contains no JSON documents.");
    }

    /// <summary>
    /// Reads character by character through the strict UTF-8 decoder, rejecting NUL and lines over
    /// 1,048,576 characters; for CSV/TSV it also tracks double quotes.
    /// </summary>
    private static void ValidateText(string path, long sizeBytes, bool validateCsvQuotes)
    {
        EnsureStructuredTextSize(sizeBytes);
        using var reader = OpenText(path);
        // inQuote means inside a quoted field; quoteMaybeClosed means a quote was just seen inside
        // one and may be a closing quote or the first half of a doubled quote.
        bool inQuote = false, quoteMaybeClosed = false; int lineCharacters = 0;
        while (true)
        {
            var next = reader.Read(); if (next < 0) break;
            var character = (char)next;
            if (character == '\0') throw new InvalidDataException("The text artifact contains a NUL character.");
            // Both '\n' and '\r' reset the counter, so CRLF and lone CR endings each start a new
            // line.
            if (character == '\n' || character == '\r') lineCharacters = 0;
            else if (++lineCharacters > 1_048_576) throw new InvalidDataException("The text artifact contains an excessively long line.");
            // Any non-quote character after a pending quote confirms that quote closed the field.
            if (!validateCsvQuotes || character != '"')
            { if (quoteMaybeClosed) { inQuote = false; quoteMaybeClosed = false; } continue; }
            // Any quote outside a field opens one, wherever it falls in the field.
            if (!inQuote) { inQuote = true; continue; }
            // Trace for "a""b": first quote opens, the quote after a sets pending, the next
            // cancels it as an escaped pair, b is ordinary, the final quote sets pending, and end
            // of input closes it.
            if (quoteMaybeClosed) quoteMaybeClosed = false; else quoteMaybeClosed = true;
        }
        // A pending quote at end of input counts as the field's closing quote.
        if (quoteMaybeClosed) inQuote = false;
        if (validateCsvQuotes && inQuote) throw new InvalidDataException("The delimited-text artifact has an unterminated quoted field.");
    }

    private static void EnsureStructuredTextSize(long sizeBytes)
    {
        if (sizeBytes > MaximumStructuredTextBytes) throw new InvalidDataException($"Structured text exceeds the {MaximumStructuredTextBytes}-byte validation limit.");
    }

    /// <summary>
    /// Invalid UTF-8 throws DecoderFallbackException; byte-order-mark detection is on, so a UTF-16
    /// or UTF-32 BOM switches the decoder, and disposing the reader closes the stream.
    /// </summary>
    private static StreamReader OpenText(string path) => new(OpenRead(path), new UTF8Encoding(false, true), true, 4096, false);
    /// <summary>
    /// FileShare.Read lets others read but not write while the file is open.
    /// </summary>
    private static FileStream OpenRead(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan);
    /// <summary>
    /// Convert.ToHexString yields 64 upper-case hex characters for a SHA-256 digest.
    /// </summary>
    private static string HashFile(string path) { using var stream = OpenRead(path); return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)); }

    /// <summary>
    /// Returns the path relative to root with forward slashes, or throws InvalidDataException if it
    /// climbs out of root.
    /// </summary>
    private static string RelativeWithin(string root, string path)
    {
        var relative = Path.GetRelativePath(root, path);
        // A result of "..", one starting with "../", or a rooted path (such as a different drive
        // on Windows) means the path lies outside root.
        if (string.IsNullOrWhiteSpace(relative) || relative.Equals("..", StringComparison.Ordinal)
            || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            throw new InvalidDataException("The artifact path is outside the staging root.");
        return relative.Replace('\\', '/');
    }

    private static void EnsureNoReparsePath(string root, string relativePath)
    {
        var rootInfo = new DirectoryInfo(root);
        if ((rootInfo.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("The staging root is a reparse point.");
        var current = rootInfo.FullName;
        // The slice drops the last segment, the file name, so "a/b/c.txt" checks root/a and
        // root/a/b.
        foreach (var segment in relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries)[..^1])
        {
            current = Path.Combine(current, segment);
            var info = new DirectoryInfo(current);
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("The artifact path contains a missing directory or reparse point.");
        }
    }

    /// <summary>
    /// Returns a case-insensitive set of trimmed extensions, or null after adding one failure; a
    /// null list yields an empty set, which allows all extensions.
    /// </summary>
    private static HashSet<string>? NormalizeAllowedExtensions(IReadOnlyList<string> values, ICollection<DrareriaArtifactValidationResult> results)
    {
        var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in values ?? [])
        {
            var extension = value?.Trim() ?? "";
            // Each entry must be 2 to 32 characters, start with a dot and hold no invalid
            // file-name or separator characters; one bad entry rejects the whole request.
            if (extension.Length is < 2 or > 32 || extension[0] != '.' || extension.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || extension.Contains(Path.DirectorySeparatorChar) || extension.Contains(Path.AltDirectorySeparatorChar))
            { results.Add(Failure("core.artifact-set", 1, "", "DRARERIA_ARTIFACT_VALIDATION_REQUEST_INVALID", "An allowed extension is malformed.")); return null; }
            normalized.Add(extension);
        }
        return normalized;
    }

    /// <summary>
    /// Uri.IsHexDigit accepts both cases, but the value is upper-cased first to match HashFile's
    /// output.
    /// </summary>
    private static bool IsSha256(string value, out string normalized) { normalized = value.Trim().ToUpperInvariant(); return normalized.Length == 64 && normalized.All(Uri.IsHexDigit); }

    /// <summary>
    /// Sorting by ordinal relative path makes the report independent of candidate order; set-level
    /// results have an empty path and sort first.
    /// </summary>
    private static DrareriaArtifactValidationReport Report(IEnumerable<DrareriaValidatedArtifact> artifacts, IEnumerable<DrareriaArtifactValidationResult> results)
    {
        var orderedArtifacts = artifacts.OrderBy(item => item.RelativePath, StringComparer.Ordinal).ToArray();
        // OrderBy and ThenBy are stable, so results with equal keys keep the order they were added
        // in.
        var orderedResults = results.OrderBy(item => item.RelativePath, StringComparer.Ordinal).ThenBy(item => item.ValidatorId, StringComparer.Ordinal).ThenBy(item => item.ValidatorVersion).ToArray();
        // Succeeded requires at least one result and every result passing.
        return new DrareriaArtifactValidationReport
        {
            ValidatorSetVersion = ValidatorSetVersion,
            Succeeded = orderedResults.Length > 0 && orderedResults.All(item => item.Succeeded),
            Artifacts = orderedArtifacts,
            Results = orderedResults
        };
    }
    /// <summary>
    /// Success and Failure build results; every success carries the same code and message, so only
    /// validator id and path distinguish them.
    /// </summary>
    private static DrareriaArtifactValidationResult Success(string validatorId, int validatorVersion, string relativePath) => new()
    { ValidatorId = validatorId, ValidatorVersion = validatorVersion, RelativePath = relativePath, Succeeded = true, Code = "DRARERIA_ARTIFACT_VALIDATION_PASSED", Message = "Validation passed." };
    private static DrareriaArtifactValidationResult Failure(string validatorId, int validatorVersion, string relativePath, string code, string message) => new()
    { ValidatorId = validatorId, ValidatorVersion = validatorVersion, RelativePath = relativePath, Succeeded = false, Code = code, Message = message };
}
