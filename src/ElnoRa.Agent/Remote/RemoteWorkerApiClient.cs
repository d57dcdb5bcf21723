/*
 * Declares the plain result records for remote worker calls: task catalog entries, session
 * registration, heartbeat timing, and pulled command JWS strings paired with the next poll delay.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ElnoRa.Contracts;
using ElnoRa.Core;
using ElnoRa.Infrastructure;
using ElnoRa.Licensing;

namespace ElnoRa.Agent;

public sealed record RemoteWorkerTaskCatalogItem(Guid TaskDefinitionId, int Version, bool Enabled, string TaskKind, string Engine);
public sealed record RemoteWorkerRegistrationResult(string WorkerSessionId, int NextHeartbeatSeconds, string TenantId);
public sealed record RemoteWorkerHeartbeatResult(int NextHeartbeatSeconds);
public sealed record RemoteWorkerPullResult(IReadOnlyList<string> CommandJws, int NextPollSeconds);
