/*
 * Holds approval requests and the records around them (decisions, leases, audit rows, outbox and
 * inbox events, provider registrations, tenant bindings, operator policies, notification attempts
 * and mobile push devices) in in-process collections, as an implementation of
 * IFuseApprovalRepository. Every method takes the single gate lock, reads or changes the
 * collections, and returns an already completed Task, so callers can await it as usual. The
 * cancellation tokens are never consulted. Records are replaced with with-expressions rather than
 * edited in place. Writes that change a request or lease also append an audit row and an outbox
 * event under the same lock, so readers see all of them or none.
 */
using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals;

public sealed class InMemoryFuseApprovalRepository : IFuseApprovalRepository
{
    /// <summary>
    /// The one lock shared by every collection below; holding it across a whole method keeps
    /// multi-collection writes together.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keyed by ApprovalRequestUid without regard to case, so "REQ-1" and "req-1" name the same
    /// request.
    /// </summary>
    private readonly Dictionary<string, FuseApprovalRequestRecord> requests = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<FuseApprovalDecisionRecord> decisions = [];
    private readonly List<FuseApprovalLeaseRecord> leases = [];
    /// <summary>
    /// Audit rows get their Id from nextAuditId when they are added, not from the caller.
    /// </summary>
    private readonly List<FuseApprovalAuditRecord> audit = [];
    private readonly List<FuseIntegrationOutboxEventRecord> outbox = [];
    private readonly List<FuseIntegrationInboxEventRecord> inbox = [];
    private readonly List<FuseApprovalNotificationAttemptRecord> notificationAttempts = [];
    private readonly List<FuseMobilePushDeviceRegistrationRecord> mobilePushDeviceRegistrations = [];
    private readonly List<FuseProviderRegistrationRecord> providers = [];
    private readonly List<FuseTenantProviderBindingRecord> bindings = [];
    /// <summary>
    /// One policy per tenant, keyed by TenantUid without regard to case; an upsert replaces the
    /// whole record.
    /// </summary>
    private readonly Dictionary<string, FuseTenantOperatorPolicyRecord> tenantOperatorPolicies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Next audit Id to hand out; it starts at 1 and rises by one on each audit append, so Id order
    /// is append order.
    /// </summary>
    private long nextAuditId = 1;

    /// <summary>
    /// Stores a new request together with its audit row and outbox event.
    /// </summary>
    public Task<FuseApprovalRequestRecord> CreateRequestAsync(
        FuseApprovalRequestRecord request,
        FuseApprovalAuditRecord auditRecord,
        FuseIntegrationOutboxEventRecord outboxEvent,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            // Dictionary.Add throws on a uid already present, even one differing only in case, and
            // it runs first, so the audit and outbox appends are skipped in that case.
            requests.Add(request.ApprovalRequestUid, request);
            // The caller's Id is overwritten; for example, the third audit row ever added gets Id
            // 3 and the counter moves to 4.
            audit.Add(auditRecord with { Id = nextAuditId++ });
            outbox.Add(outboxEvent);
            return Task.FromResult(request);
        }
    }

    /// <summary>
    /// Returns requests oldest first by CreatedUtc, optionally only those with the given status,
    /// capped at take; a take of zero or less yields an empty list.
    /// </summary>
    public Task<IReadOnlyList<FuseApprovalRequestRecord>> ListRequestsAsync(
        FuseApprovalRequestStatus? status = null,
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            // ToArray runs inside the lock, so the caller gets a snapshot instead of a query that
            // would read the collection later without the lock.
            return Task.FromResult<IReadOnlyList<FuseApprovalRequestRecord>>(requests.Values
                .Where(row => !status.HasValue || row.Status == status.Value)
                .OrderBy(row => row.CreatedUtc)
                .Take(take)
                .ToArray());
        }
    }

    /// <summary>
    /// Lookup ignores case; an unknown uid returns null.
    /// </summary>
    public Task<FuseApprovalRequestRecord?> FindRequestAsync(string approvalRequestUid, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            requests.TryGetValue(approvalRequestUid, out var row);
            return Task.FromResult(row);
        }
    }

    /// <summary>
    /// Applies a decision to a request: its status moves to targetStatus, and the decision, audit
    /// row, outbox event and optional lease are recorded in one step.
    /// </summary>
    public Task<FuseApprovalRequestRecord?> DecideAsync(
        string approvalRequestUid,
        FuseApprovalDecisionRecord decision,
        FuseApprovalRequestStatus targetStatus,
        FuseApprovalAuditRecord auditRecord,
        FuseIntegrationOutboxEventRecord outboxEvent,
        FuseApprovalLeaseRecord? lease,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            // An unknown request returns null and records nothing, not even the audit row or the
            // outbox event.
            if (!requests.TryGetValue(approvalRequestUid, out var current))
                return Task.FromResult<FuseApprovalRequestRecord?>(null);

            // Only Status and UpdatedUtc change, and UpdatedUtc comes from the decision's
            // DecidedUtc rather than the clock; the current status is not checked against
            // targetStatus.
            var updated = current with { Status = targetStatus, UpdatedUtc = decision.DecidedUtc };
            requests[approvalRequestUid] = updated;
            decisions.Add(decision);
            audit.Add(auditRecord with { Id = nextAuditId++ });
            outbox.Add(outboxEvent);
            // A decision may carry no lease; only a non-null lease is stored.
            if (lease is not null)
                leases.Add(lease);

            return Task.FromResult<FuseApprovalRequestRecord?>(updated);
        }
    }

    /// <summary>
    /// Decisions for one request in the order they were recorded, matched without regard to case.
    /// </summary>
    public Task<IReadOnlyList<FuseApprovalDecisionRecord>> ListDecisionsAsync(
        string approvalRequestUid,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            return Task.FromResult<IReadOnlyList<FuseApprovalDecisionRecord>>(decisions
                .Where(row => row.ApprovalRequestUid.Equals(approvalRequestUid, StringComparison.OrdinalIgnoreCase))
                .ToArray());
        }
    }

    /// <summary>
    /// Leases issued for one request in the order they were stored.
    /// </summary>
    public Task<IReadOnlyList<FuseApprovalLeaseRecord>> ListLeasesAsync(
        string approvalRequestUid,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            return Task.FromResult<IReadOnlyList<FuseApprovalLeaseRecord>>(leases
                .Where(row => row.ApprovalRequestUid.Equals(approvalRequestUid, StringComparison.OrdinalIgnoreCase))
                .ToArray());
        }
    }

    /// <summary>
    /// The first lease whose LeaseUid matches without regard to case, or null.
    /// </summary>
    public Task<FuseApprovalLeaseRecord?> FindLeaseAsync(string leaseUid, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            return Task.FromResult(leases.FirstOrDefault(row => row.LeaseUid.Equals(leaseUid, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// Counts one use of a lease and records its audit row and outbox event, returning the updated
    /// lease or null when no lease matches.
    /// </summary>
    public Task<FuseApprovalLeaseRecord?> RedeemLeaseAsync(
        string leaseUid,
        FuseApprovalAuditRecord auditRecord,
        FuseIntegrationOutboxEventRecord outboxEvent,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            var index = leases.FindIndex(row => row.LeaseUid.Equals(leaseUid, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return Task.FromResult<FuseApprovalLeaseRecord?>(null);

            // UseCount is only incremented here; nothing in this method compares it with a limit
            // or checks an expiry.
            var updated = leases[index] with { UseCount = leases[index].UseCount + 1 };
            leases[index] = updated;
            audit.Add(auditRecord with { Id = nextAuditId++ });
            outbox.Add(outboxEvent);
            return Task.FromResult<FuseApprovalLeaseRecord?>(updated);
        }
    }

    /// <summary>
    /// Audit rows for a request in Id order, which is the order they were appended.
    /// </summary>
    public Task<IReadOnlyList<FuseApprovalAuditRecord>> ListAuditAsync(
        string approvalRequestUid,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            // A blank approvalRequestUid returns the whole audit, as the outbox list does.
            return Task.FromResult<IReadOnlyList<FuseApprovalAuditRecord>>(audit
                .Where(row => string.IsNullOrWhiteSpace(approvalRequestUid) || row.ApprovalRequestUid.Equals(approvalRequestUid, StringComparison.OrdinalIgnoreCase))
                .OrderBy(row => row.Id)
                .ToArray());
        }
    }

    /// <summary>
    /// Outbox events in the order they were appended; a null or blank aggregateUid returns them
    /// all.
    /// </summary>
    public Task<IReadOnlyList<FuseIntegrationOutboxEventRecord>> ListOutboxEventsAsync(
        string? aggregateUid = null,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            return Task.FromResult<IReadOnlyList<FuseIntegrationOutboxEventRecord>>(outbox
                .Where(row => string.IsNullOrWhiteSpace(aggregateUid) || row.AggregateUid.Equals(aggregateUid, StringComparison.OrdinalIgnoreCase))
                .ToArray());
        }
    }

    /// <summary>
    /// Appends the registration without checking for an existing one with the same key or uid.
    /// </summary>
    public Task<FuseProviderRegistrationRecord> RegisterProviderAsync(FuseProviderRegistrationRecord provider, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            providers.Add(provider);
            return Task.FromResult(provider);
        }
    }

    /// <summary>
    /// Appends the binding without checking for duplicates.
    /// </summary>
    public Task<FuseTenantProviderBindingRecord> CreateTenantProviderBindingAsync(FuseTenantProviderBindingRecord binding, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            bindings.Add(binding);
            return Task.FromResult(binding);
        }
    }

    /// <summary>
    /// Returns null when the tenant has no policy.
    /// </summary>
    public Task<FuseTenantOperatorPolicyRecord?> FindTenantOperatorPolicyAsync(string tenantUid, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            tenantOperatorPolicies.TryGetValue(tenantUid, out var policy);
            return Task.FromResult(policy);
        }
    }

    public Task<FuseTenantOperatorPolicyRecord> UpsertTenantOperatorPolicyAsync(
        FuseTenantOperatorPolicyRecord policy,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            tenantOperatorPolicies[policy.TenantUid] = policy;
            return Task.FromResult(policy);
        }
    }

    /// <summary>
    /// Resolves an inbound provider call to a tenant binding: the provider must be enabled and the
    /// binding must be "active" and carry the given installation id.
    /// </summary>
    public Task<FuseTenantProviderBindingRecord?> FindActiveTenantProviderBindingAsync(string providerKey, string externalInstallationId, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            // Only the first enabled provider with the key is used, so a binding under a second
            // enabled provider with the same key is not found.
            var provider = providers.FirstOrDefault(row => row.ProviderKey.Equals(providerKey, StringComparison.OrdinalIgnoreCase) && row.Enabled);
            if (provider is null)
                return Task.FromResult<FuseTenantProviderBindingRecord?>(null);

            // The status check is a plain string match on "active" without regard to case.
            return Task.FromResult(bindings.FirstOrDefault(row =>
                row.ProviderRegistrationUid.Equals(provider.ProviderRegistrationUid, StringComparison.OrdinalIgnoreCase)
                && row.ExternalInstallationId.Equals(externalInstallationId, StringComparison.OrdinalIgnoreCase)
                && row.Status.Equals("active", StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// Enabled providers the tenant is bound to, newest registration first, each listed once.
    /// </summary>
    public Task<IReadOnlyList<FuseProviderRegistrationRecord>> ListProviderRegistrationsForTenantAsync(
        string tenantUid,
        int take = 100,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            // The join yields one row per binding, so two bindings to provider P1 and one to P2
            // give three rows, which DistinctBy reduces to P1 and P2 before take is applied.
            return Task.FromResult<IReadOnlyList<FuseProviderRegistrationRecord>>(bindings
                .Where(row => row.TenantUid.Equals(tenantUid, StringComparison.OrdinalIgnoreCase))
                .Join(providers,
                    binding => binding.ProviderRegistrationUid,
                    provider => provider.ProviderRegistrationUid,
                    (binding, provider) => new { binding, provider },
                    StringComparer.OrdinalIgnoreCase)
                .Where(row => row.provider.Enabled)
                .OrderByDescending(row => row.provider.CreatedUtc)
                .Select(row => row.provider)
                .DistinctBy(row => row.ProviderRegistrationUid)
                .Take(take)
                .ToArray());
        }
    }

    /// <summary>
    /// Bindings of one tenant, newest first, optionally limited to the provider with the given key.
    /// </summary>
    public Task<IReadOnlyList<FuseTenantProviderBindingRecord>> ListTenantProviderBindingsAsync(
        string tenantUid,
        string? providerKey = null,
        int take = 100,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            // Only the first provider with the key is used, enabled or not, and the key is not
            // trimmed here.
            var providerUidFilter = string.IsNullOrWhiteSpace(providerKey)
                ? null
                : providers.FirstOrDefault(row => row.ProviderKey.Equals(providerKey, StringComparison.OrdinalIgnoreCase))?.ProviderRegistrationUid;
            var filtered = bindings.Where(row => row.TenantUid.Equals(tenantUid, StringComparison.OrdinalIgnoreCase));
            if (providerUidFilter is not null)
            {
                filtered = filtered.Where(row => row.ProviderRegistrationUid.Equals(providerUidFilter, StringComparison.OrdinalIgnoreCase));
            }
            else if (!string.IsNullOrWhiteSpace(providerKey))
            {
                filtered = Array.Empty<FuseTenantProviderBindingRecord>();
            }

            return Task.FromResult<IReadOnlyList<FuseTenantProviderBindingRecord>>(filtered
                .OrderByDescending(row => row.CreatedUtc)
                .Take(take)
                .ToArray());
        }
    }

    /// <summary>
    /// Inbox events resolved to one tenant, newest first; a null or blank provider key or
    /// installation id leaves that filter off.
    /// </summary>
    public Task<IReadOnlyList<FuseIntegrationInboxEventRecord>> ListProviderInboxEventsAsync(
        string tenantUid,
        string? providerKey = null,
        string? externalInstallationId = null,
        int take = 100,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            return Task.FromResult<IReadOnlyList<FuseIntegrationInboxEventRecord>>(
                inbox.Where(row => row.ResolvedTenantUid.Equals(tenantUid, StringComparison.OrdinalIgnoreCase))
                    .Where(row => string.IsNullOrWhiteSpace(providerKey) || row.ProviderKey.Equals(providerKey, StringComparison.OrdinalIgnoreCase))
                    .Where(row => string.IsNullOrWhiteSpace(externalInstallationId) || row.ExternalInstallationId.Equals(externalInstallationId, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(row => row.ReceivedUtc)
                    .Take(take)
                    .ToArray());
        }
    }

    /// <summary>
    /// One summary per provider, installation, binding and tenant combination, built from that
    /// group's newest event plus the group's event count, with the most recently active groups
    /// first.
    /// </summary>
    public Task<IReadOnlyList<FuseProviderInboxLastEventSummaryRecord>> ListProviderInboxLastEventSummariesAsync(
        string tenantUid,
        int take = 100,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            return Task.FromResult<IReadOnlyList<FuseProviderInboxLastEventSummaryRecord>>(
                inbox.Where(row => row.ResolvedTenantUid.Equals(tenantUid, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(row => new
                    {
                        row.ProviderKey,
                        row.ExternalInstallationId,
                        row.TenantProviderBindingUid,
                        row.ResolvedTenantUid
                    })
                    .Select(group =>
                    {
                        // Newest ReceivedUtc wins; when two events share it, the higher InboxUid
                        // is used so the pick does not depend on list order.
                        var lastEvent = group
                            .OrderByDescending(row => row.ReceivedUtc)
                            .ThenByDescending(row => row.InboxUid)
                            .First();
                        return new FuseProviderInboxLastEventSummaryRecord(
                            group.Key.ResolvedTenantUid,
                            group.Key.ProviderKey,
                            group.Key.ExternalInstallationId,
                            group.Key.TenantProviderBindingUid,
                            lastEvent.InboxUid,
                            lastEvent.ExternalEventId,
                            lastEvent.IdempotencyKey,
                            lastEvent.Status,
                            lastEvent.ReceivedUtc,
                            lastEvent.ProcessedUtc,
                            group.Count());
                    })
                    .OrderByDescending(row => row.LastReceivedUtc)
                    .Take(take)
                    .ToArray());
        }
    }

    /// <summary>
    /// Appends without an idempotency check; FindInboxEventByIdempotencyKeyAsync is the lookup for
    /// that.
    /// </summary>
    public Task<FuseIntegrationInboxEventRecord> RecordInboxEventAsync(FuseIntegrationInboxEventRecord inboxEvent, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            inbox.Add(inboxEvent);
            return Task.FromResult(inboxEvent);
        }
    }

    /// <summary>
    /// First inbox event whose key matches without regard to case, or null.
    /// </summary>
    public Task<FuseIntegrationInboxEventRecord?> FindInboxEventByIdempotencyKeyAsync(string idempotencyKey, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            return Task.FromResult(inbox.FirstOrDefault(item => item.IdempotencyKey.Equals(idempotencyKey, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// Marks an inbox event processed, stamping ProcessedUtc from the clock and counting the
    /// attempt.
    /// </summary>
    public Task<FuseIntegrationInboxEventRecord?> MarkInboxEventProcessedAsync(string inboxUid, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            var index = inbox.FindIndex(row => row.InboxUid.Equals(inboxUid, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return Task.FromResult<FuseIntegrationInboxEventRecord?>(null);

            // The current status is not checked, so a second call on the same event raises
            // AttemptCount again and overwrites ProcessedUtc.
            var updated = inbox[index] with
            {
                ProcessedUtc = DateTime.UtcNow,
                Status = FuseIntegrationEventStatus.Processed,
                AttemptCount = inbox[index].AttemptCount + 1
            };
            inbox[index] = updated;
            return Task.FromResult<FuseIntegrationInboxEventRecord?>(updated);
        }
    }

    /// <summary>
    /// All registrations, enabled or not, ordered by key without regard to case.
    /// </summary>
    public Task<IReadOnlyList<FuseProviderRegistrationRecord>> ListProviderRegistrationsAsync(CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            return Task.FromResult<IReadOnlyList<FuseProviderRegistrationRecord>>(providers
                .OrderBy(row => row.ProviderKey, StringComparer.OrdinalIgnoreCase)
                .ToArray());
        }
    }

    /// <summary>
    /// Bindings across all tenants, oldest first; unlike the tenant overload, the key is trimmed
    /// and every provider sharing it is included.
    /// </summary>
    public Task<IReadOnlyList<FuseTenantProviderBindingRecord>> ListTenantProviderBindingsAsync(string? providerKey = null, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            if (string.IsNullOrWhiteSpace(providerKey))
            {
                return Task.FromResult<IReadOnlyList<FuseTenantProviderBindingRecord>>(bindings
                    .OrderBy(row => row.CreatedUtc)
                    .ToArray());
            }

            // A key no provider has yields an empty set and so an empty list.
            var registrationUids = providers
                .Where(row => row.ProviderKey.Equals(providerKey.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(row => row.ProviderRegistrationUid)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            return Task.FromResult<IReadOnlyList<FuseTenantProviderBindingRecord>>(bindings
                .Where(row => registrationUids.Contains(row.ProviderRegistrationUid))
                .OrderBy(row => row.CreatedUtc)
                .ToArray());
        }
    }

    /// <summary>
    /// Inbox events across tenants, newest first, optionally for one provider key.
    /// </summary>
    public Task<IReadOnlyList<FuseIntegrationInboxEventRecord>> ListInboxEventsAsync(
        string? providerKey = null,
        int take = 250,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            IEnumerable<FuseIntegrationInboxEventRecord> filtered = inbox;
            if (!string.IsNullOrWhiteSpace(providerKey))
            {
                filtered = filtered.Where(row => row.ProviderKey.Equals(providerKey.Trim(), StringComparison.OrdinalIgnoreCase));
            }

            return Task.FromResult<IReadOnlyList<FuseIntegrationInboxEventRecord>>(filtered
                .OrderByDescending(row => row.ReceivedUtc)
                .Take(Math.Clamp(take, 1, 500))
                .ToArray());
        }
    }

    /// <summary>
    /// Appends without an idempotency check; FindNotificationAttemptByIdempotencyKeyAsync is the
    /// lookup for that.
    /// </summary>
    public Task<FuseApprovalNotificationAttemptRecord> RecordNotificationAttemptAsync(FuseApprovalNotificationAttemptRecord attempt, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            notificationAttempts.Add(attempt);
            return Task.FromResult(attempt);
        }
    }

    public Task<FuseApprovalNotificationAttemptRecord?> FindNotificationAttemptByIdempotencyKeyAsync(string idempotencyKey, CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            return Task.FromResult(notificationAttempts.FirstOrDefault(item => item.IdempotencyKey.Equals(idempotencyKey, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// Notification attempts oldest first; each filter applies only when given, and the uid filters
    /// are trimmed before comparing.
    /// </summary>
    public Task<IReadOnlyList<FuseApprovalNotificationAttemptRecord>> ListNotificationAttemptsAsync(
        string? approvalRequestUid = null,
        string? tenantUid = null,
        FuseApprovalNotificationAttemptStatus? status = null,
        int take = 100,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            IEnumerable<FuseApprovalNotificationAttemptRecord> filtered = notificationAttempts;
            if (!string.IsNullOrWhiteSpace(approvalRequestUid))
                filtered = filtered.Where(row => row.ApprovalRequestUid.Equals(approvalRequestUid.Trim(), StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(tenantUid))
                filtered = filtered.Where(row => row.TenantUid.Equals(tenantUid.Trim(), StringComparison.OrdinalIgnoreCase));
            if (status is not null)
                filtered = filtered.Where(row => row.Status == status);

            return Task.FromResult<IReadOnlyList<FuseApprovalNotificationAttemptRecord>>(filtered
                .OrderBy(row => row.CreatedUtc)
                .Take(Math.Clamp(take, 1, 500))
                .ToArray());
        }
    }

    /// <summary>
    /// Marks an attempt sent, counting it and clearing any scheduled retry and last error; returns
    /// null for an unknown uid.
    /// </summary>
    public Task<FuseApprovalNotificationAttemptRecord?> MarkNotificationAttemptSentAsync(
        string notificationAttemptUid,
        DateTime sentUtc,
        string? traceId = null,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            var index = notificationAttempts.FindIndex(row => row.NotificationAttemptUid.Equals(notificationAttemptUid, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return Task.FromResult<FuseApprovalNotificationAttemptRecord?>(null);

            var updated = notificationAttempts[index] with
            {
                Status = FuseApprovalNotificationAttemptStatus.Sent,
                SentUtc = sentUtc,
                AttemptCount = notificationAttempts[index].AttemptCount + 1,
                NextAttemptUtc = null,
                LastError = null,
                TraceId = traceId ?? notificationAttempts[index].TraceId
            };
            notificationAttempts[index] = updated;
            return Task.FromResult<FuseApprovalNotificationAttemptRecord?>(updated);
        }
    }

    /// <summary>
    /// Records a failed attempt, counting it and storing the trimmed error; deadLetter chooses
    /// between a retryable failure and a final one.
    /// </summary>
    public Task<FuseApprovalNotificationAttemptRecord?> MarkNotificationAttemptFailedAsync(
        string notificationAttemptUid,
        string error,
        DateTime? nextAttemptUtc = null,
        bool deadLetter = false,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            var index = notificationAttempts.FindIndex(row => row.NotificationAttemptUid.Equals(notificationAttemptUid, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                return Task.FromResult<FuseApprovalNotificationAttemptRecord?>(null);

            var updated = notificationAttempts[index] with
            {
                Status = deadLetter ? FuseApprovalNotificationAttemptStatus.DeadLetter : FuseApprovalNotificationAttemptStatus.Failed,
                AttemptCount = notificationAttempts[index].AttemptCount + 1,
                NextAttemptUtc = deadLetter ? null : nextAttemptUtc,
                LastError = error.Trim(),
                DeadLetterUtc = deadLetter ? DateTime.UtcNow : notificationAttempts[index].DeadLetterUtc
            };
            notificationAttempts[index] = updated;
            return Task.FromResult<FuseApprovalNotificationAttemptRecord?>(updated);
        }
    }

    /// <summary>
    /// Inserts a device registration or replaces the one with the same tenant, operator, device,
    /// platform and environment.
    /// </summary>
    public Task<FuseMobilePushDeviceRegistrationRecord> UpsertMobilePushDeviceRegistrationAsync(
        FuseMobilePushDeviceRegistrationRecord registration,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            // Tenant, operator, device and environment match without regard to case; Platform must
            // be equal.
            var index = mobilePushDeviceRegistrations.FindIndex(row =>
                row.TenantUid.Equals(registration.TenantUid, StringComparison.OrdinalIgnoreCase)
                && row.OperatorUid.Equals(registration.OperatorUid, StringComparison.OrdinalIgnoreCase)
                && row.DeviceUid.Equals(registration.DeviceUid, StringComparison.OrdinalIgnoreCase)
                && row.Platform == registration.Platform
                && row.EnvironmentCode.Equals(registration.EnvironmentCode, StringComparison.OrdinalIgnoreCase));

            if (index < 0)
            {
                mobilePushDeviceRegistrations.Add(registration);
                return Task.FromResult(registration);
            }

            var existing = mobilePushDeviceRegistrations[index];
            // On a match the incoming record replaces every field except RegistrationUid and
            // RegisteredUtc, which keep the first registration's values.
            var updated = registration with
            {
                RegistrationUid = existing.RegistrationUid,
                RegisteredUtc = existing.RegisteredUtc
            };
            mobilePushDeviceRegistrations[index] = updated;
            return Task.FromResult(updated);
        }
    }

    /// <summary>
    /// Device registrations of one tenant, by default only Active ones, optionally for one
    /// operator, whose uid is trimmed while tenantUid is not.
    /// </summary>
    public Task<IReadOnlyList<FuseMobilePushDeviceRegistrationRecord>> ListMobilePushDeviceRegistrationsAsync(
        string tenantUid,
        string? operatorUid = null,
        bool includeDisabled = false,
        int take = 100,
        CancellationToken cancellationToken = default)
    {
        lock (gate)
        {
            IEnumerable<FuseMobilePushDeviceRegistrationRecord> filtered = mobilePushDeviceRegistrations
                .Where(row => row.TenantUid.Equals(tenantUid, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(operatorUid))
            {
                filtered = filtered.Where(row => row.OperatorUid.Equals(operatorUid.Trim(), StringComparison.OrdinalIgnoreCase));
            }
            if (!includeDisabled)
            {
                filtered = filtered.Where(row => row.Status == FuseMobilePushDeviceRegistrationStatus.Active);
            }

            // Sorted by operator, then platform, then most recently updated first, with take
            // clamped to 1 to 500.
            return Task.FromResult<IReadOnlyList<FuseMobilePushDeviceRegistrationRecord>>(filtered
                .OrderBy(row => row.OperatorUid)
                .ThenBy(row => row.Platform)
                .ThenByDescending(row => row.UpdatedUtc)
                .Take(Math.Clamp(take, 1, 500))
                .ToArray());
        }
    }
}
