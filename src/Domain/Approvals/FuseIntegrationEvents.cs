/*
 * These are the records of integration events. Outbox events describe what this side publishes,
 * with payload, routing JSON, retry state and an idempotency key. Inbox events record what a
 * provider delivered: binding, external event id, signature result, payload hash and a resolved
 * tenant. The summary record reports the last inbox event and event count per provider
 * installation.
 */
namespace Elveto.Fuse.Domain.Approvals;

/// <summary>
/// Inbox and outbox records share these statuses, from Pending through Accepted and Processed to
/// DeadLetter.
/// </summary>
public enum FuseIntegrationEventStatus
{
    Pending,
    Accepted,
    Processed,
    DeadLetter
}

public sealed record FuseIntegrationOutboxEventRecord(
    string OutboxUid,
    string EventUid,
    string SchemaVersion,
    string EventType,
    string AggregateType,
    string AggregateUid,
    string TenantUid,
    string AreaCode,
    string ProductCode,
    string ModuleCode,
    string EnvironmentCode,
    string PayloadJson,
    string IdempotencyKey,
    string RoutingJson,
    DateTime CreatedUtc,
    DateTime? PublishedUtc,
    int AttemptCount,
    FuseIntegrationEventStatus Status,
    DateTime? NextAttemptUtc,
    string? LastError,
    DateTime? DeadLetterUtc,
    string CorrelationUid,
    string? TraceId);

/// <summary>
/// The inbox record keeps the raw payload and its hash, with the resolved tenant stored apart from
/// the binding uid.
/// </summary>
public sealed record FuseIntegrationInboxEventRecord(
    string InboxUid,
    string ProviderKey,
    string TenantProviderBindingUid,
    string ExternalEventId,
    string ExternalInstallationId,
    string RequestPath,
    bool SignatureVerified,
    DateTime ReceivedUtc,
    DateTime? ProcessedUtc,
    string PayloadHash,
    string PayloadJson,
    string IdempotencyKey,
    FuseIntegrationEventStatus Status,
    int AttemptCount,
    DateTime? NextAttemptUtc,
    string? LastError,
    DateTime? DeadLetterUtc,
    string CorrelationUid,
    string? TraceId,
    string ResolvedTenantUid);

/// <summary>
/// A provider's decision action; SignatureVerified is reported by the caller that checked it.
/// </summary>
public sealed record FuseIntegrationInboxEventRequest(
    string ProviderKey,
    string TenantProviderBindingUid,
    string ExternalEventId,
    string ExternalInstallationId,
    string RequestPath,
    bool SignatureVerified,
    string PayloadHash,
    string PayloadJson,
    string IdempotencyKey,
    string ResolvedTenantUid,
    string ApprovalRequestUid,
    FuseApprovalDecisionAction Action,
    string ActorUid,
    string ActorDisplayName,
    string Surface,
    string Rationale);

/// <summary>
/// There is one summary per tenant, provider key and installation, holding the last event's ids,
/// status and times and an EventCount over all events.
/// </summary>
public sealed record FuseProviderInboxLastEventSummaryRecord(
    string TenantUid,
    string ProviderKey,
    string ExternalInstallationId,
    string TenantProviderBindingUid,
    string LastInboxUid,
    string LastExternalEventId,
    string LastIdempotencyKey,
    FuseIntegrationEventStatus LastStatus,
    DateTime LastReceivedUtc,
    DateTime? LastProcessedUtc,
    int EventCount);
