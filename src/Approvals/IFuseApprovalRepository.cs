/*
 * Persistence contract for approval requests and the records around them: decisions, leases, audit
 * entries, integration outbox and inbox events, provider registrations, tenant bindings, tenant
 * operator policies, notification attempts and mobile push device registrations.
 * CreateRequestAsync, DecideAsync and RedeemLeaseAsync change state, and each also takes an audit
 * record and an outbox event, so callers build both before the call. Lookups and mark-style
 * updates return nullable results that callers must check.
 */
namespace Elveto.Fuse.Modules.Approvals;

using Elveto.Fuse.Domain.Approvals;

public interface IFuseApprovalRepository
{
    /// <summary>
    /// The request, its audit entry and its outbox event are passed in together, so all three must
    /// be built before the call.
    /// </summary>
    Task<FuseApprovalRequestRecord> CreateRequestAsync(
        FuseApprovalRequestRecord request,
        FuseApprovalAuditRecord audit,
        FuseIntegrationOutboxEventRecord outboxEvent,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A null status applies no status filter, and take defaults to 50.
    /// </summary>
    Task<IReadOnlyList<FuseApprovalRequestRecord>> ListRequestsAsync(
        FuseApprovalRequestStatus? status = null,
        int take = 50,
        CancellationToken cancellationToken = default);

    Task<FuseApprovalRequestRecord?> FindRequestAsync(
        string approvalRequestUid,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Records a decision that moves the request to targetStatus and passes an audit entry, an
    /// outbox event and a lease along with it. The result is nullable, so callers must handle
    /// getting no request back.
    /// </summary>
    Task<FuseApprovalRequestRecord?> DecideAsync(
        string approvalRequestUid,
        FuseApprovalDecisionRecord decision,
        FuseApprovalRequestStatus targetStatus,
        FuseApprovalAuditRecord audit,
        FuseIntegrationOutboxEventRecord outboxEvent,
        FuseApprovalLeaseRecord lease,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FuseApprovalDecisionRecord>> ListDecisionsAsync(
        string approvalRequestUid,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FuseApprovalLeaseRecord>> ListLeasesAsync(
        string approvalRequestUid,
        CancellationToken cancellationToken = default);

    Task<FuseApprovalLeaseRecord?> FindLeaseAsync(
        string leaseUid,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Redeems a lease by uid, with its own audit entry and outbox event. The result is nullable.
    /// </summary>
    Task<FuseApprovalLeaseRecord?> RedeemLeaseAsync(
        string leaseUid,
        FuseApprovalAuditRecord audit,
        FuseIntegrationOutboxEventRecord outboxEvent,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FuseApprovalAuditRecord>> ListAuditAsync(
        string approvalRequestUid,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The aggregate filter is optional.
    /// </summary>
    Task<IReadOnlyList<FuseIntegrationOutboxEventRecord>> ListOutboxEventsAsync(
        string? aggregateUid = null,
        CancellationToken cancellationToken = default);

    Task<FuseProviderRegistrationRecord> RegisterProviderAsync(
        FuseProviderRegistrationRecord provider,
        CancellationToken cancellationToken = default);

    Task<FuseTenantProviderBindingRecord> CreateTenantProviderBindingAsync(
        FuseTenantProviderBindingRecord binding,
        CancellationToken cancellationToken = default);

    Task<FuseTenantOperatorPolicyRecord?> FindTenantOperatorPolicyAsync(
        string tenantUid,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Write path that pairs with FindTenantOperatorPolicyAsync and takes the whole policy record.
    /// </summary>
    Task<FuseTenantOperatorPolicyRecord> UpsertTenantOperatorPolicyAsync(
        FuseTenantOperatorPolicyRecord policy,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks up a binding by provider key and external installation id, both of which appear on
    /// provider webhook validation results.
    /// </summary>
    Task<FuseTenantProviderBindingRecord?> FindActiveTenantProviderBindingAsync(
        string providerKey,
        string externalInstallationId,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FuseProviderRegistrationRecord>> ListProviderRegistrationsForTenantAsync(
        string tenantUid,
        int take = 100,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Tenant-scoped overload with an optional provider filter and a take that defaults to 100.
    /// </summary>
    Task<IReadOnlyList<FuseTenantProviderBindingRecord>> ListTenantProviderBindingsAsync(
        string tenantUid,
        string? providerKey = null,
        int take = 100,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FuseIntegrationInboxEventRecord>> ListProviderInboxEventsAsync(
        string tenantUid,
        string? providerKey = null,
        string? externalInstallationId = null,
        int take = 100,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FuseProviderInboxLastEventSummaryRecord>> ListProviderInboxLastEventSummariesAsync(
        string tenantUid,
        int take = 100,
        CancellationToken cancellationToken = default);

    Task<FuseIntegrationInboxEventRecord> RecordInboxEventAsync(
        FuseIntegrationInboxEventRecord inboxEvent,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The key corresponds to the IdempotencyKey carried by provider validation results. The result
    /// is null when there is no match.
    /// </summary>
    Task<FuseIntegrationInboxEventRecord?> FindInboxEventByIdempotencyKeyAsync(
        string idempotencyKey,
        CancellationToken cancellationToken = default);

    Task<FuseIntegrationInboxEventRecord?> MarkInboxEventProcessedAsync(
        string inboxUid,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<FuseProviderRegistrationRecord>> ListProviderRegistrationsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Overload with no tenant and no take limit. Name the arguments when passing a single string
    /// so the intended overload is clear.
    /// </summary>
    Task<IReadOnlyList<FuseTenantProviderBindingRecord>> ListTenantProviderBindingsAsync(
        string? providerKey = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists inbox events across tenants, with a larger default take of 250.
    /// </summary>
    Task<IReadOnlyList<FuseIntegrationInboxEventRecord>> ListInboxEventsAsync(
        string? providerKey = null,
        int take = 250,
        CancellationToken cancellationToken = default);

    Task<FuseApprovalNotificationAttemptRecord> RecordNotificationAttemptAsync(
        FuseApprovalNotificationAttemptRecord attempt,
        CancellationToken cancellationToken = default);

    Task<FuseApprovalNotificationAttemptRecord?> FindNotificationAttemptByIdempotencyKeyAsync(
        string idempotencyKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Every filter is optional, and take defaults to 100.
    /// </summary>
    Task<IReadOnlyList<FuseApprovalNotificationAttemptRecord>> ListNotificationAttemptsAsync(
        string? approvalRequestUid = null,
        string? tenantUid = null,
        FuseApprovalNotificationAttemptStatus? status = null,
        int take = 100,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks the attempt as sent at the given UTC time, with an optional trace id. The result is
    /// nullable.
    /// </summary>
    Task<FuseApprovalNotificationAttemptRecord?> MarkNotificationAttemptSentAsync(
        string notificationAttemptUid,
        DateTime sentUtc,
        string? traceId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks the attempt as failed with an error message, an optional next attempt time and a
    /// deadLetter flag that defaults to false.
    /// </summary>
    Task<FuseApprovalNotificationAttemptRecord?> MarkNotificationAttemptFailedAsync(
        string notificationAttemptUid,
        string error,
        DateTime? nextAttemptUtc = null,
        bool deadLetter = false,
        CancellationToken cancellationToken = default);

    Task<FuseMobilePushDeviceRegistrationRecord> UpsertMobilePushDeviceRegistrationAsync(
        FuseMobilePushDeviceRegistrationRecord registration,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// includeDisabled defaults to false, operatorUid is optional and take defaults to 100.
    /// </summary>
    Task<IReadOnlyList<FuseMobilePushDeviceRegistrationRecord>> ListMobilePushDeviceRegistrationsAsync(
        string tenantUid,
        string? operatorUid = null,
        bool includeDisabled = false,
        int take = 100,
        CancellationToken cancellationToken = default);
}
