/*
 * Bootstraps a secret value from a request and returns a write receipt, asynchronously.
 */
using Elveto.Fuse.Domain.Secrets;

namespace Elveto.Fuse.Modules.Secrets;

public interface IElvetoSecretValueWriteService
{
    Task<ElvetoSecretValueWriteReceipt> BootstrapValueAsync(ElvetoSecretValueBootstrapRequest request, CancellationToken cancellationToken = default);
}
