/*
 * These are the records of a preview of a tenant's evidence package. The preview holds the filters
 * used (date range, product, environment, kind and status), counts by area, status count maps,
 * per-source summaries, notes and sample approval request uids.
 */
namespace Elveto.Fuse.Domain.Approvals;

/// <summary>
/// Each source summary names a route to its details and a posture string.
/// </summary>
public sealed record FuseEvidenceSourceSummaryRecord(
    string SourceCode,
    string DisplayName,
    int Count,
    string DetailRoute,
    string Posture,
    string Description);

public sealed record FuseTenantEvidencePackagePreviewRecord(
    string TenantUid,
    DateTime GeneratedUtc,
    DateTime? FromUtc,
    DateTime? ToUtc,
    string? ProductCode,
    string? EnvironmentCode,
    string? RequestKind,
    FuseApprovalRequestStatus? Status,
    int ApprovalRequestCount,
    int ActiveApprovalCount,
    int ExpiredApprovalCount,
    int ProviderRegistrationCount,
    int TenantProviderBindingCount,
    int MobilePushRegistrationCount,
    int NotificationAttemptCount,
    IReadOnlyDictionary<string, int> ApprovalStatusCounts,
    IReadOnlyDictionary<string, int> NotificationStatusCounts,
    IReadOnlyList<FuseEvidenceSourceSummaryRecord> EvidenceSources,
    IReadOnlyList<string> Notes,
    IReadOnlyList<string> SampleApprovalRequestUids);
