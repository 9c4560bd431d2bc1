using Elveto.Fuse.Domain.Secrets;

namespace Elveto.Fuse.Modules.Secrets;

/// <summary>
/// Catalog used where no catalog is registered. It knows the reference format only and holds no
/// metadata, so no reference resolves and the release adapter refuses every one as unregistered.
/// </summary>
public sealed class ReferenceOnlyElvetoSecretsCatalog : IElvetoSecretsCatalog
{
    public Task<ElvetoSecretMetadataRecord?> ResolveMetadataAsync(string referenceKey, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<ElvetoSecretMetadataRecord?>(null);
    }
}
