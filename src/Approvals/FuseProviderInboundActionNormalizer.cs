/*
 * Declares the immutable results of normalizing an inbound provider action: a validity flag with
 * failure code and reason, the approval decision and identity fields, and a stale-state assessment
 * holding expected, actual and changed fields.
 */
using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals;

public sealed record FuseProviderStaleStateAssessment(
    bool IsStale,
    IReadOnlyDictionary<string, string> ExpectedFields,
    IReadOnlyDictionary<string, string> ActualFields,
    IReadOnlyList<string> ChangedFields);

/// <summary>
/// StaleState is the one non-nullable member, so every result, including an invalid one, must carry
/// an assessment.
/// </summary>
public sealed record FuseProviderInboundActionNormalizationResult(
    bool IsValid,
    FuseApprovalDecisionAction? Action,
    string? FailureCode,
    string? FailureReason,
    string? ApprovalRequestUid,
    string? TenantUid,
    string? ActorUid,
    string? ActorDisplayName,
    string? Surface,
    string? Rationale,
    string? IdempotencyKey,
    string? ExternalEventId,
    string? ExternalInstallationId,
    string? ProviderRevision,
    FuseProviderStaleStateAssessment StaleState);
