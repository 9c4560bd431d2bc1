/*
 * Registers the Fuse approval, secrets and provider-webhook services with the dependency-injection
 * container. Every single registration uses TryAdd, so a host that registers its own
 * implementation before these calls keeps it. Provider adapter scaffolding is opt-in, through a
 * combined options callback or separate GitHub and Teams entry points. Each entry point copies and
 * trims the caller's options into a fresh instance, then registers the scaffold as both a webhook
 * validator and an inbound action normalizer.
 */
using Elveto.Fuse.Modules.Approvals;
using Elveto.Fuse.Modules.Secrets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Elveto.Fuse.Modules;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddFuseApplication(this IServiceCollection services)
    {
        services.TryAddSingleton<IFuseApprovalRequestDescriptorRegistry, InMemoryFuseApprovalRequestDescriptorRegistry>();
        services.TryAddSingleton<IFuseProviderAdapterRegistry, FuseProviderAdapterRegistry>();
        services.TryAddSingleton<IFuseApprovalPolicyEvaluator, DefaultFuseApprovalPolicyEvaluator>();
        services.TryAddSingleton<IFuseApproverResolver, DefaultFuseApproverResolver>();
        services.TryAddSingleton<IFuseApprovalDistributionPlanner, DefaultFuseApprovalDistributionPlanner>();
        services.TryAddSingleton<InMemoryElvetoSecretsCatalog>();
        // Both catalog interfaces resolve to the one concrete singleton, so metadata written
        // through the writable interface is visible to readers of the read-only one.
        services.TryAddSingleton<IWritableElvetoSecretsCatalog>(provider =>
            provider.GetRequiredService<InMemoryElvetoSecretsCatalog>());
        services.TryAddSingleton<IElvetoSecretsCatalog>(provider =>
            provider.GetRequiredService<InMemoryElvetoSecretsCatalog>());
        services.TryAddSingleton<IElvetoSecretEncryptedValueStore, InMemoryElvetoSecretEncryptedValueStore>();
        services.TryAddSingleton<IElvetoSecretValueProtector, RejectingElvetoSecretValueProtector>();
        // The write, release and intake services are scoped. They may depend on singletons such as
        // the catalog and value store, which are shared across scopes.
        services.TryAddScoped<IElvetoSecretValueWriteService, ElvetoSecretValueWriteService>();
        services.TryAddScoped<IElvetoSecretValueReleaseService, ElvetoSecretValueReleaseService>();
        services.TryAddScoped<IFuseSecretReleaseAdapterRegistry, FuseSecretReleaseAdapterRegistry>();
        // TryAddEnumerable adds each adapter type at most once, so both adapters end up in the
        // enumerable set and repeated calls add no duplicates.
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IFuseSecretReleaseAdapter, OnePasswordMetadataOnlySecretReleaseAdapter>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IFuseSecretReleaseAdapter, ElvetoSecretsMetadataOnlySecretReleaseAdapter>());
        services.TryAddScoped<IFuseProviderWebhookSecretResolver, RejectingFuseProviderWebhookSecretResolver>();
        services.TryAddSingleton<IFuseApprovalRepository, InMemoryFuseApprovalRepository>();
        services.TryAddScoped<IFuseApprovalService, FuseApprovalService>();
        services.TryAddScoped<IFuseProviderWebhookIntakeService, FuseProviderWebhookIntakeService>();
        return services;
    }

    public static IServiceCollection AddFuseProviderAdapterScaffolding(
        this IServiceCollection services,
        Action<FuseProviderAdapterScaffoldingRegistrationOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        // The callback works on a fresh options object; nothing is registered unless it turns on
        // GitHub or Teams.
        var options = new FuseProviderAdapterScaffoldingRegistrationOptions();
        configure(options);

        if (options.EnableGitHub)
        {
            // Resolves to the private overload taking the options object directly, so the nested
            // GitHub options are trimmed and registered as configured.
            AddFuseGitHubProviderAdapterScaffolding(services, options.GitHub);
        }

        if (options.EnableTeams)
        {
            AddFuseTeamsProviderAdapterScaffolding(services, options.Teams);
        }

        return services;
    }

    public static IServiceCollection AddFuseGitHubProviderAdapterScaffolding(
        this IServiceCollection services,
        Action<FuseGitHubProviderAdapterScaffoldingOptions>? configure = null)
    {
        // A null callback yields default-constructed options.
        return AddFuseGitHubProviderAdapterScaffolding(services, BuildOptions(configure));
    }

    public static IServiceCollection AddFuseTeamsProviderAdapterScaffolding(
        this IServiceCollection services,
        Action<FuseTeamsProviderAdapterScaffoldingOptions>? configure = null)
    {
        return AddFuseTeamsProviderAdapterScaffolding(services, BuildOptions(configure));
    }

    private static IServiceCollection AddFuseGitHubProviderAdapterScaffolding(
        this IServiceCollection services,
        FuseGitHubProviderAdapterScaffoldingOptions cloneFrom)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(cloneFrom);

        // The copy is taken after trimming, so later changes to the caller's options object do not
        // reach the registered instance.
        var cleaned = new FuseGitHubProviderAdapterScaffoldingOptions
        {
            ProviderKey = cloneFrom.ProviderKey.Trim(),
            IngressRoutePath = cloneFrom.IngressRoutePath.Trim(),
            TenantBindingGuidance = cloneFrom.TenantBindingGuidance.Trim(),
            SecretReferenceGuidance = cloneFrom.SecretReferenceGuidance.Trim(),
        };

        // Only the first registered options instance is kept; a second call with different values
        // leaves the first in place.
        services.TryAddSingleton(cleaned);
        // Two separate descriptors, so the validator and the normalizer resolve to different
        // singleton instances of the scaffold.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IFuseProviderWebhookValidator, FuseGitHubProviderAdapterScaffold>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IFuseProviderInboundActionNormalizer, FuseGitHubProviderAdapterScaffold>());
        return services;
    }

    private static IServiceCollection AddFuseTeamsProviderAdapterScaffolding(
        this IServiceCollection services,
        FuseTeamsProviderAdapterScaffoldingOptions cloneFrom)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(cloneFrom);

        // Same trimmed-copy step as the GitHub path, applied to the Teams options.
        var cleaned = new FuseTeamsProviderAdapterScaffoldingOptions
        {
            ProviderKey = cloneFrom.ProviderKey.Trim(),
            IngressRoutePath = cloneFrom.IngressRoutePath.Trim(),
            TenantBindingGuidance = cloneFrom.TenantBindingGuidance.Trim(),
            SecretReferenceGuidance = cloneFrom.SecretReferenceGuidance.Trim(),
        };

        // As with GitHub, the first options registered win and the scaffold is added at most once
        // per interface.
        services.TryAddSingleton(cleaned);
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IFuseProviderWebhookValidator, FuseTeamsProviderAdapterScaffold>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IFuseProviderInboundActionNormalizer, FuseTeamsProviderAdapterScaffold>());
        return services;
    }

    /// <summary>
    /// Creates the options with the parameterless constructor, then applies the optional callback.
    /// </summary>
    private static TOptions BuildOptions<TOptions>(Action<TOptions>? configure)
        where TOptions : class, new()
    {
        var options = new TOptions();
        configure?.Invoke(options);
        return options;
    }
}
