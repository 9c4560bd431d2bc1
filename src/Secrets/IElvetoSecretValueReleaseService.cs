/*
 * Releases a secret value against a lease uid, taking the same redemption request type as
 * IFuseApprovalService.ReleaseSecretLeaseAsync.
 */
using Elveto.Fuse.Domain.Approvals;
using Elveto.Fuse.Domain.Secrets;

namespace Elveto.Fuse.Modules.Secrets;

public interface IElvetoSecretValueReleaseService
{
    Task<ElvetoSecretValueReleaseRecord> ReleaseValueAsync(string leaseUid, FuseSecretReleaseRedemptionRequest request, CancellationToken cancellationToken = default);
}
