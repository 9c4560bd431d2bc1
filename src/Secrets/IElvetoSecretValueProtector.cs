/*
 * Protect builds an encrypted value record from a request, and Unprotect turns such a record back
 * into a string using the secret's metadata.
 */
using Elveto.Fuse.Domain.Secrets;

namespace Elveto.Fuse.Modules.Secrets;

public interface IElvetoSecretValueProtector
{
    ElvetoSecretEncryptedValueRecord Protect(ElvetoSecretValueProtectionRequest request);
    string Unprotect(ElvetoSecretEncryptedValueRecord encryptedValue, ElvetoSecretMetadataRecord metadata);
}
