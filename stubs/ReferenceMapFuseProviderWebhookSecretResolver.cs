// Stand-in for the secret broker that live hosts use to fetch webhook signing secrets. It knows
// only the reference keys and secrets the host hands it; nothing is fetched from elsewhere.
using Elveto.Fuse.Domain.Approvals;
using Elveto.Fuse.Modules.Approvals;

namespace Elveto.Fuse.Stubs;

/// <summary>
/// Resolves a binding's WebhookSecretReferenceKey (trimmed, ignoring case) from the host's map.
/// An unknown reference is refused with a message that names the reference, never a secret.
/// </summary>
public sealed class ReferenceMapFuseProviderWebhookSecretResolver : IFuseProviderWebhookSecretResolver
{
    private readonly Dictionary<string, string> secrets;

    public ReferenceMapFuseProviderWebhookSecretResolver(IReadOnlyDictionary<string, string> secretsByReferenceKey)
    {
        secrets = secretsByReferenceKey.ToDictionary(pair => pair.Key.Trim(), pair => pair.Value, StringComparer.OrdinalIgnoreCase);
    }

    public Task<string?> ResolveWebhookSecretAsync(FuseTenantProviderBindingRecord tenantBinding, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string referenceKey = tenantBinding.WebhookSecretReferenceKey.Trim();
        return secrets.TryGetValue(referenceKey, out string? secret)
            ? Task.FromResult<string?>(secret)
            : throw new InvalidOperationException($"No webhook secret is known for reference '{referenceKey}'.");
    }
}
