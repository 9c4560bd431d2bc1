/*
 * Stores encrypted secret value records and looks up a secret's current encrypted value by secret
 * uid, which may come back null.
 */
using Elveto.Fuse.Domain.Secrets;

namespace Elveto.Fuse.Modules.Secrets;

public interface IElvetoSecretEncryptedValueStore
{
    Task<ElvetoSecretEncryptedValueRecord> StoreEncryptedValueAsync(ElvetoSecretEncryptedValueRecord encryptedValue, CancellationToken cancellationToken = default);
    Task<ElvetoSecretEncryptedValueRecord?> FindCurrentEncryptedValueAsync(string secretUid, CancellationToken cancellationToken = default);
}
