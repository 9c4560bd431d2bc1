namespace Elveto.Fuse.Domain.Secrets;

public enum ElvetoSecretStatus
{
    Active,
    Disabled
}

/// <summary>
/// Catalog metadata of one secret; it never holds the secret's value.
/// </summary>
public sealed record ElvetoSecretMetadataRecord(
    string ReferenceKey,
    string TenantUid,
    string EnvironmentCode,
    string ProductCode,
    string ScopePath,
    string SecretName,
    string SecretUid,
    ElvetoSecretStatus Status,
    string CurrentVersion,
    string KeyVersion,
    string PolicyVersion)
{
    public bool IsActive => Status == ElvetoSecretStatus.Active;

    public static ElvetoSecretMetadataRecord FromReference(
        ElvetoSecretReference reference,
        string secretUid,
        ElvetoSecretStatus status,
        string currentVersion,
        string keyVersion,
        string policyVersion)
        => new(
            reference.ReferenceKey,
            reference.TenantUid,
            reference.EnvironmentCode,
            reference.ProductCode,
            reference.ScopePath,
            reference.SecretName,
            secretUid,
            status,
            currentVersion,
            keyVersion,
            policyVersion);
}

/// <summary>
/// An encrypted value as the protector wrote it: nonce, ciphertext and tag in base64, for the
/// secret and versions it was bound to.
/// </summary>
public sealed record ElvetoSecretEncryptedValueRecord(
    string SecretUid,
    string ValueVersion,
    string KeyVersion,
    string Nonce,
    string Ciphertext,
    string Tag,
    DateTime CreatedUtc);

public sealed record ElvetoSecretValueProtectionRequest(ElvetoSecretMetadataRecord Metadata, string Value);

public sealed record ElvetoSecretValueBootstrapRequest(string ReferenceKey, string Value);

/// <summary>
/// What a write leaves behind for the caller; it never holds the value.
/// </summary>
public sealed record ElvetoSecretValueWriteReceipt(
    string SecretUid,
    string ReferenceKey,
    string ValueVersion,
    string KeyVersion,
    DateTime WrittenUtc);

public sealed record ElvetoSecretValueReleaseRecord(
    string LeaseUid,
    string ApprovalRequestUid,
    string ReferenceKey,
    string SecretUid,
    string ValueVersion,
    string Value,
    DateTime ReleasedUtc);
