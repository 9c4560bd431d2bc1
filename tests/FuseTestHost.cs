/*
 * Builds a Fuse container the way a host would and gives tests short helpers to create, approve
 * and list requests, register providers and bind them to the tenant. Build returns the root
 * provider after registering one request kind, and every helper runs through Call, which resolves
 * services in a scope of its own per step. NewRequest, By and Release build request records from
 * fixed defaults that tests assert against, so changing a default can change what they check.
 */
using Elveto.Fuse.Domain.Approvals;
using Elveto.Fuse.Modules;
using Elveto.Fuse.Modules.Approvals;
using Microsoft.Extensions.DependencyInjection;

namespace Elveto.Fuse.Tests;

/// <summary>
/// Builds the container a host would: its own registrations first, then AddFuseApplication and the
/// GitHub and Teams scaffolds, then one registered request kind.
/// </summary>
internal static class FuseTestHost
{
    /// <summary>
    /// Default tenant for NewRequest and BindAsync; tests that list inbox events by tenant rely on
    /// it.
    /// </summary>
    public const string Tenant = "tenant-a";
    /// <summary>
    /// The one kind Build registers, used for every new request and as the only kind BindAsync
    /// binds.
    /// </summary>
    public const string Kind = "deploy.production";

    /// <summary>
    /// Its uid "req-1" matches Release's default subjectUid.
    /// </summary>
    public static readonly FuseRequesterIdentity Requester = new("req-1", "Requester One");

    public static ServiceProvider Build(Action<IServiceCollection>? hostRegistrations = null)
    {
        var services = new ServiceCollection();
        // Host registrations go in before the application's own, so a test can supply a service
        // such as a webhook secret resolver ahead of them.
        hostRegistrations?.Invoke(services);
        services.AddFuseApplication();
        services.AddFuseProviderAdapterScaffolding(options =>
        {
            options.EnableGitHub = true;
            options.EnableTeams = true;
        });
        // ValidateScopes makes resolving a scoped service from the root provider throw, which is
        // why helpers go through Call; ValidateOnBuild makes a registration that cannot be
        // constructed fail here rather than mid-test.
        var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateScopes = true, ValidateOnBuild = true });
        // The kind allows only Low and Medium risk and every decision action; NewRequest defaults
        // to Medium so it fits.
        provider.GetRequiredService<IFuseApprovalRequestDescriptorRegistry>().Register(new FuseApprovalRequestDescriptor(
            Kind,
            "Production deploy",
            [FuseApprovalRiskLevel.Low, FuseApprovalRiskLevel.Medium],
            Enum.GetValues<FuseApprovalDecisionAction>(),
            "first-decision-wins"));
        return provider;
    }

    /// <summary>
    /// Runs one call in a scope of its own, as a host's request would.
    /// </summary>
    public static Task<T> Call<T>(this ServiceProvider provider, Func<IFuseApprovalService, Task<T>> call)
        => provider.Call<IFuseApprovalService, T>(call);

    /// <summary>
    /// The await sits inside the using, so the scope is disposed only after the call's task
    /// completes.
    /// </summary>
    public static async Task<T> Call<TService, T>(this ServiceProvider provider, Func<TService, Task<T>> call)
        where TService : notnull
    {
        using var scope = provider.CreateScope();
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public static FuseApprovalRequestCreateRequest NewRequest(
        string approverUids = "alice;bob",
        string? secretRef = null,
        DateTime? expiresUtc = null,
        string tenantUid = Tenant,
        FuseApprovalRiskLevel riskLevel = FuseApprovalRiskLevel.Medium)
    {
        // approverUids is always set as a semicolon-separated list; secretRef is added only when
        // given.
        var scope = new Dictionary<string, string> { ["approverUids"] = approverUids };
        if (secretRef is not null)
        {
            scope["secretRef"] = secretRef;
        }

        // A null expiresUtc is passed through as is.
        return new FuseApprovalRequestCreateRequest(tenantUid, "FS", "prod", Kind, riskLevel, Requester, "service", "svc-1", "Release 42", scope, expiresUtc);
    }

    /// <summary>
    /// The display name is the uid plus " name" and the surface is "web"; rationale defaults to an
    /// empty string, not null.
    /// </summary>
    public static FuseApprovalDecisionRequest By(string actorUid, string? rationale = "") => new(actorUid, actorUid + " name", "web", rationale);

    public static Task<FuseApprovalRequestRecord> CreateAsync(this ServiceProvider provider, FuseApprovalRequestCreateRequest? request = null)
        => provider.Call(service => service.CreateApprovalRequestAsync(request ?? NewRequest()));

    /// <summary>
    /// Creates a request and approves it as alice; returns the requester's lease.
    /// </summary>
    public static async Task<FuseApprovalLeaseRecord> ApprovedLeaseAsync(this ServiceProvider provider, string secretRef)
    {
        var request = await provider.CreateAsync(NewRequest(secretRef: secretRef));
        await provider.Call(service => service.ApproveAsync(request.ApprovalRequestUid, By("alice")));
        // Assert.Single fails unless approving as alice yields exactly one lease.
        return Assert.Single(await provider.Call(service => service.ListLeasesAsync(request.ApprovalRequestUid)));
    }

    public static FuseSecretReleaseRedemptionRequest Release(string subjectUid = "req-1", string adapterKey = "")
        => new(new FuseRequesterIdentity(subjectUid, "Requester"), "api", "deploy needs it", null, adapterKey);

    /// <summary>
    /// Names derive from the key, e.g. "github" gives "github-family", "github.adapter" and
    /// "github-ingress".
    /// </summary>
    public static Task<FuseProviderRegistrationRecord> RegisterProviderAsync(this ServiceProvider provider, string providerKey)
        => provider.Call(service => service.RegisterProviderAsync(new FuseProviderRegistrationRequest(
            providerKey, providerKey + "-family", "webhook", "platform-team",
            new FuseProviderCapabilityManifestRecord(null, providerKey + ".adapter", providerKey + "-family"),
            providerKey + "-ingress", "notes")));

    public static Task<FuseTenantProviderBindingRecord> BindAsync(this ServiceProvider provider, FuseProviderRegistrationRecord registration, string installationId, params string[] directions)
        => provider.Call(service => service.CreateTenantProviderBindingAsync(new FuseTenantProviderBindingRequest(
            Tenant, "prod", registration.ProviderRegistrationUid, installationId,
            "op://vault/" + registration.ProviderKey + "/credential", "op://vault/" + registration.ProviderKey + "/webhook",
            [Kind], directions, "admin")));
}
