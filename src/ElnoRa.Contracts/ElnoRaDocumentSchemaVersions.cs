namespace ElnoRa.Contracts;

/// <summary>Schema versions of the documents the Agent, TaskWorker and engines exchange.</summary>
public static class ElnoRaDocumentSchemaVersions
{
    /// <summary>The only version the repository accepts for external action evidence.</summary>
    public const int ExternalActionEvidence = 1;
}
