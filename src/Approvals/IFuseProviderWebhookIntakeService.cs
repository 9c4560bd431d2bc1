/*
 * Takes one provider webhook intake request and returns the integration inbox event record
 * produced for it.
 */
using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals;

public interface IFuseProviderWebhookIntakeService
{
    Task<FuseIntegrationInboxEventRecord> ProcessWebhookAsync(FuseProviderWebhookIntakeRequest request, CancellationToken cancellationToken = default);
}
