/*
 * Resolves secret metadata by reference key, possibly to null, while the writable variant also
 * upserts a metadata record and returns a non-null one.
 */
using Elveto.Fuse.Domain.Secrets;

namespace Elveto.Fuse.Modules.Secrets;

public interface IElvetoSecretsCatalog
{
    Task<ElvetoSecretMetadataRecord?> ResolveMetadataAsync(string referenceKey, CancellationToken cancellationToken = default);
}

public interface IWritableElvetoSecretsCatalog : IElvetoSecretsCatalog
{
    Task<ElvetoSecretMetadataRecord> UpsertMetadataAsync(ElvetoSecretMetadataRecord metadata, CancellationToken cancellationToken = default);
}
