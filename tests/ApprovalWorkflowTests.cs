/*
 * Drives the approval, intake, notification and evidence services end to end through a container
 * built by FuseTestHost, mostly via its Call helper, and checks what each service call returns and
 * what it records. Tests start from request creation and move through claims, decisions, leases,
 * secret release, provider bindings, inbox webhooks, notification attempts, push devices and
 * evidence previews. Many tests seed data through one service and then read it back through
 * another, so they also check that every view reads the same stored rows. Each test gets a fresh
 * container, so nothing written in one test is seen by another.
 */
using System.Text.Json;
using Elveto.Fuse.Domain.Approvals;
using Elveto.Fuse.Modules.Approvals;
using Elveto.Fuse.Modules.Secrets;
using Elveto.Fuse.Domain.Secrets;
using Microsoft.Extensions.DependencyInjection;
using static Elveto.Fuse.Tests.FuseTestHost;

namespace Elveto.Fuse.Tests;

public sealed class ApprovalWorkflowTests
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so this field gives every test its
    /// own container and in-memory state.
    /// </summary>
    private readonly ServiceProvider host = Build();

    [Fact]
    public void Container_resolves_the_host_facing_services()
    {
        using var scope = host.CreateScope();
        // Checks the concrete types registered behind the four interfaces a host calls, resolved
        // inside a scope.
        Assert.IsType<FuseApprovalService>(scope.ServiceProvider.GetRequiredService<IFuseApprovalService>());
        Assert.IsType<FuseProviderWebhookIntakeService>(scope.ServiceProvider.GetRequiredService<IFuseProviderWebhookIntakeService>());
        Assert.IsType<ElvetoSecretValueWriteService>(scope.ServiceProvider.GetRequiredService<IElvetoSecretValueWriteService>());
        Assert.IsType<ElvetoSecretValueReleaseService>(scope.ServiceProvider.GetRequiredService<IElvetoSecretValueReleaseService>());
    }

    [Fact]
    public void Services_the_host_registered_before_AddFuseApplication_are_kept()
    {
        // Records the order in which the host's own factories run, which proves they were used
        // instead of being replaced.
        var hostFactories = new List<string>();
        using var provider = Build(services =>
        {
            services.AddScoped<IFuseApprovalService>(sp => { hostFactories.Add("approvals"); return ActivatorUtilities.CreateInstance<FuseApprovalService>(sp); });
            services.AddScoped<IFuseProviderWebhookIntakeService>(sp => { hostFactories.Add("intake"); return ActivatorUtilities.CreateInstance<FuseProviderWebhookIntakeService>(sp); });
        });
        using var scope = provider.CreateScope();
        // Resolving only the intake service also runs the approvals factory, because the intake
        // service is built with an IFuseApprovalService. So "intake" is recorded first and
        // "approvals" second.
        scope.ServiceProvider.GetRequiredService<IFuseProviderWebhookIntakeService>();

        Assert.Equal(["intake", "approvals"], hostFactories);
    }

    [Fact]
    public async Task Request_kinds_are_listed_and_found_ignoring_case()
    {
        // Exactly one request kind is registered in a default container.
        var kinds = await host.Call(service => service.ListRequestKindDescriptorsAsync());

        Assert.Equal(Kind, Assert.Single(kinds).Kind);
        // The lookup trims and ignores case, and returns the same descriptor instance that the
        // list returned.
        Assert.Same(kinds[0], host.GetRequiredService<IFuseApprovalRequestDescriptorRegistry>().FindDescriptor(" DEPLOY.Production "));
        Assert.Null(host.GetRequiredService<IFuseApprovalRequestDescriptorRegistry>().FindDescriptor("other"));
    }

    [Fact]
    public async Task Tenant_operator_policy_defaults_stores_upserts_and_refuses_hours_out_of_range()
    {
        // A tenant with no stored policy still gets a policy, marked by the default source.
        var fallback = await host.Call(service => service.GetTenantOperatorPolicyAsync("tenant-z"));
        Assert.Equal("fuse-default-tenant-policy", fallback.Source);

        // The blank Source is not stored as given. Reading the policy back shows the service sets
        // its own source on save.
        await host.Call(service => service.UpsertTenantOperatorPolicyAsync(fallback with { CachedSessionMaxAgeHours = 24, Source = " " }));
        // The tenant uid is trimmed on lookup, so " tenant-z " finds the policy stored for
        // "tenant-z".
        var stored = await host.Call(service => service.GetTenantOperatorPolicyAsync(" tenant-z "));
        Assert.Equal((24, "fuse-tenant-policy"), (stored.CachedSessionMaxAgeHours, stored.Source));

        // 24 hours is accepted while 169 and 0 are refused, so the bounds lie between those
        // values.
        await Assert.ThrowsAsync<ArgumentException>(() => host.Call(service => service.UpsertTenantOperatorPolicyAsync(fallback with { CachedSessionMaxAgeHours = 169 })));
        await Assert.ThrowsAsync<ArgumentException>(() => host.Call(service => service.UpsertTenantOperatorPolicyAsync(fallback with { CachedSessionMaxAgeHours = 0 })));
        // An enabled-surfaces list with a blank entry is refused like an out-of-range hour.
        await Assert.ThrowsAsync<ArgumentException>(() => host.Call(service => service.UpsertTenantOperatorPolicyAsync(fallback with { EnabledApprovalSurfaces = [" "] })));
    }

    [Fact]
    public async Task Create_request_plans_scoped_identity_approvers_with_one_audit_row_and_outbox_event()
    {
        // The default request from CreateAsync has a scope that produces an identity plan, which
        // the decision tests below depend on.
        var request = await host.CreateAsync();

        Assert.Equal(FuseApprovalRequestStatus.Pending, request.Status);
        using var metadata = JsonDocument.Parse(request.MetadataJson);
        // The distribution plan is stored as JSON inside the request metadata, under
        // distributionPlan.approvers, with one target per approver.
        var approvers = metadata.RootElement.GetProperty("distributionPlan").GetProperty("approvers").EnumerateArray()
            .Select(target => (target.GetProperty("targetUid").GetString(), target.GetProperty("resolutionKind").GetString()));
        Assert.Equal([("alice", "identity"), ("bob", "identity")], approvers);
        // Creating a request writes exactly one audit row and one outbox event. The later counts
        // in other tests build on this.
        var audit = Assert.Single(await host.Call(service => service.ListAuditAsync(request.ApprovalRequestUid)));
        Assert.Equal("approval-request-created", audit.Action);
        Assert.Equal("fuse.approval.requested.v1", Assert.Single(await host.Call(service => service.ListOutboxEventsAsync(request.ApprovalRequestUid))).EventType);
    }

    [Fact]
    public async Task Create_request_refuses_an_unknown_kind_a_disallowed_risk_and_a_missing_field()
    {
        // An unknown kind fails argument validation (ArgumentException), while a High risk on a
        // known kind is refused as an invalid operation.
        await Assert.ThrowsAsync<ArgumentException>(() => host.CreateAsync(NewRequest() with { RequestKind = "unknown" }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.CreateAsync(NewRequest(riskLevel: FuseApprovalRiskLevel.High)));
        // A blank reason counts as missing.
        await Assert.ThrowsAsync<ArgumentException>(() => host.CreateAsync(NewRequest() with { Reason = " " }));
        // Nothing from the three refused creations was stored.
        Assert.Empty(await host.Call(service => service.ListPendingApprovalsAsync()));
    }

    [Fact]
    public async Task Queue_views_filter_by_tenant_and_approver_and_count_health()
    {
        // This request expired a minute ago but was never decided, so it still counts as pending
        // and as active-expired.
        var expired = await host.CreateAsync(NewRequest(expiresUtc: DateTime.UtcNow.AddMinutes(-1)));
        // Expires in five minutes, which is inside the breaching-soon window. Its only approver is
        // carol.
        var soon = await host.CreateAsync(NewRequest(approverUids: "carol", expiresUtc: DateTime.UtcNow.AddMinutes(5)));
        var otherTenant = await host.CreateAsync(NewRequest(tenantUid: "tenant-b"));
        // Claiming moves the other tenant's request out of the pending list.
        await host.Call(service => service.ClaimAsync(otherTenant.ApprovalRequestUid, By("bob")));

        // Pending covers only the two unclaimed requests, across all tenants.
        Assert.Equal(2, (await host.Call(service => service.ListPendingApprovalsAsync())).Count);
        // Filtering by tenant drops tenant-b. The order returned puts the expired request before
        // the one expiring soon.
        Assert.Equal([expired.ApprovalRequestUid, soon.ApprovalRequestUid], (await host.Call(service => service.ListApprovalQueueAsync(tenantUid: Tenant))).Select(item => item.ApprovalRequestUid));
        // The approver filter ignores case, so "CAROL" matches carol's request.
        Assert.Equal([soon.ApprovalRequestUid], (await host.Call(service => service.ListApprovalQueueAsync(approverUid: "CAROL"))).Select(item => item.ApprovalRequestUid));

        var health = await host.Call(service => service.GetApprovalQueueHealthAsync());
        // Total 3 = 2 pending + 1 claimed. Breaching-soon and active-expired each count one of the
        // pending requests.
        Assert.Equal((3, 2, 1, 1, 1), (health.TotalCount, health.PendingCount, health.ClaimedCount, health.BreachingSoonCount, health.ActiveExpiredCount));
        // The expired request heads the attention list.
        Assert.Equal(expired.ApprovalRequestUid, health.AttentionItems[0].ApprovalRequestUid);
    }

    [Fact]
    public async Task Request_detail_gathers_decisions_audit_leases_outbox_and_timeline()
    {
        var request = await host.CreateAsync();
        // The decision "ship it" is the rationale and creates a lease.
        await host.Call(service => service.ApproveAsync(request.ApprovalRequestUid, By("alice", "ship it")));

        var detail = await host.Call(service => service.GetApprovalRequestDetailAsync(request.ApprovalRequestUid));
        Assert.Equal(FuseApprovalRequestStatus.Approved, detail.Request.Status);
        Assert.Equal(FuseApprovalDecisionAction.Approve, Assert.Single(detail.Decisions).Action);
        Assert.Single(detail.Leases);
        // Two outbox events: one from creation and one from approval.
        Assert.Equal(2, detail.OutboxEvents.Count);
        Assert.Equal(["approval-request-created", "approval-approved"], detail.Timeline.Select(item => item.Action));
        // The detail view returns the same records as the single-purpose getters.
        Assert.Equal(detail.Request, await host.Call(service => service.GetApprovalRequestAsync(request.ApprovalRequestUid)));
        Assert.Equal(detail.Decisions, await host.Call(service => service.ListDecisionsAsync(request.ApprovalRequestUid)));
        // An unknown uid gives null rather than an exception.
        Assert.Null(await host.Call(service => service.GetApprovalRequestDetailAsync("missing")));
    }

    [Fact]
    public async Task Claim_release_and_approve_by_a_planned_approver_issue_one_lease_to_the_requester()
    {
        var request = await host.CreateAsync();

        Assert.Equal(FuseApprovalRequestStatus.Claimed, (await host.Call(service => service.ClaimAsync(request.ApprovalRequestUid, By("bob"))))!.Status);
        // Passing null for the rationale is accepted when releasing a claim.
        Assert.Equal(FuseApprovalRequestStatus.Pending, (await host.Call(service => service.ReleaseClaimAsync(request.ApprovalRequestUid, By("bob", null))))!.Status);
        Assert.Equal(FuseApprovalRequestStatus.Claimed, (await host.Call(service => service.ClaimAsync(request.ApprovalRequestUid, By("bob", null))))!.Status);
        // Alice may approve while bob holds the claim. The approver uid is trimmed and compared
        // ignoring case.
        Assert.Equal(FuseApprovalRequestStatus.Approved, (await host.Call(service => service.ApproveAsync(request.ApprovalRequestUid, By(" ALICE ", null))))!.Status);

        var outbox = await host.Call(service => service.ListOutboxEventsAsync(request.ApprovalRequestUid));
        // Create, claim, release, claim and approve each emit an event with its own idempotency
        // key. The repeated claim does not reuse the first claim's key.
        Assert.Equal(5, outbox.Select(row => row.IdempotencyKey).Distinct().Count());

        var lease = Assert.Single(await host.Call(service => service.ListLeasesAsync(request.ApprovalRequestUid)));
        // The lease goes to the requester "req-1", not to the approver, and allows one use that is
        // not yet spent.
        Assert.Equal(("req-1", 1, 0), (lease.IssuedToIdentity, lease.MaxUses, lease.UseCount));
    }

    [Fact]
    public async Task Reject_defer_hold_and_request_changes_set_their_status_and_need_a_rationale()
    {
        // Each entry pairs a non-approving decision method with the status it should set.
        var decisions = new (Func<IFuseApprovalService, string, FuseApprovalDecisionRequest, Task<FuseApprovalRequestRecord>> Decide, FuseApprovalRequestStatus Status)[]
        {
            ((service, uid, decision) => service.RejectAsync(uid, decision), FuseApprovalRequestStatus.Rejected),
            ((service, uid, decision) => service.DeferAsync(uid, decision), FuseApprovalRequestStatus.Deferred),
            ((service, uid, decision) => service.HoldForReviewAsync(uid, decision), FuseApprovalRequestStatus.HeldForReview),
            ((service, uid, decision) => service.RequestChangesAsync(uid, decision), FuseApprovalRequestStatus.ChangesRequested),
        };

        foreach (var (decide, status) in decisions)
        {
            var request = await host.CreateAsync();
            // Without a rationale each decision fails with ArgumentException before any state
            // changes. The next call then succeeds on the same request.
            await Assert.ThrowsAsync<ArgumentException>(() => host.Call(service => decide(service, request.ApprovalRequestUid, By("alice"))));
            Assert.Equal(status, (await host.Call(service => decide(service, request.ApprovalRequestUid, By("alice", "because"))))!.Status);
            // Only approval issues a lease.
            Assert.Empty(await host.Call(service => service.ListLeasesAsync(request.ApprovalRequestUid)));
        }
    }

    [Fact]
    public async Task Decisions_refuse_an_outsider_a_decided_request_a_wrong_claim_state_and_a_disallowed_action()
    {
        var request = await host.CreateAsync();

        // mallory is not in the planned approvers, so the decision is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.ApproveAsync(request.ApprovalRequestUid, By("mallory"))));
        // Releasing a claim that was never taken is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.ReleaseClaimAsync(request.ApprovalRequestUid, By("alice"))));
        await host.Call(service => service.ApproveAsync(request.ApprovalRequestUid, By("alice")));
        // Once approved, the request refuses any further decision, including one from another
        // planned approver.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.RejectAsync(request.ApprovalRequestUid, By("bob", "late"))));
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.ClaimAsync(request.ApprovalRequestUid, By("bob"))));
        // Deciding on an unknown request returns null instead of throwing.
        Assert.Null(await host.Call(service => service.ApproveAsync("missing", By("alice"))));

        var registry = host.GetRequiredService<IFuseApprovalRequestDescriptorRegistry>();
        var pending = await host.CreateAsync();
        // Registering a descriptor under an existing kind replaces it for requests made earlier
        // too, so the pending request can now only be rejected.
        registry.Register(registry.FindDescriptor(Kind)! with { AllowedActions = [FuseApprovalDecisionAction.Reject] });
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.ApproveAsync(pending.ApprovalRequestUid, By("alice"))));
        // The refused calls added no decision to the first request.
        Assert.Single(await host.Call(service => service.ListDecisionsAsync(request.ApprovalRequestUid)));
    }

    [Fact]
    public async Task Decision_without_an_identity_plan_is_refused()
    {
        // Without a requested scope no concrete identity plan is made. The request is still
        // created, but every decision on it is refused.
        var request = await host.CreateAsync(NewRequest() with { RequestedScope = null });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.ApproveAsync(request.ApprovalRequestUid, By("alice"))));
        Assert.Contains("concrete identity approver plan", error.Message);
    }

    [Fact]
    public async Task Lease_is_redeemed_once_by_the_requester_only()
    {
        var lease = await host.ApprovedLeaseAsync("op://vault/item/field");
        // The requester identity from FuseTestHost, the one the lease was issued to.
        var redeem = new FuseApprovalLeaseRedemptionRequest(Requester, "api", "deploy");

        // Another identity is refused, and that attempt does not use up the single use.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.RedeemLeaseAsync(lease.LeaseUid, redeem with { Requester = new FuseRequesterIdentity("bob", "Bob") })));
        var redemption = await host.Call(service => service.RedeemLeaseAsync(lease.LeaseUid, redeem));
        // Redeeming one of MaxUses 1 leaves zero remaining. The next attempt is then refused.
        Assert.Equal((1, 0), (redemption!.UseCount, redemption.RemainingUses));
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.RedeemLeaseAsync(lease.LeaseUid, redeem)));
        // An unknown lease gives null.
        Assert.Null(await host.Call(service => service.RedeemLeaseAsync("missing", redeem)));
    }

    [Fact]
    public async Task Secret_release_gives_a_metadata_only_receipt_from_the_adapter_of_the_reference()
    {
        var opLease = await host.ApprovedLeaseAsync("op://vault/item/field");
        var receipt = await host.Call(service => service.ReleaseSecretLeaseAsync(opLease.LeaseUid, Release()));
        Assert.Equal(("onepassword.connect", "metadata-only", 0), (receipt.AdapterKey, receipt.ReleaseMode, receipt.RemainingUsesAfterRelease));

        const string key = "ens://tenant-a/prod/fs/deploy/db-password";
        await host.GetRequiredService<IWritableElvetoSecretsCatalog>().UpsertMetadataAsync(InMemoryElvetoSecretsCatalog.CreateMetadata(key, "sec-1"));
        var ensLease = await host.ApprovedLeaseAsync(key);
        Assert.Equal("elveto.secrets", (await host.Call(service => service.ReleaseSecretLeaseAsync(ensLease.LeaseUid, Release()))).AdapterKey);
    }

    [Fact]
    public async Task Secret_release_refuses_unregistered_inactive_plaintext_and_mismatched_adapter_references_without_spending_the_lease()
    {
        const string disabled = "ens://tenant-a/prod/fs/deploy/disabled";
        // Registered but Disabled, so the catalog knows it but treats it as inactive.
        await host.GetRequiredService<IWritableElvetoSecretsCatalog>().UpsertMetadataAsync(InMemoryElvetoSecretsCatalog.CreateMetadata(disabled, "sec-2", ElvetoSecretStatus.Disabled));
        var unregistered = await host.ApprovedLeaseAsync("ens://tenant-a/prod/fs/deploy/unknown");
        var inactive = await host.ApprovedLeaseAsync(disabled);
        // A value that is not a reference at all.
        var plaintext = await host.ApprovedLeaseAsync("hunter2");
        var op = await host.ApprovedLeaseAsync("op://vault/item/field");

        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.ReleaseSecretLeaseAsync(unregistered.LeaseUid, Release())));
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.ReleaseSecretLeaseAsync(inactive.LeaseUid, Release())));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.ReleaseSecretLeaseAsync(plaintext.LeaseUid, Release())));
        // The error message must not echo the non-reference value back.
        Assert.DoesNotContain("hunter2", error.Message);
        // Naming an adapter that does not own the reference's scheme is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.ReleaseSecretLeaseAsync(op.LeaseUid, Release(adapterKey: "elveto.secrets"))));

        foreach (var lease in new[] { unregistered, inactive, plaintext, op })
        {
            // Every refused release left its lease unspent.
            Assert.Equal(0, (await host.Call(service => service.ListLeasesAsync(lease.ApprovalRequestUid)))[0].UseCount);
        }
    }

    [Fact]
    public async Task Providers_are_registered_bound_resolved_and_listed_for_a_tenant()
    {
        // RegisterProviderAsync and BindAsync come from FuseTestHost. The binding is for external
        // id "42" and the inbox-webhook surface.
        var registration = await host.RegisterProviderAsync("github");
        var binding = await host.BindAsync(registration, "42", "inbox-webhook");

        Assert.False(string.IsNullOrEmpty(registration.CapabilityManifest.ManifestUid));
        // The provider key is trimmed and matched ignoring case. The external id must match
        // exactly, so "43" finds nothing.
        Assert.Equal(binding, await host.Call(service => service.ResolveActiveTenantProviderBindingAsync(" GitHub ", "42")));
        Assert.Null(await host.Call(service => service.ResolveActiveTenantProviderBindingAsync("github", "43")));
        Assert.Equal(registration, Assert.Single(await host.Call(service => service.ListProviderRegistrationsForTenantAsync(Tenant))));
        Assert.Equal(binding, Assert.Single(await host.Call(service => service.ListTenantProviderBindingsAsync(Tenant, "github"))));
        // An unbound provider key gives an empty list.
        Assert.Empty(await host.Call(service => service.ListTenantProviderBindingsAsync(Tenant, "teams")));
    }

    [Fact]
    public async Task Verified_inbox_approve_decides_once_and_is_listed_for_the_tenant()
    {
        var request = await host.CreateAsync();
        // The decision arrives with a verified signature. The idempotency key carries spaces that
        // the service trims.
        var inbound = new FuseIntegrationInboxEventRequest("github", "binding-1", "delivery-1", "42", "/api/fuse/inbox/github", true, "hash", "{}", " key-1 ", Tenant, request.ApprovalRequestUid, FuseApprovalDecisionAction.Approve, "alice", "Alice", "github", "");

        // A verified Approve event is recorded and applied at once, ending Processed.
        var processed = await host.Call(service => service.ProcessInboxDecisionActionAsync(inbound));
        Assert.Equal(FuseIntegrationEventStatus.Processed, processed.Status);
        Assert.Equal(FuseApprovalRequestStatus.Approved, (await host.Call(service => service.GetApprovalRequestAsync(request.ApprovalRequestUid)))!.Status);
        // Replaying with the trimmed key returns the stored event instead of deciding again.
        Assert.Equal(processed, await host.Call(service => service.ProcessInboxDecisionActionAsync(inbound with { IdempotencyKey = "key-1" })));
        // The only decision cites the inbox event uid as evidence, which links the decision to its
        // webhook.
        Assert.Equal(processed.InboxUid, Assert.Single(await host.Call(service => service.ListDecisionsAsync(request.ApprovalRequestUid))).EvidenceRef);

        // An unverified signature is refused. The listing shows it left no second event.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.ProcessInboxDecisionActionAsync(inbound with { IdempotencyKey = "key-2", SignatureVerified = false })));
        Assert.Equal(processed, Assert.Single(await host.Call(service => service.ListProviderInboxEventsAsync(Tenant, "github"))));
        var summary = Assert.Single(await host.Call(service => service.ListProviderInboxLastEventSummariesAsync(Tenant)));
        // The summary per provider reports the last event and an event count of 1.
        Assert.Equal((processed.InboxUid, FuseIntegrationEventStatus.Processed, 1), (summary.LastInboxUid, summary.LastStatus, summary.EventCount));
    }

    [Fact]
    public async Task Inbox_action_other_than_approve_or_reject_is_refused_after_recording()
    {
        var request = await host.CreateAsync();
        // Defer with key "key-d". Inbox intake only acts on approve or reject.
        var inbound = new FuseIntegrationInboxEventRequest("github", "binding-1", "delivery-1", "42", "/p", true, "hash", "{}", "key-d", Tenant, request.ApprovalRequestUid, FuseApprovalDecisionAction.Defer, "alice", "Alice", "github", "later");

        // The call stores the event and then throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.ProcessInboxDecisionActionAsync(inbound)));
        // Replaying the same key returns the stored event still Pending, which shows it was kept
        // despite the refusal.
        Assert.Equal(FuseIntegrationEventStatus.Pending, (await host.Call(service => service.ProcessInboxDecisionActionAsync(inbound))).Status);
        // The request itself stays Pending.
        Assert.Equal(FuseApprovalRequestStatus.Pending, (await host.Call(service => service.GetApprovalRequestAsync(request.ApprovalRequestUid)))!.Status);
    }

    [Fact]
    public async Task Audit_and_outbox_are_listed_whole_and_per_request()
    {
        var first = await host.CreateAsync();
        var second = await host.CreateAsync();
        // Audit rows: two creations plus one approval make three. The second request owns two of
        // them.
        await host.Call(service => service.ApproveAsync(second.ApprovalRequestUid, By("bob")));

        // A null request uid lists the whole audit trail.
        Assert.Equal(3, (await host.Call(service => service.ListAuditAsync(null!))).Count);
        Assert.Equal(3, (await host.Call(service => service.ListOutboxEventsAsync())).Count);
        Assert.Equal(2, (await host.Call(service => service.ListAuditAsync(second.ApprovalRequestUid))).Count);
        // Outbox rows name their request in AggregateUid.
        Assert.Equal(first.ApprovalRequestUid, Assert.Single(await host.Call(service => service.ListOutboxEventsAsync(first.ApprovalRequestUid))).AggregateUid);
    }

    [Fact]
    public async Task Provider_intake_diagnostics_report_status_posture_and_failure_categories()
    {
        // github is bound and gets a verified event below. jira is registered but never bound.
        var github = await host.BindAsync(await host.RegisterProviderAsync("github"), "42", "inbox-webhook");
        await host.RegisterProviderAsync("jira");
        var request = await host.CreateAsync();
        await host.Call(service => service.ProcessInboxDecisionActionAsync(new FuseIntegrationInboxEventRequest("github", github.TenantProviderBindingUid, "d-1", "42", "/p", true, "hash", "{}", "key-1", Tenant, request.ApprovalRequestUid, FuseApprovalDecisionAction.Approve, "alice", "Alice", "github", "")));
        // A dead-letter event is written straight to the repository. Its error text is "category:
        // reason", which the diagnostics split apart.
        var deadLetter = new FuseIntegrationInboxEventRecord("in-9", "jira", "b-9", "e-9", "9", "/p", false, DateTime.UtcNow, null, "h", "{}", "k-9", FuseIntegrationEventStatus.DeadLetter, 1, null, "signature_invalid: bad hmac", DateTime.UtcNow, "c-9", null, Tenant);
        await host.GetRequiredService<IFuseApprovalRepository>().RecordInboxEventAsync(deadLetter);

        var diagnostics = await host.Call(service => service.GetProviderIntakeDiagnosticsAsync());

        var rows = diagnostics.Providers.ToDictionary(row => row.ProviderKey);
        // teams appears although this test never registers it.
        Assert.Equal(["github", "jira", "teams"], rows.Keys);
        // The assertions require that a binding with a verified event reports Verified. Its
        // reference posture is RotationDue.
        Assert.Equal((FuseWebhookIntakeStatus.Verified, FuseBindingReferencePosture.RotationDue), (rows["github"].WebhookIntakeStatus, rows["github"].BindingReferencePosture));
        // With no binding, jira stays Configured and its reference is reported missing.
        Assert.Equal((FuseWebhookIntakeStatus.Configured, FuseBindingReferencePosture.MissingReference), (rows["jira"].WebhookIntakeStatus, rows["jira"].BindingReferencePosture));
        Assert.Equal(FuseWebhookIntakeStatus.Configured, rows["teams"].WebhookIntakeStatus);
        var failure = Assert.Single(diagnostics.FailureCategories);
        // The category code is the text before the colon, which also yields the label. The text
        // after it is the sample reason, tied to the provider of the event.
        Assert.Equal(("signature_invalid", "Signature invalid", "jira", "bad hmac"), (failure.CategoryCode, failure.Label, failure.ProviderKey, failure.SampleReason));
    }

    [Fact]
    public async Task Notification_attempts_queue_once_and_move_through_sent_failed_and_dead_letter()
    {
        var request = await host.CreateAsync();
        // The delivery address is given as a hash rather than a raw address.
        var notify = new FuseApprovalNotificationAttemptRequest(request.ApprovalRequestUid, "Email", "alice", "Alice", "identity", "sha256:abc", "approval-requested");

        var queued = await host.Call(service => service.QueueNotificationAttemptAsync(notify));
        // The idempotency key joins request uid, lowercased channel, target uid and template. So
        // "Email" becomes "email".
        Assert.Equal($"fs:notification:{request.ApprovalRequestUid}:email:alice:approval-requested", queued.IdempotencyKey);
        // Because of the lowercasing, "EMAIL" maps to the same key and returns the existing
        // attempt.
        Assert.Equal(queued, await host.Call(service => service.QueueNotificationAttemptAsync(notify with { ChannelKey = "EMAIL" })));
        Assert.Equal(queued, Assert.Single(await host.Call(service => service.ListNotificationAttemptsAsync(status: FuseApprovalNotificationAttemptStatus.Queued))));

        var retryAt = DateTime.UtcNow.AddMinutes(5);
        // The error text is trimmed and the retry time is kept on the attempt.
        var failed = await host.Call(service => service.MarkNotificationAttemptFailedAsync(queued.NotificationAttemptUid, " smtp down ", retryAt));
        Assert.Equal((FuseApprovalNotificationAttemptStatus.Failed, retryAt, "smtp down"), (failed!.Status, failed.NextAttemptUtc, failed.LastError));
        var sent = await host.Call(service => service.MarkNotificationAttemptSentAsync(queued.NotificationAttemptUid, "trace-1"));
        // Sending clears the last error. After one failure and one send the attempt count is 2.
        Assert.Equal((FuseApprovalNotificationAttemptStatus.Sent, (string?)null, 2), (sent!.Status, sent.LastError, sent.AttemptCount));
        // Even after Sent, a failure can still be recorded. With deadLetter it ends as DeadLetter,
        // clears the retry time and stamps DeadLetterUtc.
        var dead = await host.Call(service => service.MarkNotificationAttemptFailedAsync(queued.NotificationAttemptUid, "bounced", retryAt, deadLetter: true));
        Assert.Equal((FuseApprovalNotificationAttemptStatus.DeadLetter, (DateTime?)null), (dead!.Status, dead.NextAttemptUtc));
        Assert.NotNull(dead.DeadLetterUtc);
    }

    [Fact]
    public async Task Notification_attempts_refuse_raw_addresses_and_unknown_requests()
    {
        var request = await host.CreateAsync();
        var notify = new FuseApprovalNotificationAttemptRequest(request.ApprovalRequestUid, "email", "alice", "Alice", "identity", "alice@example.test", "approval-requested");

        // A raw email address in the hash field is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.QueueNotificationAttemptAsync(notify)));
        // A URL is refused as well.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.QueueNotificationAttemptAsync(notify with { DeliveryAddressHash = "https://hooks.example.test/x" })));
        // "ref-1" gets past that field check, but the unknown request is still refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.QueueNotificationAttemptAsync(notify with { ApprovalRequestUid = "missing", DeliveryAddressHash = "ref-1" })));
        // None of the three refusals queued anything.
        Assert.Empty(await host.Call(service => service.ListNotificationAttemptsAsync()));
    }

    [Fact]
    public async Task Mobile_push_devices_register_reregister_in_place_and_refuse_raw_tokens()
    {
        // The token hash takes the form "sha256:" followed by 64 hex characters.
        var device = new FuseMobilePushDeviceRegistrationRequest(Tenant, "alice", "phone-1", FuseMobilePushPlatform.Ios, "install-1", "sha256:" + new string('a', 64), "1.0", "prod", "alice");

        var first = await host.Call(service => service.RegisterMobilePushDeviceAsync(device));
        // Registering the same device again updates it in place and keeps its registration uid.
        var again = await host.Call(service => service.RegisterMobilePushDeviceAsync(device with { AppVersion = "1.1" }));
        Assert.Equal((first.RegistrationUid, "1.1"), (again.RegistrationUid, again.AppVersion));
        Assert.Equal(again, Assert.Single(await host.Call(service => service.ListMobilePushDeviceRegistrationsAsync(Tenant))));

        // A raw device token is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.RegisterMobilePushDeviceAsync(device with { DeviceTokenHash = "apns-raw-token-0123456789abcdef0123456789" })));
        // A sha256 prefix with too short a digest is refused too.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Call(service => service.RegisterMobilePushDeviceAsync(device with { DeviceTokenHash = "sha256:short" })));
    }

    [Fact]
    public async Task Evidence_preview_counts_a_tenants_requests_by_status_and_source_with_its_filters()
    {
        var approved = await host.CreateAsync();
        await host.Call(service => service.ApproveAsync(approved.ApprovalRequestUid, By("alice")));
        await host.CreateAsync();
        // This request belongs to tenant-b and is left out of the preview for the default tenant.
        await host.CreateAsync(NewRequest(tenantUid: "tenant-b"));
        await host.BindAsync(await host.RegisterProviderAsync("github"), "42", "inbox-webhook");

        var preview = await host.Call(service => service.GetTenantEvidencePackagePreviewAsync(Tenant));
        // Two requests for the tenant, one approved and one pending. Only the pending one counts
        // as active.
        Assert.Equal((2, 1), (preview.ApprovalRequestCount, preview.ActiveApprovalCount));
        Assert.Equal(new Dictionary<string, int> { ["approved"] = 1, ["pending"] = 1 }, preview.ApprovalStatusCounts);
        // Counts per evidence source, in the order the preview lists its sources.
        Assert.Equal([2, 1, 1, 0, 0], preview.EvidenceSources.Select(source => source.Count));

        // Filtering by Approved and by a window starting at the approved request's creation leaves
        // only that request in the sample.
        var filtered = await host.Call(service => service.GetTenantEvidencePackagePreviewAsync(Tenant, status: FuseApprovalRequestStatus.Approved, fromUtc: approved.CreatedUtc, toUtc: DateTime.UtcNow));
        Assert.Equal([approved.ApprovalRequestUid], filtered.SampleApprovalRequestUids);
        Assert.Equal(0, (await host.Call(service => service.GetTenantEvidencePackagePreviewAsync(Tenant, requestKind: "other"))).ApprovalRequestCount);
        // A window whose start is after its end is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => host.Call(service => service.GetTenantEvidencePackagePreviewAsync(Tenant, DateTime.UtcNow, DateTime.UtcNow.AddDays(-1))));
    }
}
