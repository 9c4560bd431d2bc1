/*
 * Secret release backend named by AdapterKey that reports which reference keys it supports,
 * validates a key asynchronously, and releases a secret for a given context.
 */
using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals;

public interface IFuseSecretReleaseAdapter
{
    string AdapterKey { get; }
    bool SupportsReference(string secretReferenceKey);
    Task ValidateReferenceAsync(string secretReferenceKey, CancellationToken cancellationToken = default);
    Task<FuseSecretReleaseRedemptionRecord> ReleaseAsync(FuseSecretReleaseContext context, CancellationToken cancellationToken = default);
}
