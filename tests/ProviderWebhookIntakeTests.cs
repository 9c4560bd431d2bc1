/*
 * Drives provider webhook intake end to end: a host whose secret resolver maps the GitHub and
 * Teams webhook references to one test secret, a registered and bound provider, a created request,
 * then a webhook sent through IFuseProviderWebhookIntakeService. Tests then check the returned
 * inbox event, the recorded decisions and the request status. Signatures are HMAC-SHA256 over the
 * exact payload text, so any payload change needs a fresh signature. Other cases cover refusal
 * codes, binding lookups, repeated deliveries, the default resolver and which adapters the
 * scaffolding registers.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Elveto.Fuse.Domain.Approvals;
using Elveto.Fuse.Modules;
using Elveto.Fuse.Modules.Approvals;
using Elveto.Fuse.Stubs;
using Microsoft.Extensions.DependencyInjection;
using static Elveto.Fuse.Tests.FuseTestHost;

namespace Elveto.Fuse.Tests;

public sealed class ProviderWebhookIntakeTests
{
    /// <summary>
    /// Sending a GitHub webhook with the Teams route is how the route_mismatch case is produced.
    /// </summary>
    private const string GitHubRoute = "/api/fuse/inbox/github/decision-actions";
    private const string TeamsRoute = "/api/fuse/inbox/teams/decision-actions";
    private const string Secret = "whsec-test";

    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets a fresh container; both map
    /// keys match the webhook references BindAsync builds for "github" and "teams".
    /// </summary>
    private readonly ServiceProvider host = Build(services => services.AddSingleton<IFuseProviderWebhookSecretResolver>(
        new ReferenceMapFuseProviderWebhookSecretResolver(new Dictionary<string, string>
        {
            ["op://vault/github/webhook"] = Secret,
            ["op://vault/teams/webhook"] = Secret,
        })));

    /// <summary>
    /// Format is "sha256=" plus lowercase hex of HMAC-SHA256 over the UTF-8 payload; passing
    /// another secret yields a signature that must fail validation.
    /// </summary>
    private static string Sign(string payload, string secret = Secret)
        => "sha256=" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();

    /// <summary>
    /// The installation id 42 matches the "42" binding and sender login is the deciding actor;
    /// extra lets a test add a field, such as a token-like value for the plaintext check.
    /// </summary>
    private static string GitHubPayload(string approvalRequestUid, string action = "approve", int installation = 42, object? extra = null)
        => JsonSerializer.Serialize(new
        {
            installation = new { id = installation },
            sender = new { login = "octocat" },
            pull_request = new { state = "open", head = new { sha = "abc123" } },
            fuse = new { approvalRequestUid, action, rationale = "looks good" },
            extra,
        });

    private static FuseProviderWebhookIntakeRequest GitHub(string payload, string delivery = "delivery-1", string? signature = null, string route = GitHubRoute)
    {
        // The signature is computed over the final payload unless one is given.
        var headers = new Dictionary<string, string> { ["x-hub-signature-256"] = signature ?? Sign(payload) };
        // An empty delivery drops the delivery header entirely, which produces
        // missing_delivery_id.
        if (delivery.Length > 0)
        {
            headers["X-GitHub-Delivery"] = delivery;
        }

        return new FuseProviderWebhookIntakeRequest("github", route, headers, payload, "github", "Decided in GitHub", new Dictionary<string, string>());
    }

    private async Task<(FuseApprovalRequestRecord Request, FuseTenantProviderBindingRecord Binding)> GitHubReadyAsync(params string[] directions)
    {
        // With no directions given the binding allows "inbox-webhook"; octocat is listed as an
        // approver so the GitHub sender may decide.
        var binding = await host.BindAsync(await host.RegisterProviderAsync("github"), "42", directions.Length == 0 ? ["inbox-webhook"] : directions);
        return (await host.CreateAsync(NewRequest(approverUids: "octocat;alice")), binding);
    }

    private Task<FuseIntegrationInboxEventRecord> SendAsync(FuseProviderWebhookIntakeRequest webhook)
        => host.Call<IFuseProviderWebhookIntakeService, FuseIntegrationInboxEventRecord>(intake => intake.ProcessWebhookAsync(webhook));

    [Fact]
    public async Task GitHub_signed_approve_approves_the_request_as_the_sender()
    {
        var (request, binding) = await GitHubReadyAsync();

        var inbox = await SendAsync(GitHub(GitHubPayload(request.ApprovalRequestUid)));

        Assert.Equal((FuseIntegrationEventStatus.Processed, binding.TenantProviderBindingUid, "42"), (inbox.Status, inbox.TenantProviderBindingUid, inbox.ExternalInstallationId));
        var decision = Assert.Single(await host.Call(service => service.ListDecisionsAsync(request.ApprovalRequestUid)));
        // The GitHub delivery id is stored as the decision's provider revision.
        Assert.Equal((FuseApprovalDecisionAction.Approve, "octocat", "github", "looks good", "delivery-1"), (decision.Action, decision.ActorUid, decision.Surface, decision.Rationale, decision.ProviderRevision));
        Assert.Equal(FuseApprovalRequestStatus.Approved, (await host.Call(service => service.GetApprovalRequestAsync(request.ApprovalRequestUid)))!.Status);
    }

    [Fact]
    public async Task Teams_signed_reject_with_a_rationale_rejects_the_request_as_the_actor()
    {
        // The binding's "team-7" matches the payload's installationId, and user-9 is the only
        // approver.
        await host.BindAsync(await host.RegisterProviderAsync("teams"), "team-7", "inbox-webhook");
        var request = await host.CreateAsync(NewRequest(approverUids: "user-9"));
        var payload = JsonSerializer.Serialize(new
        {
            tenant = new { installationId = "team-7" },
            actor = new { userId = "user-9", displayName = "Dana Reviewer" },
            fuse = new { approvalRequestUid = request.ApprovalRequestUid, action = "reject", rationale = "not this week", cardVersion = "3" },
        });
        // Teams carries its id in X-Teams-Activity-Id and its signature in X-Teams-Signature,
        // signed with the same secret.
        var headers = new Dictionary<string, string> { ["X-Teams-Activity-Id"] = "activity-1", ["X-Teams-Signature"] = Sign(payload) };

        await SendAsync(new FuseProviderWebhookIntakeRequest("teams", TeamsRoute, headers, payload, "teams", "Decided in Teams", new Dictionary<string, string>()));

        var decision = Assert.Single(await host.Call(service => service.ListDecisionsAsync(request.ApprovalRequestUid)));
        Assert.Equal((FuseApprovalDecisionAction.Reject, "user-9", "Dana Reviewer", "not this week"), (decision.Action, decision.ActorUid, decision.ActorDisplayName, decision.Rationale));
        Assert.Equal(FuseApprovalRequestStatus.Rejected, (await host.Call(service => service.GetApprovalRequestAsync(request.ApprovalRequestUid)))!.Status);
    }

    [Fact]
    public async Task Webhooks_failing_validation_are_refused_with_their_failure_code_and_decide_nothing()
    {
        var (request, _) = await GitHubReadyAsync();
        var payload = GitHubPayload(request.ApprovalRequestUid);
        // Each entry differs from a valid webhook in one respect, so each error must name that one
        // failure code.
        var refusals = new (FuseProviderWebhookIntakeRequest Webhook, string Code)[]
        {
            (GitHub(payload, signature: Sign(payload, "wrong-secret")), "signature_invalid"),
            (GitHub(payload, delivery: ""), "missing_delivery_id"),
            (GitHub(payload, route: TeamsRoute), "route_mismatch"),
            (GitHub(GitHubPayload(request.ApprovalRequestUid, extra: new { token = "ghp_plaintext" })), "plaintext_secret_detected"),
            (GitHub(GitHubPayload(request.ApprovalRequestUid, action: "escalate")), "unsupported_action"),
        };

        foreach (var (webhook, code) in refusals)
        {
            var error = await Assert.ThrowsAsync<ArgumentException>(() => SendAsync(webhook));
            Assert.Contains(code, error.Message);
            // The error message must not echo the token-like value found in the payload.
            Assert.DoesNotContain("ghp_plaintext", error.Message);
        }

        // Refused webhooks leave neither a decision nor an inbox event behind.
        Assert.Empty(await host.Call(service => service.ListDecisionsAsync(request.ApprovalRequestUid)));
        Assert.Empty(await host.Call(service => service.ListProviderInboxEventsAsync(Tenant)));
    }

    [Fact]
    public async Task Teams_webhook_without_an_activity_id_is_refused()
    {
        await host.BindAsync(await host.RegisterProviderAsync("teams"), "team-7", "inbox-webhook");
        // The payload is validly signed and names a bound installation, so only the missing
        // activity id can cause the refusal.
        var payload = """{"tenant":{"installationId":"team-7"}}""";

        var error = await Assert.ThrowsAsync<ArgumentException>(() => SendAsync(new FuseProviderWebhookIntakeRequest("teams", TeamsRoute, new Dictionary<string, string> { ["X-Teams-Signature"] = Sign(payload) }, payload, "teams", "Decided in Teams", new Dictionary<string, string>())));
        Assert.Contains("missing_activity_id", error.Message);
    }

    [Fact]
    public async Task Webhooks_are_refused_without_an_active_binding_that_allows_inbox_webhooks()
    {
        // The binding allows only "outbox-notify".
        var (request, _) = await GitHubReadyAsync("outbox-notify");

        // Installation 99 has no binding, so lookup fails with KeyNotFoundException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => SendAsync(GitHub(GitHubPayload(request.ApprovalRequestUid, installation: 99))));
        // Installation 42 is bound but without the inbox-webhook direction.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => SendAsync(GitHub(GitHubPayload(request.ApprovalRequestUid))));
        Assert.Contains("inbox-webhook", error.Message);
        // A payload with no installation at all is refused as invalid input.
        await Assert.ThrowsAsync<ArgumentException>(() => SendAsync(GitHub("""{"sender":{"login":"octocat"}}""")));
    }

    [Fact]
    public async Task The_same_delivery_twice_returns_the_stored_inbox_event_and_decides_once()
    {
        var (request, _) = await GitHubReadyAsync();
        var webhook = GitHub(GitHubPayload(request.ApprovalRequestUid));

        var first = await SendAsync(webhook);
        // A repeat of the same delivery id returns an equal stored event instead of deciding
        // again.
        Assert.Equal(first, await SendAsync(webhook));
        Assert.Single(await host.Call(service => service.ListDecisionsAsync(request.ApprovalRequestUid)));
    }

    [Fact]
    public async Task The_default_secret_resolver_refuses_every_webhook_after_the_binding_is_found()
    {
        // No host registrations, so the application's default secret resolver is used; the error
        // names the reference it could not resolve.
        using var defaultHost = Build();
        await defaultHost.BindAsync(await defaultHost.RegisterProviderAsync("github"), "42", "inbox-webhook");

        using var scope = defaultHost.CreateScope();
        var intake = scope.ServiceProvider.GetRequiredService<IFuseProviderWebhookIntakeService>();
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => intake.ProcessWebhookAsync(GitHub(GitHubPayload("any"))));
        Assert.Contains("op://vault/github/webhook", error.Message);
    }

    [Fact]
    public void Scaffolding_registers_only_enabled_providers_and_resolves_them_ignoring_case()
    {
        // Only Teams is enabled, in a separate container built without the test host's validation
        // options.
        var services = new ServiceCollection().AddFuseApplication().AddFuseProviderAdapterScaffolding(options => options.EnableTeams = true);
        using var teamsOnly = services.BuildServiceProvider();
        var registry = teamsOnly.GetRequiredService<IFuseProviderAdapterRegistry>();

        Assert.Equal(["teams"], registry.ProviderKeys);
        // Keys are matched after trimming and regardless of case.
        Assert.IsType<FuseTeamsProviderAdapterScaffold>(registry.GetWebhookValidator(" TEAMS "));
        Assert.IsType<FuseTeamsProviderAdapterScaffold>(registry.GetInboundActionNormalizer("Teams"));
        Assert.Throws<KeyNotFoundException>(() => registry.GetWebhookValidator("github"));
        // The shared host enabled both providers, so both keys are listed.
        Assert.Equal(["github", "teams"], host.GetRequiredService<IFuseProviderAdapterRegistry>().ProviderKeys);
    }
}
