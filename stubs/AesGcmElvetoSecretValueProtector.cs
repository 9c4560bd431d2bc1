// Stand-in for the key-management service that live hosts use to protect secret values. It does
// real AES-GCM encryption with the one key the host hands it; there is no key store or rotation.
using System.Security.Cryptography;
using System.Text;
using Elveto.Fuse.Domain.Secrets;
using Elveto.Fuse.Modules.Secrets;

namespace Elveto.Fuse.Stubs;

/// <summary>
/// Encrypts with AES-GCM under the host's key. The secret uid, value version and key version are
/// the associated data, so a record decrypts only for the secret and versions it was written for;
/// any change to it fails authentication.
/// </summary>
public sealed class AesGcmElvetoSecretValueProtector : IElvetoSecretValueProtector
{
    private readonly byte[] key;

    public AesGcmElvetoSecretValueProtector(byte[] key)
    {
        if (key.Length is not (16 or 24 or 32))
        {
            throw new ArgumentException("An AES key of 16, 24 or 32 bytes is required.", nameof(key));
        }

        this.key = key.ToArray();
    }

    public ElvetoSecretEncryptedValueRecord Protect(ElvetoSecretValueProtectionRequest request)
    {
        ElvetoSecretMetadataRecord metadata = request.Metadata;
        byte[] plaintext = Encoding.UTF8.GetBytes(request.Value);
        byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        byte[] ciphertext = new byte[plaintext.Length];
        byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];
        using (var aes = new AesGcm(key, tag.Length))
        {
            aes.Encrypt(nonce, plaintext, ciphertext, tag, AssociatedData(metadata.SecretUid, metadata.CurrentVersion, metadata.KeyVersion));
        }

        CryptographicOperations.ZeroMemory(plaintext);
        return new ElvetoSecretEncryptedValueRecord(
            metadata.SecretUid,
            metadata.CurrentVersion,
            metadata.KeyVersion,
            Convert.ToBase64String(nonce),
            Convert.ToBase64String(ciphertext),
            Convert.ToBase64String(tag),
            DateTime.UtcNow);
    }

    public string Unprotect(ElvetoSecretEncryptedValueRecord encryptedValue, ElvetoSecretMetadataRecord metadata)
    {
        byte[] ciphertext = Convert.FromBase64String(encryptedValue.Ciphertext);
        byte[] tag = Convert.FromBase64String(encryptedValue.Tag);
        byte[] plaintext = new byte[ciphertext.Length];
        using var aes = new AesGcm(key, tag.Length);
        // The uid comes from the catalog's metadata, so a record stored under another secret fails.
        aes.Decrypt(Convert.FromBase64String(encryptedValue.Nonce), ciphertext, tag, plaintext, AssociatedData(metadata.SecretUid, encryptedValue.ValueVersion, encryptedValue.KeyVersion));
        return Encoding.UTF8.GetString(plaintext);
    }

    private static byte[] AssociatedData(string secretUid, string valueVersion, string keyVersion)
        => Encoding.UTF8.GetBytes(string.Join('\u001F', secretUid, valueVersion, keyVersion));
}
