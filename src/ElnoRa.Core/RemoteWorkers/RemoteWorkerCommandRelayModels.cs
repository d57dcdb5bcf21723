/*
 * Enums for the state of a relayed worker command and the outcome of queueing it. A zero value
 * means Rejected for the state but Queued for the outcome.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElnoRa.Core;

public enum RemoteWorkerCommandState
{
    Rejected = 0,
    Queued = 1
}

public enum RemoteWorkerQueueOutcome
{
    Queued = 0,
    Duplicate = 1,
    Rejected = 2,
    Conflict = 3
}
