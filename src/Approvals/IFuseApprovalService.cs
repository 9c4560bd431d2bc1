/*
 * Declares the approvals module's async contract for request-kind descriptors, tenant operator
 * policies, approval requests and their decisions, leases, provider registrations and bindings,
 * inbox and outbox events, notification attempts, mobile push devices and evidence previews. Every
 * member returns a Task and accepts an optional CancellationToken. The seven decision actions,
 * ApproveAsync through RequestChangesAsync, share one shape: a request uid plus a
 * FuseApprovalDecisionRequest, returning a FuseApprovalRequestRecord. Members with a take argument
 * default it to 50 for pending and queue lists, to 100 for provider, inbox, notification and
 * device lists, and to 250 for queue health, intake diagnostics and evidence previews.
 */
using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals;

public interface IFuseApprovalService
{
    Task<IReadOnlyList<FuseApprovalRequestDescriptor>> ListRequestKindDescriptorsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The policy is looked up by tenant uid, and the return type is not nullable, so a null result
    /// is not part of this contract.
    /// </summary>
    Task<FuseTenantOperatorPolicyRecord> GetTenantOperatorPolicyAsync(string tenantUid, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a whole policy record rather than a tenant uid plus changes, and returns a policy
    /// record of the same type.
    /// </summary>
    Task<FuseTenantOperatorPolicyRecord> UpsertTenantOperatorPolicyAsync(FuseTenantOperatorPolicyRecord policy, CancellationToken cancellationToken = default);
    Task<FuseApprovalRequestRecord> CreateApprovalRequestAsync(FuseApprovalRequestCreateRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FuseApprovalRequestRecord>> ListPendingApprovalsAsync(int take = 50, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns queue item records rather than plain request records; status, tenantUid and
    /// approverUid are nullable and default to null.
    /// </summary>
    Task<IReadOnlyList<FuseApprovalQueueItemRecord>> ListApprovalQueueAsync(FuseApprovalRequestStatus? status = null, int take = 50, string? tenantUid = null, string? approverUid = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The default breachingSoonSeconds of 900 equals 15 minutes, and take defaults to 250, five
    /// times the queue listing default of 50.
    /// </summary>
    Task<FuseApprovalQueueHealthRecord> GetApprovalQueueHealthAsync(int take = 250, int breachingSoonSeconds = 900, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a detail record, a different type from the one GetApprovalRequestAsync returns for
    /// the same approval request uid.
    /// </summary>
    Task<FuseApprovalRequestDetailRecord> GetApprovalRequestDetailAsync(string approvalRequestUid, CancellationToken cancellationToken = default);
    Task<FuseApprovalRequestRecord> GetApprovalRequestAsync(string approvalRequestUid, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FuseApprovalDecisionRecord>> ListDecisionsAsync(string approvalRequestUid, CancellationToken cancellationToken = default);
    /// <summary>
    /// Approve, reject, claim, release-claim, defer, hold and request-changes all take the same
    /// FuseApprovalDecisionRequest type, so a caller builds one request shape whatever the action.
    /// </summary>
    Task<FuseApprovalRequestRecord> ApproveAsync(string approvalRequestUid, FuseApprovalDecisionRequest request, CancellationToken cancellationToken = default);
    Task<FuseApprovalRequestRecord> RejectAsync(string approvalRequestUid, FuseApprovalDecisionRequest request, CancellationToken cancellationToken = default);
    Task<FuseApprovalRequestRecord> ClaimAsync(string approvalRequestUid, FuseApprovalDecisionRequest request, CancellationToken cancellationToken = default);
    Task<FuseApprovalRequestRecord> ReleaseClaimAsync(string approvalRequestUid, FuseApprovalDecisionRequest request, CancellationToken cancellationToken = default);
    Task<FuseApprovalRequestRecord> DeferAsync(string approvalRequestUid, FuseApprovalDecisionRequest request, CancellationToken cancellationToken = default);
    Task<FuseApprovalRequestRecord> HoldForReviewAsync(string approvalRequestUid, FuseApprovalDecisionRequest request, CancellationToken cancellationToken = default);
    Task<FuseApprovalRequestRecord> RequestChangesAsync(string approvalRequestUid, FuseApprovalDecisionRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FuseApprovalLeaseRecord>> ListLeasesAsync(string approvalRequestUid, CancellationToken cancellationToken = default);
    Task<FuseApprovalLeaseRedemptionRecord> RedeemLeaseAsync(string leaseUid, FuseApprovalLeaseRedemptionRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Uses the same request type as IElvetoSecretValueReleaseService.ReleaseValueAsync and the
    /// same result type as IFuseSecretReleaseAdapter.ReleaseAsync.
    /// </summary>
    Task<FuseSecretReleaseRedemptionRecord> ReleaseSecretLeaseAsync(string leaseUid, FuseSecretReleaseRedemptionRequest request, CancellationToken cancellationToken = default);
    Task<FuseProviderRegistrationRecord> RegisterProviderAsync(FuseProviderRegistrationRequest request, CancellationToken cancellationToken = default);
    Task<FuseTenantProviderBindingRecord> CreateTenantProviderBindingAsync(FuseTenantProviderBindingRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Looks a binding up by provider key and external installation id, the id that
    /// IFuseProviderWebhookValidator.ExtractExternalInstallationId can supply; the result type is
    /// the one IFuseProviderWebhookSecretResolver takes.
    /// </summary>
    Task<FuseTenantProviderBindingRecord> ResolveActiveTenantProviderBindingAsync(string providerKey, string externalInstallationId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FuseProviderRegistrationRecord>> ListProviderRegistrationsForTenantAsync(string tenantUid, int take = 100, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FuseTenantProviderBindingRecord>> ListTenantProviderBindingsAsync(string tenantUid, string? providerKey = null, int take = 100, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FuseIntegrationInboxEventRecord>> ListProviderInboxEventsAsync(string tenantUid, string? providerKey = null, string? externalInstallationId = null, int take = 100, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FuseProviderInboxLastEventSummaryRecord>> ListProviderInboxLastEventSummariesAsync(string tenantUid, int take = 100, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the same inbox event record type as
    /// IFuseProviderWebhookIntakeService.ProcessWebhookAsync.
    /// </summary>
    Task<FuseIntegrationInboxEventRecord> ProcessInboxDecisionActionAsync(FuseIntegrationInboxEventRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FuseApprovalAuditRecord>> ListAuditAsync(string approvalRequestUid, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FuseIntegrationOutboxEventRecord>> ListOutboxEventsAsync(string? aggregateUid = null, CancellationToken cancellationToken = default);
    Task<FuseProviderIntakeDiagnosticsRecord> GetProviderIntakeDiagnosticsAsync(int inboxTake = 250, CancellationToken cancellationToken = default);
    Task<FuseApprovalNotificationAttemptRecord> QueueNotificationAttemptAsync(FuseApprovalNotificationAttemptRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FuseApprovalNotificationAttemptRecord>> ListNotificationAttemptsAsync(string? approvalRequestUid = null, string? tenantUid = null, FuseApprovalNotificationAttemptStatus? status = null, int take = 100, CancellationToken cancellationToken = default);
    Task<FuseApprovalNotificationAttemptRecord> MarkNotificationAttemptSentAsync(string notificationAttemptUid, string? traceId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// A failure needs an error text; nextAttemptUtc is optional and deadLetter defaults to false,
    /// so it is true only when the caller passes it.
    /// </summary>
    Task<FuseApprovalNotificationAttemptRecord> MarkNotificationAttemptFailedAsync(string notificationAttemptUid, string error, DateTime? nextAttemptUtc = null, bool deadLetter = false, CancellationToken cancellationToken = default);
    Task<FuseMobilePushDeviceRegistrationRecord> RegisterMobilePushDeviceAsync(FuseMobilePushDeviceRegistrationRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// includeDisabled defaults to false and operatorUid to null, leaving tenantUid as the only
    /// required filter.
    /// </summary>
    Task<IReadOnlyList<FuseMobilePushDeviceRegistrationRecord>> ListMobilePushDeviceRegistrationsAsync(string tenantUid, string? operatorUid = null, bool includeDisabled = false, int take = 100, CancellationToken cancellationToken = default);
    /// <summary>
    /// Every filter after tenantUid is optional, and take defaults to 250.
    /// </summary>
    Task<FuseTenantEvidencePackagePreviewRecord> GetTenantEvidencePackagePreviewAsync(string tenantUid, DateTime? fromUtc = null, DateTime? toUtc = null, string? productCode = null, string? environmentCode = null, string? requestKind = null, FuseApprovalRequestStatus? status = null, int take = 250, CancellationToken cancellationToken = default);
}
