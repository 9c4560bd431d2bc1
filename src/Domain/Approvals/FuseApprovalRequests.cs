/*
 * These are the records of an approval request's life. A create request names tenant, product,
 * environment, kind, risk and requester, and the stored record adds a status, timestamps, a
 * correlation uid and metadata JSON. Descriptors and policy records judge a create request.
 * Distribution plans list the approver targets, queue items add dwell and expiry figures, and the
 * health record summarizes a queue.
 */
namespace Elveto.Fuse.Domain.Approvals;

/// <summary>
/// Pending is the first member, value 0, so a default status reads as Pending.
/// </summary>
public enum FuseApprovalRequestStatus
{
    Pending,
    Distributed,
    Claimed,
    Approved,
    Rejected,
    Deferred,
    HeldForReview,
    ChangesRequested,
    Expired
}

/// <summary>
/// The underlying values rise with risk: Low is 0, Medium 1 and High 2.
/// </summary>
public enum FuseApprovalRiskLevel
{
    Low,
    Medium,
    High
}

public sealed record FuseRequesterIdentity(string SubjectUid, string DisplayName);

/// <summary>
/// A kind of request a host offers; risk levels and decision actions outside these lists are
/// refused for the kind.
/// </summary>
public sealed record FuseApprovalRequestDescriptor(
    string Kind,
    string DisplayName,
    IReadOnlyList<FuseApprovalRiskLevel> RiskLevels,
    IReadOnlyList<FuseApprovalDecisionAction> AllowedActions,
    string DefaultDistribution,
    string? ExternalStateAdapter = null,
    IReadOnlyList<string>? RequiredEvidence = null,
    IReadOnlyList<string>? StaleWhen = null,
    string? WatchPolicy = null);

/// <summary>
/// RequestedScope, ExpiresUtc and CorrelationUid are optional here; the stored record has a
/// non-null RequestedScope and CorrelationUid.
/// </summary>
public sealed record FuseApprovalRequestCreateRequest(
    string TenantUid,
    string ProductCode,
    string EnvironmentCode,
    string RequestKind,
    FuseApprovalRiskLevel RiskLevel,
    FuseRequesterIdentity Requester,
    string SubjectType,
    string SubjectUid,
    string Reason,
    IReadOnlyDictionary<string, string>? RequestedScope = null,
    DateTime? ExpiresUtc = null,
    string? CorrelationUid = null);

public sealed record FuseApprovalRequestRecord(
    string ApprovalRequestUid,
    string TenantUid,
    string ProductCode,
    string EnvironmentCode,
    string RequestKind,
    FuseApprovalRiskLevel RiskLevel,
    FuseRequesterIdentity Requester,
    string SubjectType,
    string SubjectUid,
    string Reason,
    FuseApprovalRequestStatus Status,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    DateTime? ExpiresUtc,
    string CorrelationUid,
    IReadOnlyDictionary<string, string> RequestedScope,
    string MetadataJson);

public sealed record FuseApprovalPolicyEvaluationContext(
    FuseApprovalRequestCreateRequest Request,
    FuseApprovalRequestDescriptor Descriptor);

public sealed record FuseApprovalPolicyEvaluationRecord(bool Allowed, string? Reason, string PolicyCode);

public sealed record FuseApproverTargetRecord(
    string TargetUid,
    string DisplayName,
    string ResolutionKind,
    int Sequence,
    bool IsRequired);

/// <summary>
/// RequiredApprovalCount and FirstDecisionWins sit beside the ordered approver list; each target
/// carries a Sequence and an IsRequired flag.
/// </summary>
public sealed record FuseApprovalDistributionPlanRecord(
    string Strategy,
    string Mode,
    bool IsParallel,
    bool FirstDecisionWins,
    int RequiredApprovalCount,
    int? ClaimTimeoutSeconds,
    IReadOnlyList<FuseApproverTargetRecord> Approvers);

/// <summary>
/// SecondsUntilExpiry is nullable, in step with the nullable ExpiresUtc.
/// </summary>
public sealed record FuseApprovalQueueItemRecord(
    string ApprovalRequestUid,
    string TenantUid,
    string ProductCode,
    string EnvironmentCode,
    string RequestKind,
    FuseApprovalRiskLevel RiskLevel,
    FuseRequesterIdentity Requester,
    string SubjectType,
    string SubjectUid,
    FuseApprovalRequestStatus Status,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    DateTime? ExpiresUtc,
    int DwellSeconds,
    int? SecondsUntilExpiry,
    bool IsExpired,
    string CorrelationUid);

public sealed record FuseApprovalQueueHealthRecord(
    DateTime GeneratedUtc,
    int TotalCount,
    int ActiveCount,
    int PendingCount,
    int ClaimedCount,
    int BreachingSoonCount,
    int ActiveExpiredCount,
    int ExpiredStatusCount,
    int? MaxDwellSeconds,
    IReadOnlyDictionary<string, int> StatusCounts,
    IReadOnlyList<FuseApprovalQueueItemRecord> AttentionItems);

/// <summary>
/// The surface code stored on decisions, audit rows and outbox events.
/// </summary>
public static class FuseApprovalSurfaceCodes
{
    /// <summary>
    /// Trims and then lowercases with invariant culture, so " Web " becomes "web". A null surface
    /// throws NullReferenceException.
    /// </summary>
    public static string Normalize(string surface) => surface.Trim().ToLowerInvariant();
}
