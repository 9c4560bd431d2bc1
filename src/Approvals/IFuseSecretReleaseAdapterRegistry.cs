/*
 * Selects one secret release adapter from an adapter key and a secret reference key.
 */
namespace Elveto.Fuse.Modules.Approvals;

public interface IFuseSecretReleaseAdapterRegistry
{
    IFuseSecretReleaseAdapter Resolve(string adapterKey, string secretReferenceKey);
}
