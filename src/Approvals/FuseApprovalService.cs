/*
 * Runs the approval workflow: creating approval requests, recording decisions on them, redeeming
 * the leases an approval issues, and releasing secrets through those leases. It also covers tenant
 * operator policy, provider registration and inbound provider events, notification attempts,
 * mobile push registrations, and read-only queue, health and evidence views. Create and decision
 * paths validate their input and the request-kind descriptor first. They then build a record, an
 * audit row and an outbox event envelope, and pass all of them to the repository in one call. An
 * approval also mints a single-use lease, which RedeemLeaseAsync and ReleaseSecretLeaseAsync
 * consume later. Authorization reads the identity approvers back out of the metadata JSON written
 * at creation, so that JSON shape ties CreateApprovalRequestAsync to DecideAsync and to the queue
 * filter.
 */
using System.Text.Json;
using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals;

/// <summary>
/// The service keeps no mutable state of its own. Every field is assigned once in the constructor
/// and all persistence goes through the repository, so concurrent calls share only what the
/// repository and the injected collaborators share.
/// </summary>
public sealed class FuseApprovalService : IFuseApprovalService
{
    private readonly IFuseApprovalRepository repository;

    private readonly IFuseApprovalRequestDescriptorRegistry descriptorRegistry;

    private readonly IFuseProviderAdapterRegistry adapterRegistry;

    /// <summary>
    /// Fixed source code stamped into the source block and the area column of every outbox event,
    /// for both approval-request and lease events.
    /// </summary>
    private const string AreaCode = "EN";

    /// <summary>
    /// Fixed product code, written next to AreaCode in every outbox envelope and outbox record.
    /// </summary>
    private const string ProductCode = "FS";

    /// <summary>
    /// Used only when a tenant has no stored policy. It lies inside the 1..168 hour range that
    /// UpsertTenantOperatorPolicyAsync enforces for stored policies.
    /// </summary>
    private const int DefaultTenantCachedSessionMaxAgeHours = 12;

    private readonly IFuseApprovalPolicyEvaluator policyEvaluator;

    private readonly IFuseApproverResolver approverResolver;

    private readonly IFuseApprovalDistributionPlanner distributionPlanner;

    private readonly IFuseSecretReleaseAdapterRegistry secretReleaseAdapterRegistry;

    /// <summary>
    /// Web defaults write camelCase property names. ReadIdentityApproverUids relies on that when it
    /// reads back "distributionPlan", "approvers", "resolutionKind" and "targetUid". Dictionary
    /// keys, such as those of the requested scope, keep the casing they were given.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    /// <summary>
    /// Only the repository and the two registries must be supplied. The policy evaluator, approver
    /// resolver, distribution planner and secret release registry fall back to built-in defaults
    /// when they are passed as null.
    /// </summary>
    public FuseApprovalService(IFuseApprovalRepository repository, IFuseApprovalRequestDescriptorRegistry descriptorRegistry, IFuseProviderAdapterRegistry adapterRegistry, IFuseApprovalPolicyEvaluator? policyEvaluator = null, IFuseApproverResolver? approverResolver = null, IFuseApprovalDistributionPlanner? distributionPlanner = null, IFuseSecretReleaseAdapterRegistry? secretReleaseAdapterRegistry = null)
    {
        this.repository = repository;
        this.descriptorRegistry = descriptorRegistry;
        this.adapterRegistry = adapterRegistry;
        this.policyEvaluator = policyEvaluator ?? new DefaultFuseApprovalPolicyEvaluator();
        this.approverResolver = approverResolver ?? new DefaultFuseApproverResolver();
        this.distributionPlanner = distributionPlanner ?? new DefaultFuseApprovalDistributionPlanner();
        // The fallback secret release registry is built from exactly the two adapter instances
        // listed here. ReleaseSecretLeaseAsync resolves an adapter from this set by adapter key
        // and reference.
        this.secretReleaseAdapterRegistry = secretReleaseAdapterRegistry ?? new FuseSecretReleaseAdapterRegistry(new IFuseSecretReleaseAdapter[]
        {
            new OnePasswordMetadataOnlySecretReleaseAdapter(),
            new ElvetoSecretsMetadataOnlySecretReleaseAdapter(null)
        });
    }

    public Task<IReadOnlyList<FuseApprovalRequestDescriptor>> ListRequestKindDescriptorsAsync(CancellationToken cancellationToken = default)
    {
        // Synchronous registry read wrapped in an already completed task. The cancellation token
        // is not consulted.
        return Task.FromResult(descriptorRegistry.ListDescriptors());
    }

    public async Task<FuseTenantOperatorPolicyRecord> GetTenantOperatorPolicyAsync(string tenantUid, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Validation runs before trimming, so a whitespace-only uid throws ArgumentException
        // instead of reaching the repository as an empty key.
        Require(tenantUid, "tenantUid");
        string normalizedTenantUid = tenantUid.Trim();
        // A missing stored policy is not persisted here. Each call without a stored row returns a
        // fresh default whose EffectiveUtc is the current time, so two such reads can differ in
        // that field.
        return await repository.FindTenantOperatorPolicyAsync(normalizedTenantUid, cancellationToken).ConfigureAwait(false) ?? CreateDefaultTenantOperatorPolicy(normalizedTenantUid);
    }

    public Task<FuseTenantOperatorPolicyRecord> UpsertTenantOperatorPolicyAsync(FuseTenantOperatorPolicyRecord policy, CancellationToken cancellationToken = default)
    {
        // Validation already rejects hours outside 1..168 and a surface list that is empty after
        // normalization. The clamp below therefore leaves any accepted value unchanged.
        ValidateTenantOperatorPolicy(policy);
        // The with-expression copies the record and leaves the caller's instance untouched. An
        // EffectiveUtc of default(DateTime) is treated as unset and replaced by now, and a blank
        // Source falls back to a fixed label. Surfaces are trimmed and deduplicated ignoring case,
        // keeping the first occurrence: [" web", "Web", ""] becomes ["web"].
        FuseTenantOperatorPolicyRecord normalized = policy with
        {
            TenantUid = policy.TenantUid.Trim(),
            CachedSessionMaxAgeHours = Math.Clamp(policy.CachedSessionMaxAgeHours, 1, 168),
            EnabledApprovalSurfaces = NormalizeList(policy.EnabledApprovalSurfaces),
            WatchApprovalMode = NormalizeOptional(policy.WatchApprovalMode) ?? "open-on-phone",
            Source = NormalizeOptional(policy.Source) ?? "fuse-tenant-policy",
            EffectiveUtc = policy.EffectiveUtc == default ? DateTime.UtcNow : policy.EffectiveUtc
        };
        // The repository receives only the normalized copy, and its returned record is what the
        // caller gets back.
        return repository.UpsertTenantOperatorPolicyAsync(normalized, cancellationToken);
    }

    private static FuseTenantOperatorPolicyRecord CreateDefaultTenantOperatorPolicy(string tenantUid)
    {
        // The default allows cached sessions of 12 hours and approval by email, mobile, desktop
        // and web, with watch approval off. It enables the mobile, desktop and web surfaces and
        // uses the default watch mode. Its source label tells it apart from stored tenant
        // policies.
        return new FuseTenantOperatorPolicyRecord(tenantUid, DefaultTenantCachedSessionMaxAgeHours, AllowEmailApproval: true, AllowMobileApproval: true, AllowDesktopApproval: true, AllowWebApproval: true, new[] { "mobile", "desktop", "web" }, AllowWatchApproval: false, "open-on-phone", "fuse-default-tenant-policy", DateTime.UtcNow);
    }

    public Task<FuseApprovalRequestRecord> CreateApprovalRequestAsync(FuseApprovalRequestCreateRequest request, CancellationToken cancellationToken = default)
    {
        // Checks every required string, including the requester's uid and display name, before any
        // registry or policy work. A request or Requester that is null fails with a null
        // dereference.
        ValidateCreateRequest(request);
        // Throws ArgumentException for an unregistered kind. Throws InvalidOperationException when
        // the request's risk level is not among the descriptor's allowed levels.
        FuseApprovalRequestDescriptor descriptor = RequireDescriptor(request.RequestKind, request.RiskLevel);
        // A single context feeds the evaluator, resolver and planner, so all three see the same
        // request and descriptor.
        FuseApprovalPolicyEvaluationContext evaluationContext = new FuseApprovalPolicyEvaluationContext(request, descriptor);
        FuseApprovalPolicyEvaluationRecord policy = policyEvaluator.EvaluateCreateRequest(evaluationContext);
        // A rejecting policy stops creation before any uid is minted or anything is written. The
        // policy's own reason is preferred, and the generic message naming the policy code is used
        // only when the reason is null.
        if (!policy.Allowed)
        {
            throw new InvalidOperationException(policy.Reason ?? "Approval policy '" + policy.PolicyCode + "' rejected the request.");
        }
        // Approvers and the distribution plan are computed once here and frozen into the request
        // metadata. Later decisions authorize actors against this stored plan, not against a fresh
        // resolution, so resolver changes affect only new requests.
        IReadOnlyList<FuseApproverTargetRecord> approvers = approverResolver.ResolveApprovers(evaluationContext, policy);
        FuseApprovalDistributionPlanRecord distributionPlan = distributionPlanner.CreateDistributionPlan(evaluationContext, policy, approvers);
        DateTime now = DateTime.UtcNow;
        string uid = NewUid();
        // A correlation uid supplied by the caller is kept, trimmed. Otherwise a new one is
        // minted. Every audit row, outbox event and notification attempt for this request then
        // carries it.
        string correlationUid = NormalizeOptional(request.CorrelationUid) ?? NewUid();
        // Blank keys are dropped and the rest are trimmed. Two keys that differ only by case or
        // surrounding whitespace make ToDictionary throw ArgumentException.
        IReadOnlyDictionary<string, string> requestedScope = NormalizeDictionary(request.RequestedScope);
        // CreatedUtc and UpdatedUtc share one timestamp and the status starts as Pending.
        // ExpiresUtc is passed through as given, so null means queue views never treat the request
        // as expired.
        FuseApprovalRequestRecord record = new FuseApprovalRequestRecord(uid, request.TenantUid.Trim(), request.ProductCode.Trim(), request.EnvironmentCode.Trim(), request.RequestKind.Trim(), request.RiskLevel, NormalizeRequester(request.Requester), request.SubjectType.Trim(), request.SubjectUid.Trim(), request.Reason.Trim(), FuseApprovalRequestStatus.Pending, now, now, request.ExpiresUtc, correlationUid, requestedScope, CreateRequestMetadata(descriptor, policy, distributionPlan));
        // The creation audit is attributed to the fixed actor "system" on the "api" surface, not
        // to the requester.
        FuseApprovalAuditRecord audit = CreateAudit(record, "system", "api", "approval-request-created", "succeeded", request.Reason, null, null);
        FuseIntegrationOutboxEventRecord outbox = CreateOutbox(record, "fuse.approval.requested.v1", FuseApprovalRequestStatus.Pending, "api", now);
        // The record, its first audit row and its first outbox event go to the repository together
        // in a single call.
        return repository.CreateRequestAsync(record, audit, outbox, cancellationToken);
    }

    public Task<IReadOnlyList<FuseApprovalRequestRecord>> ListPendingApprovalsAsync(int take = 50, CancellationToken cancellationToken = default)
    {
        // Take is clamped to 1..250, so 0 or a negative value yields 1 and 1000 yields 250.
        return repository.ListRequestsAsync(FuseApprovalRequestStatus.Pending, Math.Clamp(take, 1, 250), cancellationToken);
    }

    public async Task<IReadOnlyList<FuseApprovalQueueItemRecord>> ListApprovalQueueAsync(FuseApprovalRequestStatus? status = null, int take = 50, string? tenantUid = null, string? approverUid = null, CancellationToken cancellationToken = default)
    {
        DateTime now = DateTime.UtcNow;
        string normalizedTenantUid = NormalizeOptional(tenantUid);
        string normalizedApproverUid = NormalizeOptional(approverUid);
        int requestedTake = Math.Clamp(take, 1, 250);
        // Without filters, the repository limit equals the requested count. With a tenant or
        // approver filter, matching happens in memory after the fetch, so the fetch widens to 250
        // candidates. Example: take 10 with a tenant filter reads up to 250 rows and keeps the
        // first 10 that match.
        int candidateTake = normalizedTenantUid == null && normalizedApproverUid == null ? requestedTake : 250;
        // One "now" is used for every row, so dwell and expiry figures agree within a single
        // response. The filter runs before Take so that the requested count refers to matching
        // rows.
        return (from request in await repository.ListRequestsAsync(status, candidateTake, cancellationToken).ConfigureAwait(false)
            where RequestMatchesQueueFilters(request, normalizedTenantUid, normalizedApproverUid)
            select request).Take(requestedTake).Select(request => ToQueueItem(request, now)).ToArray();
    }

    public async Task<FuseApprovalQueueHealthRecord> GetApprovalQueueHealthAsync(int take = 250, int breachingSoonSeconds = 900, CancellationToken cancellationToken = default)
    {
        DateTime now = DateTime.UtcNow;
        // The threshold is clamped to 60..86400 seconds. The default of 900 marks items due within
        // fifteen minutes as breaching soon.
        int breachingSoonThreshold = Math.Clamp(breachingSoonSeconds, 60, 86400);
        // A null status asks the repository for all statuses. Take is clamped to 1..500, and every
        // count below describes only this fetched window.
        FuseApprovalQueueItemRecord[] items = (from request in await repository.ListRequestsAsync(null, Math.Clamp(take, 1, 500), cancellationToken).ConfigureAwait(false)
            select ToQueueItem(request, now)).ToArray();
        // Active here means Pending, Distributed, Claimed, HeldForReview, Deferred or Expired, as
        // IsActiveQueueStatus defines it.
        FuseApprovalQueueItemRecord[] activeItems = items.Where(item => IsActiveQueueStatus(item.Status)).ToArray();
        // Expired items come first, then items by ascending seconds to expiry with no-expiry items
        // last, and ties go to the longest dwell. Among expired items, the most negative seconds,
        // meaning the longest overdue, sorts first. Example: an expired item precedes one due in
        // 30 s, which precedes one due in 300 s. The list is capped at 25 items.
        FuseApprovalQueueItemRecord[] topAttentionItems = (from item in activeItems
            where item.IsExpired || IsBreachingSoon(item, breachingSoonThreshold)
            orderby (!item.IsExpired) ? 1 : 0, item.SecondsUntilExpiry ?? int.MaxValue, item.DwellSeconds descending
            select item).Take(25).ToArray();
        // Counts cover every fetched item, inactive statuses included. They are keyed by status
        // code, such as "held-for-review", and looked up ignoring case.
        Dictionary<string, int> statusCounts = items.GroupBy(item => item.Status).ToDictionary(group => ToStatusCode(group.Key), group => group.Count(), StringComparer.OrdinalIgnoreCase);
        // The expired count here is active items whose ExpiresUtc has passed, while the next count
        // is items whose stored status is Expired, so the two can differ. Maximum dwell is null
        // when nothing is active, because Max over an empty sequence would throw.
        return new FuseApprovalQueueHealthRecord(now, items.Length, activeItems.Length, activeItems.Count(item => item.Status == FuseApprovalRequestStatus.Pending), activeItems.Count(item => item.Status == FuseApprovalRequestStatus.Claimed), activeItems.Count(item => IsBreachingSoon(item, breachingSoonThreshold)), activeItems.Count(item => item.IsExpired), items.Count(item => item.Status == FuseApprovalRequestStatus.Expired), activeItems.Length != 0 ? activeItems.Max(item => item.DwellSeconds) : null, statusCounts, topAttentionItems);
    }

    public Task<FuseApprovalRequestRecord?> GetApprovalRequestAsync(string approvalRequestUid, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(approvalRequestUid))
        {
            // The parameter name is passed so that callers can map the error back to the uid
            // argument.
            throw new ArgumentException("ApprovalRequestUid is required.", "approvalRequestUid");
        }
        // The uid is trimmed so that surrounding whitespace does not cause a lookup miss.
        return repository.FindRequestAsync(approvalRequestUid.Trim(), cancellationToken);
    }

    public Task<IReadOnlyList<FuseApprovalDecisionRecord>> ListDecisionsAsync(string approvalRequestUid, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(approvalRequestUid))
        {
            throw new ArgumentException("ApprovalRequestUid is required.", "approvalRequestUid");
        }
        // Same blank-uid guard and trimming as the other per-request reads. The result is whatever
        // list the repository returns.
        return repository.ListDecisionsAsync(approvalRequestUid.Trim(), cancellationToken);
    }

    public async Task<FuseApprovalRequestDetailRecord?> GetApprovalRequestDetailAsync(string approvalRequestUid, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(approvalRequestUid))
        {
            throw new ArgumentException("ApprovalRequestUid is required.", "approvalRequestUid");
        }
        string normalizedUid = approvalRequestUid.Trim();
        // An unknown uid returns null before any of the four child queries run.
        FuseApprovalRequestRecord request = await repository.FindRequestAsync(normalizedUid, cancellationToken).ConfigureAwait(false);
        if (request == null)
        {
            return null;
        }
        // The four child reads run one after another, each awaited before the next starts.
        IReadOnlyList<FuseApprovalDecisionRecord> decisions = await repository.ListDecisionsAsync(normalizedUid, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<FuseApprovalAuditRecord> audit = await repository.ListAuditAsync(normalizedUid, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<FuseApprovalLeaseRecord> leases = await repository.ListLeasesAsync(normalizedUid, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<FuseIntegrationOutboxEventRecord> outbox = await repository.ListOutboxEventsAsync(normalizedUid, cancellationToken).ConfigureAwait(false);
        // The queue view is computed at the moment of reading. The timeline is derived from the
        // audit rows already fetched rather than from a separate query.
        return new FuseApprovalRequestDetailRecord(request, ToQueueItem(request, DateTime.UtcNow), decisions, audit, leases, outbox, ToTimeline(audit));
    }

    public Task<FuseApprovalRequestRecord?> ApproveAsync(string approvalRequestUid, FuseApprovalDecisionRequest request, CancellationToken cancellationToken = default)
    {
        // Approve is the only action for which DecideAsync mints a lease. Its rationale is
        // optional.
        return DecideAsync(approvalRequestUid, FuseApprovalDecisionAction.Approve, FuseApprovalRequestStatus.Approved, request, requireRationale: false, cancellationToken);
    }

    public Task<FuseApprovalRequestRecord?> RejectAsync(string approvalRequestUid, FuseApprovalDecisionRequest request, CancellationToken cancellationToken = default)
    {
        // Reject requires a non-blank rationale, including when it arrives through
        // ProcessInboxDecisionActionAsync.
        return DecideAsync(approvalRequestUid, FuseApprovalDecisionAction.Reject, FuseApprovalRequestStatus.Rejected, request, requireRationale: true, cancellationToken);
    }

    public Task<FuseApprovalRequestRecord?> ClaimAsync(string approvalRequestUid, FuseApprovalDecisionRequest request, CancellationToken cancellationToken = default)
    {
        // Claim moves the request to Claimed and is allowed only from Pending or Distributed.
        return DecideAsync(approvalRequestUid, FuseApprovalDecisionAction.Claim, FuseApprovalRequestStatus.Claimed, request, requireRationale: false, cancellationToken);
    }

    public Task<FuseApprovalRequestRecord?> ReleaseClaimAsync(string approvalRequestUid, FuseApprovalDecisionRequest request, CancellationToken cancellationToken = default)
    {
        // Releasing a claim returns the request to Pending and is allowed only from Claimed.
        return DecideAsync(approvalRequestUid, FuseApprovalDecisionAction.ReleaseClaim, FuseApprovalRequestStatus.Pending, request, requireRationale: false, cancellationToken);
    }

    public Task<FuseApprovalRequestRecord?> DeferAsync(string approvalRequestUid, FuseApprovalDecisionRequest request, CancellationToken cancellationToken = default)
    {
        // Deferred lies outside the set of statuses DecideAsync accepts, so a deferred request
        // takes no further decisions through this service.
        return DecideAsync(approvalRequestUid, FuseApprovalDecisionAction.Defer, FuseApprovalRequestStatus.Deferred, request, requireRationale: true, cancellationToken);
    }

    public Task<FuseApprovalRequestRecord?> HoldForReviewAsync(string approvalRequestUid, FuseApprovalDecisionRequest request, CancellationToken cancellationToken = default)
    {
        // HeldForReview also lies outside the decidable statuses, so it ends the decision path
        // here.
        return DecideAsync(approvalRequestUid, FuseApprovalDecisionAction.HoldForReview, FuseApprovalRequestStatus.HeldForReview, request, requireRationale: true, cancellationToken);
    }

    public Task<FuseApprovalRequestRecord?> RequestChangesAsync(string approvalRequestUid, FuseApprovalDecisionRequest request, CancellationToken cancellationToken = default)
    {
        // Status ChangesRequested likewise cannot be decided again through DecideAsync.
        return DecideAsync(approvalRequestUid, FuseApprovalDecisionAction.RequestChanges, FuseApprovalRequestStatus.ChangesRequested, request, requireRationale: true, cancellationToken);
    }

    public Task<IReadOnlyList<FuseApprovalLeaseRecord>> ListLeasesAsync(string approvalRequestUid, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(approvalRequestUid))
        {
            throw new ArgumentException("ApprovalRequestUid is required.", "approvalRequestUid");
        }
        // Same blank-uid guard and trimming as the other per-request reads.
        return repository.ListLeasesAsync(approvalRequestUid.Trim(), cancellationToken);
    }

    public async Task<FuseApprovalLeaseRedemptionRecord?> RedeemLeaseAsync(string leaseUid, FuseApprovalLeaseRedemptionRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(leaseUid))
        {
            throw new ArgumentException("LeaseUid is required.", "leaseUid");
        }
        // Requester, surface and rationale are validated before any lookup, so a malformed request
        // fails even when the lease does not exist.
        ValidateLeaseRedemptionRequest(request);
        FuseApprovalLeaseRecord lease = await repository.FindLeaseAsync(leaseUid.Trim(), cancellationToken).ConfigureAwait(false);
        if (lease == null)
        {
            // An unknown lease returns null. This is distinct from the exceptions thrown for a
            // lease that exists but cannot be used.
            return null;
        }
        // A lease whose approval request cannot be found throws instead of returning null.
        FuseApprovalRequestRecord approval = await repository.FindRequestAsync(lease.ApprovalRequestUid, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException($"Approval request '{lease.ApprovalRequestUid}' was not found for lease '{lease.LeaseUid}'.");
        // Checks identity, revocation, expiry and remaining uses, in that order, against the lease
        // as read. The repository call below records the redemption.
        ValidateLeaseCanBeRedeemed(lease, request);
        DateTime now = DateTime.UtcNow;
        string surface = FuseApprovalSurfaceCodes.Normalize(request.Surface);
        // The audit row is attributed to the redeeming requester on the normalized surface, with
        // their rationale and evidence reference.
        FuseApprovalAuditRecord audit = CreateAudit(approval, request.Requester.SubjectUid, surface, "approval-lease-redeemed", "succeeded", request.Rationale, request.EvidenceRef);
        // Built from the lease as read before redemption, so its use count and idempotency key
        // describe the use this call is about to record.
        FuseIntegrationOutboxEventRecord outbox = CreateLeaseOutbox(approval, lease, "fuse.approval.lease-redeemed.v1", surface, now);
        FuseApprovalLeaseRecord redeemedLease = await repository.RedeemLeaseAsync(lease.LeaseUid, audit, outbox, cancellationToken).ConfigureAwait(false);
        if (redeemedLease == null)
        {
            // A null from the repository is passed on to the caller as null.
            return null;
        }
        // Remaining uses is MaxUses minus UseCount, floored at zero. An approval lease with
        // MaxUses 1 and UseCount 1 gives 0, and a count above the maximum also gives 0 rather than
        // a negative number.
        return new FuseApprovalLeaseRedemptionRecord(redeemedLease.LeaseUid, redeemedLease.ApprovalRequestUid, redeemedLease.IssuedToIdentity, redeemedLease.ScopeJson, redeemedLease.IssuedUtc, redeemedLease.ExpiresUtc, redeemedLease.MaxUses, redeemedLease.UseCount, Math.Max(0, redeemedLease.MaxUses - redeemedLease.UseCount), now, approval.CorrelationUid);
    }

    public async Task<FuseSecretReleaseRedemptionRecord> ReleaseSecretLeaseAsync(string leaseUid, FuseSecretReleaseRedemptionRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(leaseUid))
        {
            throw new ArgumentException("LeaseUid is required.", "leaseUid");
        }
        // Validates the same four requester fields as plain redemption before any lookup.
        ValidateSecretReleaseRedemptionRequest(request);
        FuseApprovalLeaseRecord lease = await repository.FindLeaseAsync(leaseUid.Trim(), cancellationToken).ConfigureAwait(false);
        if (lease == null)
        {
            return null;
        }
        string secretReferenceKey = ExtractSecretReferenceKey(lease.ScopeJson);
        // The registry chooses an adapter from the requested adapter key together with the
        // reference taken from the scope.
        IFuseSecretReleaseAdapter adapter = secretReleaseAdapterRegistry.Resolve(request.AdapterKey, secretReferenceKey);
        // The reference is validated before redemption, so a reference the adapter rejects does
        // not consume the lease's use.
        await adapter.ValidateReferenceAsync(secretReferenceKey, cancellationToken).ConfigureAwait(false);
        // Redemption goes through RedeemLeaseAsync, so the identity, revocation, expiry and use
        // checks, the audit row and the outbox event are the same as for plain redemption.
        FuseApprovalLeaseRedemptionRecord redemption = await RedeemLeaseAsync(lease.LeaseUid, new FuseApprovalLeaseRedemptionRequest(request.Requester, request.Surface, request.Rationale, request.EvidenceRef), cancellationToken).ConfigureAwait(false);
        if (redemption == null)
        {
            return null;
        }
        // The context carries the resolved adapter's own key rather than the key the request asked
        // for.
        return await adapter.ReleaseAsync(new FuseSecretReleaseContext(redemption, secretReferenceKey, adapter.AdapterKey), cancellationToken).ConfigureAwait(false);
    }

    public Task<FuseProviderRegistrationRecord> RegisterProviderAsync(FuseProviderRegistrationRequest request, CancellationToken cancellationToken = default)
    {
        ValidateProviderRegistration(request);
        // The manifest receives a new uid when none is supplied, and its adapter key and provider
        // family are trimmed. The boolean argument is always true for a new registration.
        FuseProviderRegistrationRecord record = new FuseProviderRegistrationRecord(NewUid(), request.ProviderKey.Trim(), request.ProviderFamily.Trim(), request.AdapterType.Trim(), request.Owner.Trim(), request.CapabilityManifest with
        {
            ManifestUid = NormalizeOptional(request.CapabilityManifest.ManifestUid) ?? NewUid(),
            AdapterKey = request.CapabilityManifest.AdapterKey.Trim(),
            ProviderFamily = request.CapabilityManifest.ProviderFamily.Trim()
        }, true, request.IngressRouteKey.Trim(), request.OperationalNotes.Trim(), DateTime.UtcNow);
        return repository.RegisterProviderAsync(record, cancellationToken);
    }

    public Task<FuseTenantProviderBindingRecord> CreateTenantProviderBindingAsync(FuseTenantProviderBindingRequest request, CancellationToken cancellationToken = default)
    {
        ValidateTenantProviderBinding(request);
        // Bindings start with status "active" and a new uid, with the last two fields null.
        // Request kinds and directions are trimmed and deduplicated, and they may end up empty
        // because they are not required.
        FuseTenantProviderBindingRecord record = new FuseTenantProviderBindingRecord(NewUid(), request.TenantUid.Trim(), request.EnvironmentCode.Trim(), request.ProviderRegistrationUid.Trim(), request.ExternalInstallationId.Trim(), request.CredentialReferenceKey.Trim(), request.WebhookSecretReferenceKey.Trim(), NormalizeList(request.EnabledRequestKinds), NormalizeList(request.EnabledDirections), "active", request.ApprovedBy.Trim(), DateTime.UtcNow, null, null);
        return repository.CreateTenantProviderBindingAsync(record, cancellationToken);
    }

    public Task<FuseTenantProviderBindingRecord?> ResolveActiveTenantProviderBindingAsync(string providerKey, string externalInstallationId, CancellationToken cancellationToken = default)
    {
        Require(providerKey, "providerKey");
        Require(externalInstallationId, "externalInstallationId");
        // Both keys are required and trimmed. Which binding counts as active is decided by the
        // repository query.
        return repository.FindActiveTenantProviderBindingAsync(providerKey.Trim(), externalInstallationId.Trim(), cancellationToken);
    }

    public Task<IReadOnlyList<FuseProviderRegistrationRecord>> ListProviderRegistrationsForTenantAsync(string tenantUid, int take = 100, CancellationToken cancellationToken = default)
    {
        Require(tenantUid, "tenantUid");
        // List reads of provider data clamp take to 1..500.
        return repository.ListProviderRegistrationsForTenantAsync(tenantUid.Trim(), Math.Clamp(take, 1, 500), cancellationToken);
    }

    public Task<IReadOnlyList<FuseTenantProviderBindingRecord>> ListTenantProviderBindingsAsync(string tenantUid, string? providerKey = null, int take = 100, CancellationToken cancellationToken = default)
    {
        Require(tenantUid, "tenantUid");
        // A blank provider key becomes null, which is passed to the repository as "no provider
        // filter".
        string normalizedProviderKey = NormalizeOptional(providerKey);
        return repository.ListTenantProviderBindingsAsync(tenantUid.Trim(), normalizedProviderKey, Math.Clamp(take, 1, 500), cancellationToken);
    }

    public Task<IReadOnlyList<FuseIntegrationInboxEventRecord>> ListProviderInboxEventsAsync(string tenantUid, string? providerKey = null, string? externalInstallationId = null, int take = 100, CancellationToken cancellationToken = default)
    {
        Require(tenantUid, "tenantUid");
        string normalizedProviderKey = NormalizeOptional(providerKey);
        string normalizedInstallationId = NormalizeOptional(externalInstallationId);
        // Blank provider and installation filters become null before they reach the repository.
        return repository.ListProviderInboxEventsAsync(tenantUid.Trim(), normalizedProviderKey, normalizedInstallationId, Math.Clamp(take, 1, 500), cancellationToken);
    }

    public Task<IReadOnlyList<FuseProviderInboxLastEventSummaryRecord>> ListProviderInboxLastEventSummariesAsync(string tenantUid, int take = 100, CancellationToken cancellationToken = default)
    {
        Require(tenantUid, "tenantUid");
        return repository.ListProviderInboxLastEventSummariesAsync(tenantUid.Trim(), Math.Clamp(take, 1, 500), cancellationToken);
    }

    public async Task<FuseIntegrationInboxEventRecord> ProcessInboxDecisionActionAsync(FuseIntegrationInboxEventRequest request, CancellationToken cancellationToken = default)
    {
        ValidateInboxEvent(request);
        // A redelivered event with a known idempotency key returns the stored row without running
        // the decision again, so the decision is not applied twice.
        FuseIntegrationInboxEventRecord existing = await repository.FindInboxEventByIdempotencyKeyAsync(request.IdempotencyKey.Trim(), cancellationToken).ConfigureAwait(false);
        if (existing != null)
        {
            return existing;
        }
        // The inbox row is stored as Pending before the decision runs. If the decision then
        // throws, the row stays stored, and a retry with the same key returns it without deciding
        // again.
        FuseIntegrationInboxEventRecord recorded = await repository.RecordInboxEventAsync(new FuseIntegrationInboxEventRecord(NewUid(), request.ProviderKey.Trim(), request.TenantProviderBindingUid.Trim(), request.ExternalEventId.Trim(), request.ExternalInstallationId.Trim(), request.RequestPath.Trim(), request.SignatureVerified, DateTime.UtcNow, null, request.PayloadHash.Trim(), request.PayloadJson.Trim(), request.IdempotencyKey.Trim(), FuseIntegrationEventStatus.Pending, 0, null, null, null, NewUid(), null, request.ResolvedTenantUid.Trim()), cancellationToken).ConfigureAwait(false);
        // The recorded inbox uid and the external event id travel with the decision request, so
        // the resulting decision can point back to this inbox event.
        FuseApprovalDecisionRequest decision = new FuseApprovalDecisionRequest(request.ActorUid, request.ActorDisplayName, request.Surface, request.Rationale, recorded.InboxUid, request.ExternalEventId);
        // Only Approve and Reject are dispatched. Any other action throws after the inbox row has
        // already been recorded.
        switch (request.Action)
        {
            case FuseApprovalDecisionAction.Approve:
                await ApproveAsync(request.ApprovalRequestUid, decision, cancellationToken).ConfigureAwait(false);
                break;
            case FuseApprovalDecisionAction.Reject:
                await RejectAsync(request.ApprovalRequestUid, decision, cancellationToken).ConfigureAwait(false);
                break;
            default:
                throw new InvalidOperationException($"Inbox action '{request.Action}' is not supported in the first Fuse slice.");
        }
        // If marking the event processed returns null, the Pending record from above is returned
        // instead.
        return await repository.MarkInboxEventProcessedAsync(recorded.InboxUid, cancellationToken).ConfigureAwait(false) ?? recorded;
    }

    public Task<IReadOnlyList<FuseApprovalAuditRecord>> ListAuditAsync(string? approvalRequestUid, CancellationToken cancellationToken = default)
    {
        // A null uid is passed straight to the repository, which decides what it means.
        return repository.ListAuditAsync(approvalRequestUid, cancellationToken);
    }

    public Task<IReadOnlyList<FuseIntegrationOutboxEventRecord>> ListOutboxEventsAsync(string? aggregateUid = null, CancellationToken cancellationToken = default)
    {
        // Passes the optional aggregate uid through without trimming.
        return repository.ListOutboxEventsAsync(aggregateUid, cancellationToken);
    }

    public async Task<FuseProviderIntakeDiagnosticsRecord> GetProviderIntakeDiagnosticsAsync(int inboxTake = 250, CancellationToken cancellationToken = default)
    {
        DateTime generatedAtUtc = DateTime.UtcNow;
        IReadOnlyList<FuseProviderRegistrationRecord> providers = await repository.ListProviderRegistrationsAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<FuseTenantProviderBindingRecord> bindings = await repository.ListTenantProviderBindingsAsync(null, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<FuseIntegrationInboxEventRecord> inboxEvents = await repository.ListInboxEventsAsync(null, Math.Clamp(inboxTake, 1, 500), cancellationToken).ConfigureAwait(false);
        // Combines every provider registration and binding with up to 500 inbox events and the
        // provider keys the adapter registry knows about. All of it is stamped with one generation
        // time taken before the reads.
        return FuseProviderIntakeDiagnosticsBuilder.Build(providers, bindings, inboxEvents, adapterRegistry.ProviderKeys, generatedAtUtc);
    }

    public async Task<FuseApprovalNotificationAttemptRecord> QueueNotificationAttemptAsync(FuseApprovalNotificationAttemptRequest request, CancellationToken cancellationToken = default)
    {
        ValidateNotificationAttemptRequest(request);
        // The approval is looked up by trimmed uid and a missing one throws, unlike the decision
        // paths, which return null.
        FuseApprovalRequestRecord approval = await repository.FindRequestAsync(request.ApprovalRequestUid.Trim(), cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("Approval request '" + request.ApprovalRequestUid + "' was not found for notification attempt.");
        // Without a supplied key, the key is derived from the request uid plus the lowercased
        // channel, target and template. Channel "Email", target "U1" and template "Ask" give
        // fs:notification:{uid}:email:u1:ask. Queuing the same combination again returns the first
        // attempt.
        string idempotencyKey = NormalizeOptional(request.IdempotencyKey) ?? CreateNotificationIdempotencyKey(approval, request);
        FuseApprovalNotificationAttemptRecord existing = await repository.FindNotificationAttemptByIdempotencyKeyAsync(idempotencyKey, cancellationToken).ConfigureAwait(false);
        if (existing != null)
        {
            return existing;
        }
        DateTime now = DateTime.UtcNow;
        // The attempt is stored as Queued with zero tries. The next attempt defaults to now, so it
        // is due immediately. Tenant and correlation uid come from the approval, not the request,
        // and the payload is normalized before JSON serialization.
        FuseApprovalNotificationAttemptRecord record = new FuseApprovalNotificationAttemptRecord(NewUid(), approval.ApprovalRequestUid, approval.TenantUid, request.ChannelKey.Trim(), request.TargetUid.Trim(), request.TargetDisplayName.Trim(), request.TargetType.Trim(), request.DeliveryAddressHash.Trim(), request.TemplateKey.Trim(), JsonSerializer.Serialize(NormalizeDictionary(request.Payload), JsonOptions), idempotencyKey, FuseApprovalNotificationAttemptStatus.Queued, now, null, 0, request.NextAttemptUtc ?? now, null, null, approval.CorrelationUid, null);
        return await repository.RecordNotificationAttemptAsync(record, cancellationToken).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<FuseApprovalNotificationAttemptRecord>> ListNotificationAttemptsAsync(string? approvalRequestUid = null, string? tenantUid = null, FuseApprovalNotificationAttemptStatus? status = null, int take = 100, CancellationToken cancellationToken = default)
    {
        return repository.ListNotificationAttemptsAsync(NormalizeOptional(approvalRequestUid), NormalizeOptional(tenantUid), status, Math.Clamp(take, 1, 500), cancellationToken);
    }

    public Task<FuseApprovalNotificationAttemptRecord?> MarkNotificationAttemptSentAsync(string notificationAttemptUid, string? traceId = null, CancellationToken cancellationToken = default)
    {
        Require(notificationAttemptUid, "notificationAttemptUid");
        // The sent time is taken here rather than from the caller, and a blank trace id becomes
        // null.
        return repository.MarkNotificationAttemptSentAsync(notificationAttemptUid.Trim(), DateTime.UtcNow, NormalizeOptional(traceId), cancellationToken);
    }

    public Task<FuseApprovalNotificationAttemptRecord?> MarkNotificationAttemptFailedAsync(string notificationAttemptUid, string error, DateTime? nextAttemptUtc = null, bool deadLetter = false, CancellationToken cancellationToken = default)
    {
        Require(notificationAttemptUid, "notificationAttemptUid");
        Require(error, "error");
        // Retry timing and dead-lettering are chosen by the caller and passed through to the
        // repository unchanged.
        return repository.MarkNotificationAttemptFailedAsync(notificationAttemptUid.Trim(), error.Trim(), nextAttemptUtc, deadLetter, cancellationToken);
    }

    public async Task<FuseMobilePushDeviceRegistrationRecord> RegisterMobilePushDeviceAsync(FuseMobilePushDeviceRegistrationRequest request, CancellationToken cancellationToken = default)
    {
        ValidateMobilePushDeviceRegistrationRequest(request);
        DateTime now = DateTime.UtcNow;
        // Each call creates a new uid and an Active status with equal created and updated times.
        // Because the repository performs an upsert, its matching rule decides whether an existing
        // device row is replaced.
        FuseMobilePushDeviceRegistrationRecord record = new FuseMobilePushDeviceRegistrationRecord(NewUid(), request.TenantUid.Trim(), request.OperatorUid.Trim(), request.DeviceUid.Trim(), request.Platform, request.InstallationId.Trim(), request.DeviceTokenHash.Trim(), request.AppVersion.Trim(), request.EnvironmentCode.Trim(), FuseMobilePushDeviceRegistrationStatus.Active, now, now, request.RegisteredBy.Trim(), null);
        return await repository.UpsertMobilePushDeviceRegistrationAsync(record, cancellationToken).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<FuseMobilePushDeviceRegistrationRecord>> ListMobilePushDeviceRegistrationsAsync(string tenantUid, string? operatorUid = null, bool includeDisabled = false, int take = 100, CancellationToken cancellationToken = default)
    {
        Require(tenantUid, "tenantUid");
        // A blank operator filter becomes null. Disabled registrations are included only when the
        // caller asks for them.
        return repository.ListMobilePushDeviceRegistrationsAsync(tenantUid.Trim(), NormalizeOptional(operatorUid), includeDisabled, Math.Clamp(take, 1, 500), cancellationToken);
    }

    public async Task<FuseTenantEvidencePackagePreviewRecord> GetTenantEvidencePackagePreviewAsync(string tenantUid, DateTime? fromUtc = null, DateTime? toUtc = null, string? productCode = null, string? environmentCode = null, string? requestKind = null, FuseApprovalRequestStatus? status = null, int take = 250, CancellationToken cancellationToken = default)
    {
        Require(tenantUid, "tenantUid");
        // Equal from and to values are accepted; only a reversed range throws.
        if (fromUtc.HasValue && toUtc.HasValue && fromUtc.Value > toUtc.Value)
        {
            throw new ArgumentException("FromUtc must be before ToUtc.", "fromUtc");
        }
        string normalizedTenantUid = tenantUid.Trim();
        string normalizedProductCode = NormalizeOptional(productCode);
        string normalizedEnvironmentCode = NormalizeOptional(environmentCode);
        string normalizedRequestKind = NormalizeOptional(requestKind);
        int requestedTake = Math.Clamp(take, 1, 500);
        // Rows come from ListApprovalQueueAsync with the tenant filter. That call clamps its own
        // take to 1..250 and scans at most 250 candidates, so a requested take of 500 still yields
        // at most 250 rows.
        IReadOnlyList<FuseApprovalQueueItemRecord> queue = await ListApprovalQueueAsync(null, requestedTake, normalizedTenantUid, null, cancellationToken).ConfigureAwait(false);
        // The remaining filters apply in memory. Both date bounds are inclusive, and the code
        // comparisons ignore case.
        FuseApprovalQueueItemRecord[] filteredApprovals = (from row in queue
            where !fromUtc.HasValue || row.CreatedUtc >= fromUtc.Value
            where !toUtc.HasValue || row.CreatedUtc <= toUtc.Value
            where normalizedProductCode == null || row.ProductCode.Equals(normalizedProductCode, StringComparison.OrdinalIgnoreCase)
            where normalizedEnvironmentCode == null || row.EnvironmentCode.Equals(normalizedEnvironmentCode, StringComparison.OrdinalIgnoreCase)
            where normalizedRequestKind == null || row.RequestKind.Equals(normalizedRequestKind, StringComparison.OrdinalIgnoreCase)
            where !status.HasValue || row.Status == status.Value
            select row).Take(requestedTake).ToArray();
        // Each supporting list is read with take 100. The counts below are the lengths of those
        // lists.
        IReadOnlyList<FuseProviderRegistrationRecord> providers = await ListProviderRegistrationsForTenantAsync(normalizedTenantUid, 100, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<FuseTenantProviderBindingRecord> providerBindings = await ListTenantProviderBindingsAsync(normalizedTenantUid, null, 100, cancellationToken).ConfigureAwait(false);
        // Disabled mobile registrations are included, so the count reflects every registration
        // read, not only active ones.
        IReadOnlyList<FuseMobilePushDeviceRegistrationRecord> mobileRegistrations = await ListMobilePushDeviceRegistrationsAsync(normalizedTenantUid, null, includeDisabled: true, 100, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<FuseApprovalNotificationAttemptRecord> notificationAttempts = await ListNotificationAttemptsAsync(null, normalizedTenantUid, null, 100, cancellationToken).ConfigureAwait(false);
        // Approval breakdowns are keyed by status code and notification breakdowns by enum name,
        // both looked up ignoring case. The final list holds the ten newest approval uids by
        // CreatedUtc from the filtered set.
        return new FuseTenantEvidencePackagePreviewRecord(normalizedTenantUid, DateTime.UtcNow, fromUtc, toUtc, normalizedProductCode, normalizedEnvironmentCode, normalizedRequestKind, status, filteredApprovals.Length, filteredApprovals.Count(row => IsActiveQueueStatus(row.Status)), filteredApprovals.Count(row => row.IsExpired), providers.Count, providerBindings.Count, mobileRegistrations.Count, notificationAttempts.Count, filteredApprovals.GroupBy(row => ToStatusCode(row.Status)).OrderBy(group => group.Key, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase), notificationAttempts.GroupBy(row => row.Status.ToString()).OrderBy(group => group.Key, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase), CreateEvidenceSources(filteredApprovals.Length, providers.Count, providerBindings.Count, mobileRegistrations.Count, notificationAttempts.Count), new[] { "Tenant-wide evidence package generation is preview-only in this slice.", "Export artifact creation, saved export jobs, reviewer notes, and export audit are follow-up work.", "Raw scopes, payload JSON, delivery hashes, credential references, webhook secret references, and secret values are intentionally excluded." }, (from row in filteredApprovals.OrderByDescending(row => row.CreatedUtc).Take(10)
            select row.ApprovalRequestUid).ToArray());
    }

    /// <summary>
    /// Shared path for every decision action. It validates input, loads the request, checks state,
    /// descriptor and actor, then builds the decision, audit, outbox event and, for Approve, a
    /// lease, and hands them all to the repository in one call. The request must be loaded before
    /// its state and metadata can be checked.
    /// </summary>
    private async Task<FuseApprovalRequestRecord?> DecideAsync(string approvalRequestUid, FuseApprovalDecisionAction action, FuseApprovalRequestStatus targetStatus, FuseApprovalDecisionRequest request, bool requireRationale, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(approvalRequestUid))
        {
            throw new ArgumentException("ApprovalRequestUid is required.", "approvalRequestUid");
        }
        ValidateDecisionRequest(request);
        // Reject, Defer, HoldForReview and RequestChanges pass requireRationale. Approve, Claim
        // and ReleaseClaim may omit it, and the decision record then has no rationale.
        if (requireRationale && string.IsNullOrWhiteSpace(request.Rationale))
        {
            throw new ArgumentException($"Rationale is required for action '{action}'.", "request");
        }
        FuseApprovalRequestRecord existing = await repository.FindRequestAsync(approvalRequestUid.Trim(), cancellationToken).ConfigureAwait(false);
        if (existing == null)
        {
            // An unknown request returns null rather than throwing.
            return null;
        }
        // Runs before the general status check, so Claim and ReleaseClaim fail with their specific
        // messages.
        ValidateStateTransition(existing, action);
        // Only Pending, Distributed and Claimed requests accept decisions. Any other status, such
        // as Approved, Deferred or HeldForReview, throws here.
        if (existing.Status != FuseApprovalRequestStatus.Pending && existing.Status != FuseApprovalRequestStatus.Distributed && existing.Status != FuseApprovalRequestStatus.Claimed)
        {
            throw new InvalidOperationException($"Approval request '{existing.ApprovalRequestUid}' is already {existing.Status}.");
        }
        // The descriptor is resolved again at decision time. An action no longer listed for the
        // kind is refused, and a kind no longer registered throws ArgumentException.
        if (!RequireDescriptor(existing.RequestKind, existing.RiskLevel).AllowedActions.Contains(action))
        {
            throw new InvalidOperationException($"Action '{action}' is not allowed for request kind '{existing.RequestKind}'.");
        }
        // The actor must appear among the identity approvers stored in the metadata. A request
        // with none of them cannot be decided by anyone.
        EnsureDecisionActorIsAuthorized(existing, request);
        DateTime now = DateTime.UtcNow;
        string surface = FuseApprovalSurfaceCodes.Normalize(request.Surface);
        // The rationale stays null when omitted for actions that do not require it. The evidence
        // reference and provider revision are normalized to null when blank.
        FuseApprovalDecisionRecord decision = new FuseApprovalDecisionRecord(NewUid(), existing.ApprovalRequestUid, action, request.ActorUid.Trim(), request.ActorDisplayName.Trim(), surface, request.Rationale?.Trim(), NormalizeOptional(request.EvidenceRef), NormalizeOptional(request.ProviderRevision), now);
        // Approve gives "approved", so the audit action becomes "approval-approved" and the event
        // type "fuse.approval.approved.v1".
        string eventSuffix = ToEventSuffix(action, targetStatus);
        FuseApprovalAuditRecord audit = CreateAudit(existing, request.ActorUid, surface, "approval-" + eventSuffix, "succeeded", request.Rationale, request.EvidenceRef);
        // The outbox event carries the target status, not the stored one, and is stamped with the
        // same "now" as the decision.
        FuseIntegrationOutboxEventRecord outbox = CreateOutbox(existing, "fuse.approval." + eventSuffix + ".v1", targetStatus, surface, now);
        // Approve mints a lease to the original requester, scoped to the serialized requested
        // scope. It is valid for 15 minutes from now, with one use and none consumed. The final
        // argument is the uppercase hex of a new GUID's 16 bytes, which is 32 characters.
        FuseApprovalLeaseRecord lease = action != FuseApprovalDecisionAction.Approve ? null : new FuseApprovalLeaseRecord(NewUid(), existing.ApprovalRequestUid, existing.Requester.SubjectUid, JsonSerializer.Serialize(existing.RequestedScope, JsonOptions), now, now.AddMinutes(15.0), 1, 0, null, Convert.ToHexString(Guid.NewGuid().ToByteArray()));
        // Decision, status change, audit, outbox event and optional lease go to the repository in
        // a single call. A null result passes through.
        return await repository.DecideAsync(existing.ApprovalRequestUid, decision, targetStatus, audit, outbox, lease, cancellationToken).ConfigureAwait(false);
    }

    private static FuseApprovalAuditRecord CreateAudit(FuseApprovalRequestRecord request, string actorUid, string surface, string action, string outcome, string? rationale, string? evidenceRef, string? traceId = null)
    {
        // Each audit row gets a new event uid, and Id 0 is passed for it. The request's
        // correlation uid links the row back to its request, and the timestamp is taken here, not
        // from the caller.
        return new FuseApprovalAuditRecord(0L, NewUid(), request.ApprovalRequestUid, actorUid.Trim(), surface.Trim(), action, outcome, NormalizeOptional(rationale), NormalizeOptional(evidenceRef), request.CorrelationUid, traceId, DateTime.UtcNow);
    }

    private static FuseIntegrationOutboxEventRecord CreateOutbox(FuseApprovalRequestRecord request, string eventType, FuseApprovalRequestStatus status, string surface, DateTime now)
    {
        // The payload carries only the request uid, kind, status code and lowercase risk level,
        // without scope or reason.
        var data = new
        {
            approvalRequestUid = request.ApprovalRequestUid,
            requestKind = request.RequestKind,
            status = ToStatusCode(status),
            riskLevel = request.RiskLevel.ToString().ToLowerInvariant()
        };
        // The idempotency key joins the request uid, the status code and now.Ticks. The same
        // status reached twice at different instants therefore yields two distinct keys.
        var envelope = new
        {
            eventUid = NewUid(),
            schemaVersion = "1.0",
            eventType = eventType,
            occurredUtc = now,
            producer = default(DateTime?),
            source = new
            {
                area = AreaCode,
                product = ProductCode,
                module = surface,
                environment = request.EnvironmentCode
            },
            subject = new
            {
                tenant = request.TenantUid,
                approvalRequestUid = request.ApprovalRequestUid
            },
            idempotencyKey = "fs:approval-request:" + request.ApprovalRequestUid + ":" + ToStatusCode(status) + ":" + now.Ticks,
            routing = new
            {
                target = "transform",
                endpoint = "/api/elveto/operations/imports/fuse-events",
                reason = "approval-control"
            },
            data = data,
            extensions = new
            {
                traceId = (string?)null,
                correlationId = request.CorrelationUid
            }
        };
        // The aggregate type is "approval_request" with the request uid. The routing object is
        // serialized a second time on its own for its separate column.
        return new FuseIntegrationOutboxEventRecord(NewUid(), envelope.eventUid, "1.0", eventType, "approval_request", request.ApprovalRequestUid, request.TenantUid, AreaCode, ProductCode, surface, request.EnvironmentCode, JsonSerializer.Serialize(envelope, JsonOptions), envelope.idempotencyKey, JsonSerializer.Serialize(envelope.routing, JsonOptions), now, null, 0, FuseIntegrationEventStatus.Pending, null, null, null, request.CorrelationUid, null);
    }

    /// <summary>
    /// Builds the same envelope shape as CreateOutbox, but the event is keyed to the lease rather
    /// than the request.
    /// </summary>
    private static FuseIntegrationOutboxEventRecord CreateLeaseOutbox(FuseApprovalRequestRecord request, FuseApprovalLeaseRecord lease, string eventType, string surface, DateTime now)
    {
        // The use count is given as the stored count plus one, which is the count after this
        // redemption.
        var data = new
        {
            approvalRequestUid = request.ApprovalRequestUid,
            leaseUid = lease.LeaseUid,
            requestKind = request.RequestKind,
            outcome = "lease-redeemed",
            riskLevel = request.RiskLevel.ToString().ToLowerInvariant(),
            useCount = lease.UseCount + 1,
            maxUses = lease.MaxUses
        };
        // The idempotency key ends with that predicted count. A lease read with UseCount 0 gives
        // ":redeemed:1", so each redemption number of a lease maps to one key.
        var envelope = new
        {
            eventUid = NewUid(),
            schemaVersion = "1.0",
            eventType = eventType,
            occurredUtc = now,
            producer = default(DateTime?),
            source = new { area = AreaCode, product = ProductCode, module = surface, environment = request.EnvironmentCode },
            subject = new { tenant = request.TenantUid, approvalRequestUid = request.ApprovalRequestUid },
            idempotencyKey = $"fs:approval-lease:{lease.LeaseUid}:redeemed:{lease.UseCount + 1}",
            routing = new { target = "transform", endpoint = "/api/elveto/operations/imports/fuse-events", reason = "approval-control" },
            data = data,
            extensions = new { traceId = (string?)null, correlationId = request.CorrelationUid }
        };
        // The aggregate type is "approval_lease" and the aggregate uid is the lease uid, while
        // tenant and correlation come from the request.
        return new FuseIntegrationOutboxEventRecord(NewUid(), envelope.eventUid, "1.0", eventType, "approval_lease", lease.LeaseUid, request.TenantUid, AreaCode, ProductCode, surface, request.EnvironmentCode, JsonSerializer.Serialize(envelope, JsonOptions), envelope.idempotencyKey, JsonSerializer.Serialize(envelope.routing, JsonOptions), now, null, 0, FuseIntegrationEventStatus.Pending, null, null, null, request.CorrelationUid, null);
    }

    /// <summary>
    /// Only Claim and ReleaseClaim have rules of their own here. Every other action relies on the
    /// general status check in DecideAsync.
    /// </summary>
    private static void ValidateStateTransition(FuseApprovalRequestRecord existing, FuseApprovalDecisionAction action)
    {
        if (action == FuseApprovalDecisionAction.ReleaseClaim && existing.Status != FuseApprovalRequestStatus.Claimed)
        {
            throw new InvalidOperationException("Approval request '" + existing.ApprovalRequestUid + "' must be claimed before releasing a claim.");
        }
        if (action == FuseApprovalDecisionAction.Claim && existing.Status != FuseApprovalRequestStatus.Pending && existing.Status != FuseApprovalRequestStatus.Distributed)
        {
            throw new InvalidOperationException($"Approval request '{existing.ApprovalRequestUid}' cannot be claimed from status {existing.Status}.");
        }
    }

    private static string ToEventSuffix(FuseApprovalDecisionAction action, FuseApprovalRequestStatus targetStatus)
    {
        // Any action without a listed case falls back to the lowercase name of the target status.
        return action switch
        {
            FuseApprovalDecisionAction.Approve => "approved",
            FuseApprovalDecisionAction.Reject => "rejected",
            FuseApprovalDecisionAction.Claim => "claimed",
            FuseApprovalDecisionAction.ReleaseClaim => "claim-released",
            FuseApprovalDecisionAction.Defer => "deferred",
            FuseApprovalDecisionAction.HoldForReview => "held-for-review",
            FuseApprovalDecisionAction.RequestChanges => "request-changes",
            _ => targetStatus.ToString().ToLowerInvariant(),
        };
    }

    private static string ToStatusCode(FuseApprovalRequestStatus status)
    {
        // Two-word statuses become hyphenated codes, and every other status becomes its lowercase
        // enum name, so Pending becomes "pending".
        return status switch
        {
            FuseApprovalRequestStatus.HeldForReview => "held-for-review",
            FuseApprovalRequestStatus.ChangesRequested => "changes-requested",
            _ => status.ToString().ToLowerInvariant(),
        };
    }

    /// <summary>
    /// The stored policy and distribution plan are serialized with Web defaults, camelCase, which
    /// is why "distributionPlan", "approvers", "resolutionKind" and "targetUid" are read back in
    /// camelCase.
    /// </summary>
    private static string CreateRequestMetadata(FuseApprovalRequestDescriptor descriptor, FuseApprovalPolicyEvaluationRecord policy, FuseApprovalDistributionPlanRecord distributionPlan)
    {
        // This JSON is where the approver plan is kept. ReadIdentityApproverUids must still be
        // able to read whatever shape is written here, or authorization and approver filtering
        // stop matching.
        return JsonSerializer.Serialize(new
        {
            descriptor = new
            {
                kind = descriptor.Kind,
                displayName = descriptor.DisplayName,
                defaultDistribution = descriptor.DefaultDistribution,
                externalStateAdapter = descriptor.ExternalStateAdapter,
                requiredEvidence = descriptor.RequiredEvidence,
                staleWhen = descriptor.StaleWhen,
                watchPolicy = descriptor.WatchPolicy
            },
            policy = policy,
            distributionPlan = distributionPlan
        }, JsonOptions);
    }

    private static FuseApprovalQueueItemRecord ToQueueItem(FuseApprovalRequestRecord request, DateTime now)
    {
        // Dwell is whole seconds since creation, truncated toward zero and floored at zero for
        // creation times in the future. A request created 90.7 s ago gives 90.
        int dwellSeconds = Math.Max(0, (int)(now - request.CreatedUtc).TotalSeconds);
        // Seconds until expiry go negative once the deadline has passed and are null when there is
        // no expiry. An expiry 30 s ago gives -30, and IsExpired is true whenever ExpiresUtc is at
        // or before now.
        int? secondsUntilExpiry = request.ExpiresUtc.HasValue ? (int)(request.ExpiresUtc.Value - now).TotalSeconds : null;
        return new FuseApprovalQueueItemRecord(request.ApprovalRequestUid, request.TenantUid, request.ProductCode, request.EnvironmentCode, request.RequestKind, request.RiskLevel, request.Requester, request.SubjectType, request.SubjectUid, request.Status, request.CreatedUtc, request.UpdatedUtc, request.ExpiresUtc, dwellSeconds, secondsUntilExpiry, request.ExpiresUtc.HasValue && request.ExpiresUtc.Value <= now, request.CorrelationUid);
    }

    private static bool IsActiveQueueStatus(FuseApprovalRequestStatus status)
    {
        // Returns true for Pending, Distributed, Claimed, HeldForReview, Deferred and Expired.
        // Every other status counts as inactive.
        if (status != FuseApprovalRequestStatus.Pending && status != FuseApprovalRequestStatus.Distributed && status != FuseApprovalRequestStatus.Claimed && status != FuseApprovalRequestStatus.HeldForReview && status != FuseApprovalRequestStatus.Deferred)
        {
            return status == FuseApprovalRequestStatus.Expired;
        }
        return true;
    }

    private static bool RequestMatchesQueueFilters(FuseApprovalRequestRecord request, string? tenantUid, string? approverUid)
    {
        // Tenant comparison ignores case, so "Acme" matches a stored "acme".
        if (tenantUid != null && !request.TenantUid.Equals(tenantUid, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The approver filter parses each candidate's metadata JSON, and only identity approvers
        // count as matches.
        if (approverUid != null && !ReadIdentityApproverUids(request.MetadataJson).Contains(approverUid, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }
        return true;
    }

    private static void EnsureDecisionActorIsAuthorized(FuseApprovalRequestRecord approvalRequest, FuseApprovalDecisionRequest decision)
    {
        // The lazy sequence is materialized once, so the JSON is parsed a single time for both the
        // empty check and the lookup.
        string[] identityApprovers = ReadIdentityApproverUids(approvalRequest.MetadataJson).ToArray();
        if (identityApprovers.Length == 0)
        {
            throw new InvalidOperationException("Approval request '" + approvalRequest.ApprovalRequestUid + "' does not have a concrete identity approver plan.");
        }
        string actorUid = decision.ActorUid.Trim();
        // The trimmed actor is compared ignoring case against the trimmed approver uids.
        if (!identityApprovers.Contains(actorUid, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Actor '{actorUid}' is not an authorized approver for approval request '{approvalRequest.ApprovalRequestUid}'.");
        }
    }

    private static IEnumerable<string> ReadIdentityApproverUids(string? metadataJson)
    {
        // Blank or unparsable metadata yields no uids instead of throwing. During authorization
        // that means nobody may decide the request.
        if (string.IsNullOrWhiteSpace(metadataJson))
        {
            yield break;
        }
        // The parse sits in its own try block because C# forbids yield inside a try that has a
        // catch. The using below disposes the document once enumeration finishes or is abandoned.
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(metadataJson);
        }
        catch (JsonException)
        {
            yield break;
        }
        using (document)
        {
            // A missing distributionPlan, a missing approvers property or an approvers value that
            // is not an array yields nothing.
            if (!document.RootElement.TryGetProperty("distributionPlan", out var plan) || !plan.TryGetProperty("approvers", out var targets) || targets.ValueKind != JsonValueKind.Array)
            {
                yield break;
            }
            foreach (JsonElement target in targets.EnumerateArray())
            {
                // Only approvers whose resolutionKind is "identity", compared case-insensitively, count.
                // Other target types, such as groups or channels, never authorize an actor.
                if (target.TryGetProperty("resolutionKind", out var targetType) && string.Equals(targetType.GetString(), "identity", StringComparison.OrdinalIgnoreCase) && target.TryGetProperty("targetUid", out var targetUid))
                {
                    // GetString returns null for a JSON null, and the check below skips it. A
                    // number or object value would make GetString throw.
                    string uid = targetUid.GetString();
                    if (!string.IsNullOrWhiteSpace(uid))
                    {
                        yield return uid.Trim();
                    }
                }
            }
        }
    }

    private static bool IsBreachingSoon(FuseApprovalQueueItemRecord item, int breachingSoonSeconds)
    {
        // Only items that are not expired and have a non-negative countdown qualify. With a
        // threshold of 900, 600 s left is breaching soon, 1200 s is not, and an item with no
        // expiry never is.
        if (!item.IsExpired && item.SecondsUntilExpiry.HasValue && item.SecondsUntilExpiry.Value >= 0)
        {
            return item.SecondsUntilExpiry.Value <= breachingSoonSeconds;
        }
        return false;
    }

    private static IReadOnlyList<FuseApprovalTimelineItemRecord> ToTimeline(IReadOnlyList<FuseApprovalAuditRecord> audit)
    {
        // Rows are ordered by time and then by audit Id, which keeps a stable order for rows that
        // share a timestamp.
        return (from row in audit
            orderby row.OccurredUtc, row.Id
            select new FuseApprovalTimelineItemRecord(row.EventUid, row.Surface, row.Action, row.Outcome, row.ActorUid, row.Rationale, row.EvidenceRef, row.CorrelationUid, row.OccurredUtc)).ToArray();
    }

    /// <summary>
    /// Both the requester's uid and display name are required, in addition to the request's own
    /// fields.
    /// </summary>
    private static void ValidateCreateRequest(FuseApprovalRequestCreateRequest request)
    {
        Require(request.TenantUid, "TenantUid");
        Require(request.ProductCode, "ProductCode");
        Require(request.EnvironmentCode, "EnvironmentCode");
        Require(request.RequestKind, "RequestKind");
        Require(request.SubjectType, "SubjectType");
        Require(request.SubjectUid, "SubjectUid");
        Require(request.Reason, "Reason");
        Require(request.Requester.SubjectUid, "SubjectUid");
        Require(request.Requester.DisplayName, "DisplayName");
    }

    private static void ValidateLeaseRedemptionRequest(FuseApprovalLeaseRedemptionRequest request)
    {
        // Requester, surface and rationale are all mandatory, so every redemption has an
        // attributable actor and a reason.
        Require(request.Requester.SubjectUid, "SubjectUid");
        Require(request.Requester.DisplayName, "DisplayName");
        Require(request.Surface, "Surface");
        Require(request.Rationale, "Rationale");
    }

    private static void ValidateSecretReleaseRedemptionRequest(FuseSecretReleaseRedemptionRequest request)
    {
        // Same four requester fields as lease redemption, since the release path redeems through
        // RedeemLeaseAsync.
        Require(request.Requester.SubjectUid, "SubjectUid");
        Require(request.Requester.DisplayName, "DisplayName");
        Require(request.Surface, "Surface");
        Require(request.Rationale, "Rationale");
    }

    private static string ExtractSecretReferenceKey(string? scopeJson)
    {
        // A lease without scope JSON cannot name a secret, so the release is refused.
        if (string.IsNullOrWhiteSpace(scopeJson))
        {
            throw new InvalidOperationException("Secret release requires lease scope metadata.");
        }
        using JsonDocument document = JsonDocument.Parse(scopeJson);
        if (!document.RootElement.TryGetProperty("secretRef", out var secretRefElement))
        {
            throw new InvalidOperationException("Secret release requires a secretRef entry in the approved lease scope.");
        }
        string secretReferenceKey = secretRefElement.GetString();
        if (string.IsNullOrWhiteSpace(secretReferenceKey))
        {
            throw new InvalidOperationException("Secret release requires a non-empty secretRef entry in the approved lease scope.");
        }
        // The scheme check runs on the untrimmed value, so a leading space fails it. The trimmed
        // value is what gets returned.
        if (!IsApprovedSecretReference(secretReferenceKey))
        {
            throw new InvalidOperationException("Secret release requires a reference-only op:// or ens:// secret key. Plaintext secret material is not allowed.");
        }
        return secretReferenceKey.Trim();
    }

    private static bool IsApprovedSecretReference(string secretReferenceKey)
    {
        return secretReferenceKey.StartsWith("op://", StringComparison.OrdinalIgnoreCase) || secretReferenceKey.StartsWith("ens://", StringComparison.OrdinalIgnoreCase);
    }

    private static void ValidateLeaseCanBeRedeemed(FuseApprovalLeaseRecord lease, FuseApprovalLeaseRedemptionRequest request)
    {
        // The trimmed requester is compared with the stored identity ignoring case.
        if (!lease.IssuedToIdentity.Equals(request.Requester.SubjectUid.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Lease '" + lease.LeaseUid + "' was issued to a different identity.");
        }
        if (lease.RevokedUtc.HasValue)
        {
            throw new InvalidOperationException("Lease '" + lease.LeaseUid + "' has been revoked.");
        }
        // Expiry is exclusive: a lease that expires exactly now is already treated as expired.
        if (lease.ExpiresUtc <= DateTime.UtcNow)
        {
            throw new InvalidOperationException("Lease '" + lease.LeaseUid + "' has expired.");
        }
        // MaxUses 1 with UseCount 1 leaves no uses, which is the state after an approval lease's
        // single redemption.
        if (lease.UseCount >= lease.MaxUses)
        {
            throw new InvalidOperationException("Lease '" + lease.LeaseUid + "' has no remaining uses.");
        }
    }

    private FuseApprovalRequestDescriptor RequireDescriptor(string requestKind, FuseApprovalRiskLevel riskLevel)
    {
        // Used both when a request is created and when it is decided. An unknown kind throws
        // ArgumentException, while a disallowed risk level throws InvalidOperationException.
        FuseApprovalRequestDescriptor descriptor = descriptorRegistry.FindDescriptor(requestKind) ?? throw new ArgumentException("Request kind '" + requestKind + "' is not registered.", "requestKind");
        if (!descriptor.RiskLevels.Contains(riskLevel))
        {
            throw new InvalidOperationException($"Risk level '{riskLevel}' is not allowed for request kind '{descriptor.Kind}'.");
        }
        return descriptor;
    }

    private static void ValidateDecisionRequest(FuseApprovalDecisionRequest request)
    {
        // Actor uid, display name and surface are required for every decision. Rationale is
        // checked separately in DecideAsync.
        Require(request.ActorUid, "ActorUid");
        Require(request.ActorDisplayName, "ActorDisplayName");
        Require(request.Surface, "Surface");
    }

    private static void ValidateProviderRegistration(FuseProviderRegistrationRequest request)
    {
        // The two ProviderFamily checks apply to different fields, the request's and its
        // capability manifest's. The manifest uid is optional.
        Require(request.ProviderKey, "ProviderKey");
        Require(request.ProviderFamily, "ProviderFamily");
        Require(request.AdapterType, "AdapterType");
        Require(request.Owner, "Owner");
        Require(request.CapabilityManifest.AdapterKey, "AdapterKey");
        Require(request.CapabilityManifest.ProviderFamily, "ProviderFamily");
        Require(request.IngressRouteKey, "IngressRouteKey");
    }

    private static void ValidateTenantProviderBinding(FuseTenantProviderBindingRequest request)
    {
        // Request kinds and directions are not required and may normalize to empty lists.
        Require(request.TenantUid, "TenantUid");
        Require(request.EnvironmentCode, "EnvironmentCode");
        Require(request.ProviderRegistrationUid, "ProviderRegistrationUid");
        Require(request.ExternalInstallationId, "ExternalInstallationId");
        Require(request.CredentialReferenceKey, "CredentialReferenceKey");
        Require(request.WebhookSecretReferenceKey, "WebhookSecretReferenceKey");
        Require(request.ApprovedBy, "ApprovedBy");
    }

    private static void ValidateTenantOperatorPolicy(FuseTenantOperatorPolicyRecord policy)
    {
        Require(policy.TenantUid, "TenantUid");
        // Both bounds are inclusive: 1 hour up to 168 hours, which is seven days.
        if (policy.CachedSessionMaxAgeHours < 1 || policy.CachedSessionMaxAgeHours > 168)
        {
            throw new ArgumentException("Cached session max age must be between 1 and 168 hours.", "CachedSessionMaxAgeHours");
        }
        // Surfaces are normalized before they are counted, so a list of only blanks or duplicates
        // of blanks fails.
        if (NormalizeList(policy.EnabledApprovalSurfaces).Count == 0)
        {
            throw new ArgumentException("At least one enabled approval surface is required.", "EnabledApprovalSurfaces");
        }
        Require(policy.WatchApprovalMode, "WatchApprovalMode");
    }

    private static void ValidateInboxEvent(FuseIntegrationInboxEventRequest request)
    {
        Require(request.ProviderKey, "ProviderKey");
        Require(request.TenantProviderBindingUid, "TenantProviderBindingUid");
        Require(request.ExternalEventId, "ExternalEventId");
        Require(request.IdempotencyKey, "IdempotencyKey");
        Require(request.ResolvedTenantUid, "ResolvedTenantUid");
        Require(request.ApprovalRequestUid, "ApprovalRequestUid");
        // Events with unverified signatures are refused before any idempotency lookup or write.
        if (!request.SignatureVerified)
        {
            throw new InvalidOperationException("Inbound approval actions require a verified provider signature.");
        }
    }

    private static void ValidateNotificationAttemptRequest(FuseApprovalNotificationAttemptRequest request)
    {
        Require(request.ApprovalRequestUid, "ApprovalRequestUid");
        Require(request.ChannelKey, "ChannelKey");
        Require(request.TargetUid, "TargetUid");
        Require(request.TargetDisplayName, "TargetDisplayName");
        Require(request.TargetType, "TargetType");
        Require(request.DeliveryAddressHash, "DeliveryAddressHash");
        Require(request.TemplateKey, "TemplateKey");
        // Rejects values that look like raw delivery addresses: any "@" character, or an http or
        // https prefix matched ignoring case.
        if (request.DeliveryAddressHash.Contains('@', StringComparison.Ordinal) || request.DeliveryAddressHash.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || request.DeliveryAddressHash.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Notification attempts must store delivery-address hashes or references only, not raw email addresses or callback URLs.");
        }
    }

    private static void ValidateMobilePushDeviceRegistrationRequest(FuseMobilePushDeviceRegistrationRequest request)
    {
        Require(request.TenantUid, "TenantUid");
        Require(request.OperatorUid, "OperatorUid");
        Require(request.DeviceUid, "DeviceUid");
        Require(request.InstallationId, "InstallationId");
        Require(request.DeviceTokenHash, "DeviceTokenHash");
        Require(request.AppVersion, "AppVersion");
        Require(request.EnvironmentCode, "EnvironmentCode");
        Require(request.RegisteredBy, "RegisteredBy");
        string tokenHash = request.DeviceTokenHash.Trim();
        // The value needs a "sha256:" prefix, at least 32 characters after it and no whitespace
        // anywhere in the trimmed value. "sha256:" followed by 64 hex digits passes, while
        // "sha256:abc" fails on length.
        if (!tokenHash.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) || tokenHash.Substring("sha256:".Length).Trim().Length < 32 || tokenHash.Any(char.IsWhiteSpace))
        {
            throw new InvalidOperationException("Mobile push device registrations must store a sha256 token hash only; raw APNS/FCM tokens belong in the push provider, not Fuse.");
        }
    }

    private static string CreateNotificationIdempotencyKey(FuseApprovalRequestRecord approval, FuseApprovalNotificationAttemptRequest request)
    {
        // The parts are joined with colons. The request uid keeps its case, and the other three
        // parts are trimmed and lowercased.
        return string.Join(':', "fs", "notification", approval.ApprovalRequestUid, request.ChannelKey.Trim().ToLowerInvariant(), request.TargetUid.Trim().ToLowerInvariant(), request.TemplateKey.Trim().ToLowerInvariant());
    }

    private static IReadOnlyList<FuseEvidenceSourceSummaryRecord> CreateEvidenceSources(int approvalRequestCount, int providerRegistrationCount, int tenantProviderBindingCount, int mobilePushRegistrationCount, int notificationAttemptCount)
    {
        // Only the counts come from the caller. The keys, labels, paths, scopes and descriptions
        // of the five sources are fixed text.
        return new[]
        {
            new FuseEvidenceSourceSummaryRecord("approval-requests", "Approval requests", approvalRequestCount, "/api/fuse/approval-requests/{approvalRequestUid}", "request-specific", "Request detail exposes decisions, audit events, metadata-only leases, outbox events, and timeline rows by approval request UID."),
            new FuseEvidenceSourceSummaryRecord("provider-registrations", "Provider registrations", providerRegistrationCount, "/api/fuse/provider-intake/providers", "tenant-scoped", "Provider posture includes adapter capabilities and ingress posture without credential material."),
            new FuseEvidenceSourceSummaryRecord("tenant-provider-bindings", "Tenant provider bindings", tenantProviderBindingCount, "/api/fuse/provider-intake/bindings", "reference-only", "Binding posture is counted without returning credential or webhook secret reference values in the evidence preview."),
            new FuseEvidenceSourceSummaryRecord("mobile-push-registrations", "Mobile push registrations", mobilePushRegistrationCount, "/api/fuse/notifications/mobile-push-registrations", "value-blind", "Mobile registration evidence is counted without token hashes, installation IDs, or push provider secrets."),
            new FuseEvidenceSourceSummaryRecord("notification-attempts", "Notification attempts", notificationAttemptCount, "/api/fuse/notifications/attempts", "value-blind", "Notification delivery evidence is counted without payload JSON, delivery hashes, or approval subject values.")
        };
    }

    private static FuseRequesterIdentity NormalizeRequester(FuseRequesterIdentity requester)
    {
        // The copy trims uid and display name and leaves every other requester field unchanged.
        return requester with
        {
            SubjectUid = requester.SubjectUid.Trim(),
            DisplayName = requester.DisplayName.Trim()
        };
    }

    private static IReadOnlyDictionary<string, string> NormalizeDictionary(IReadOnlyDictionary<string, string>? values)
    {
        if (values != null)
        {
            // Null values become empty strings, and the result looks up keys ignoring case.
            return (from pair in values
                where !string.IsNullOrWhiteSpace(pair.Key)
                select pair).ToDictionary(pair => pair.Key.Trim(), pair => (pair.Value == null) ? string.Empty : pair.Value.Trim(), StringComparer.OrdinalIgnoreCase);
        }
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<string> NormalizeList(IReadOnlyList<string>? values)
    {
        if (values != null)
        {
            // Deduplication ignores case and keeps the first occurrence, so ["A", "a"] becomes
            // ["A"].
            return (from value in values
                where !string.IsNullOrWhiteSpace(value)
                select value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
        return Array.Empty<string>();
    }

    private static string? NormalizeOptional(string? value)
    {
        // Blank input becomes null, which callers treat as "not supplied".
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }
        return null;
    }

    private static void Require(string? value, string name)
    {
        // Whitespace-only counts as missing, and the name also becomes the exception's parameter
        // name.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(name + " is required.", name);
        }
    }

    private static string NewUid()
    {
        // Version 7 GUIDs begin with a timestamp, so uids created later generally sort after
        // earlier ones.
        return Guid.CreateVersion7().ToString("D");
    }
}
