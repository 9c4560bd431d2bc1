/*
 * These are the records of decisions on approval requests. A decision request carries the actor,
 * the surface and an optional rationale, evidence reference and provider revision; the stored
 * decision adds its uid, the action and a UTC time. Audit rows and timeline items describe events,
 * and the detail record gathers a request with its queue item, decisions, audit, leases, outbox
 * events and timeline.
 */
namespace Elveto.Fuse.Domain.Approvals;

public enum FuseApprovalDecisionAction
{
    Approve,
    Reject,
    Claim,
    ReleaseClaim,
    Defer,
    HoldForReview,
    RequestChanges
}

public sealed record FuseApprovalDecisionRequest(
    string ActorUid,
    string ActorDisplayName,
    string Surface,
    string? Rationale,
    string? EvidenceRef = null,
    string? ProviderRevision = null);

public sealed record FuseApprovalDecisionRecord(
    string DecisionUid,
    string ApprovalRequestUid,
    FuseApprovalDecisionAction Action,
    string ActorUid,
    string ActorDisplayName,
    string Surface,
    string? Rationale,
    string? EvidenceRef,
    string? ProviderRevision,
    DateTime DecidedUtc);

/// <summary>
/// Action and Outcome are free strings here, not the decision enum, so audit rows can record events
/// that are not decisions.
/// </summary>
public sealed record FuseApprovalAuditRecord(
    long Id,
    string EventUid,
    string ApprovalRequestUid,
    string ActorUid,
    string Surface,
    string Action,
    string Outcome,
    string? Rationale,
    string? EvidenceRef,
    string CorrelationUid,
    string? TraceId,
    DateTime OccurredUtc);

public sealed record FuseApprovalTimelineItemRecord(
    string EventUid,
    string Surface,
    string Action,
    string Outcome,
    string ActorUid,
    string? Rationale,
    string? EvidenceRef,
    string CorrelationUid,
    DateTime OccurredUtc);

public sealed record FuseApprovalRequestDetailRecord(
    FuseApprovalRequestRecord Request,
    FuseApprovalQueueItemRecord QueueItem,
    IReadOnlyList<FuseApprovalDecisionRecord> Decisions,
    IReadOnlyList<FuseApprovalAuditRecord> Audit,
    IReadOnlyList<FuseApprovalLeaseRecord> Leases,
    IReadOnlyList<FuseIntegrationOutboxEventRecord> OutboxEvents,
    IReadOnlyList<FuseApprovalTimelineItemRecord> Timeline);
