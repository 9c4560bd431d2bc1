using Elveto.Fuse.Domain.Secrets;

namespace Elveto.Fuse.Modules.Secrets;

/// <summary>
/// Default protector used until a host wires its key-management service. It refuses every call;
/// the message names the secret uid only, never a value.
/// </summary>
public sealed class RejectingElvetoSecretValueProtector : IElvetoSecretValueProtector
{
    public ElvetoSecretEncryptedValueRecord Protect(ElvetoSecretValueProtectionRequest request)
        => throw NotConfigured(request.Metadata.SecretUid);

    public string Unprotect(ElvetoSecretEncryptedValueRecord encryptedValue, ElvetoSecretMetadataRecord metadata)
        => throw NotConfigured(metadata.SecretUid);

    private static InvalidOperationException NotConfigured(string secretUid)
        => new($"Elveto Secrets value protector is not configured; secret '{secretUid}' cannot be protected or unprotected.");
}
