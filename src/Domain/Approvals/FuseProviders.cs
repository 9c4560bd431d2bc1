/*
 * These are the records that register providers and bind them to tenants. A registration names the
 * provider key, family, adapter type, owner, capability manifest and ingress route. A tenant
 * binding ties a registration to a tenant, environment and external installation, and stores
 * credential and webhook secret reference keys, never values. The remaining records describe
 * tenant operator policy and intake diagnostics per provider, with counts of failure categories.
 */
namespace Elveto.Fuse.Domain.Approvals;

/// <summary>
/// ManifestUid is nullable; the example passes null when it registers a provider.
/// </summary>
public sealed record FuseProviderCapabilityManifestRecord(
    string? ManifestUid,
    string AdapterKey,
    string ProviderFamily);

public sealed record FuseProviderRegistrationRequest(
    string ProviderKey,
    string ProviderFamily,
    string AdapterType,
    string Owner,
    FuseProviderCapabilityManifestRecord CapabilityManifest,
    string IngressRouteKey,
    string OperationalNotes);

public sealed record FuseProviderRegistrationRecord(
    string ProviderRegistrationUid,
    string ProviderKey,
    string ProviderFamily,
    string AdapterType,
    string Owner,
    FuseProviderCapabilityManifestRecord CapabilityManifest,
    bool Enabled,
    string IngressRouteKey,
    string OperationalNotes,
    DateTime CreatedUtc);

/// <summary>
/// The lists of enabled request kinds and directions may be null in the request, but the binding
/// record's lists are not nullable.
/// </summary>
public sealed record FuseTenantProviderBindingRequest(
    string TenantUid,
    string EnvironmentCode,
    string ProviderRegistrationUid,
    string ExternalInstallationId,
    string CredentialReferenceKey,
    string WebhookSecretReferenceKey,
    IReadOnlyList<string>? EnabledRequestKinds,
    IReadOnlyList<string>? EnabledDirections,
    string ApprovedBy);

public sealed record FuseTenantProviderBindingRecord(
    string TenantProviderBindingUid,
    string TenantUid,
    string EnvironmentCode,
    string ProviderRegistrationUid,
    string ExternalInstallationId,
    string CredentialReferenceKey,
    string WebhookSecretReferenceKey,
    IReadOnlyList<string> EnabledRequestKinds,
    IReadOnlyList<string> EnabledDirections,
    string Status,
    string ApprovedBy,
    DateTime CreatedUtc,
    DateTime? LastReviewedUtc,
    DateTime? LastRotatedUtc);

/// <summary>
/// The per-surface Allow flags stand beside the EnabledApprovalSurfaces list, and watch approval
/// has its own flag and mode string.
/// </summary>
public sealed record FuseTenantOperatorPolicyRecord(
    string TenantUid,
    int CachedSessionMaxAgeHours,
    bool AllowEmailApproval,
    bool AllowMobileApproval,
    bool AllowDesktopApproval,
    bool AllowWebApproval,
    IReadOnlyList<string> EnabledApprovalSurfaces,
    bool AllowWatchApproval,
    string WatchApprovalMode,
    string Source,
    DateTime EffectiveUtc);

public enum FuseWebhookIntakeStatus
{
    Planned,
    Configured,
    Verified,
    RequiresSignatureRotation
}

/// <summary>
/// This posture says whether a binding's reference keys are current, due for review, due for
/// rotation, or missing.
/// </summary>
public enum FuseBindingReferencePosture
{
    Current,
    ReviewDue,
    RotationDue,
    MissingReference
}

public sealed record FuseProviderIntakeLastInboxEventRecord(
    string InboxUid,
    string ExternalEventId,
    string RequestPath,
    bool SignatureVerified,
    FuseIntegrationEventStatus Status,
    DateTime ReceivedUtc,
    DateTime? ProcessedUtc,
    string CorrelationUid,
    string? LastError,
    int AttemptCount);

/// <summary>
/// This record joins a provider's webhook intake status and paths with its binding's references and
/// review dates; LastInboxEvent is null when there is none.
/// </summary>
public sealed record FuseProviderIntakeProviderRecord(
    string ProviderKey,
    string ProviderFamily,
    FuseWebhookIntakeStatus WebhookIntakeStatus,
    string IngressPath,
    string WebsocketPath,
    FuseBindingReferencePosture BindingReferencePosture,
    string TenantProviderBindingUid,
    string TenantUid,
    string EnvironmentCode,
    string ExternalInstallationId,
    string CredentialReferenceKey,
    string WebhookSecretReferenceKey,
    string BindingStatus,
    DateTime? LastReviewedUtc,
    DateTime? LastRotatedUtc,
    FuseProviderIntakeLastInboxEventRecord? LastInboxEvent);

/// <summary>
/// Each category counts failures for one provider, keeps one sample reason and suggests a next
/// action.
/// </summary>
public sealed record FuseProviderIntakeFailureCategoryRecord(
    string CategoryCode,
    string Label,
    string ProviderKey,
    int Count,
    DateTime? LastOccurredUtc,
    string SampleReason,
    string NextAction);

public sealed record FuseProviderIntakeDiagnosticsRecord(
    DateTime GeneratedAtUtc,
    IReadOnlyList<FuseProviderIntakeProviderRecord> Providers,
    IReadOnlyList<FuseProviderIntakeFailureCategoryRecord> FailureCategories);
