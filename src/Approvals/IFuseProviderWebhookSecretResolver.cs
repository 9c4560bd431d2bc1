/*
 * Fetches, asynchronously, the webhook secret for a tenant provider binding; the result may be
 * null.
 */
using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals;

public interface IFuseProviderWebhookSecretResolver
{
    Task<string?> ResolveWebhookSecretAsync(FuseTenantProviderBindingRecord tenantBinding, CancellationToken cancellationToken = default);
}
