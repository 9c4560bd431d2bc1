using System.Security.Cryptography;
using System.Text;
using Elveto.Fuse.Domain.Approvals;
using Elveto.Fuse.Domain.Secrets;
using Elveto.Fuse.Modules.Secrets;

namespace Elveto.Fuse.Modules.Approvals;

/// <summary>
/// Base class for metadata-only secret-release adapters. Concrete product
/// adapters own their exact external reference schemes and vault-specific
/// validation. This base never dereferences or emits secret material.
/// </summary>
public abstract class MetadataOnlyFuseSecretReleaseAdapter : IFuseSecretReleaseAdapter
{
    public abstract string AdapterKey { get; }

    public abstract bool SupportsReference(string secretReferenceKey);

    public virtual Task ValidateReferenceAsync(string secretReferenceKey, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked first, so a canceled call throws OperationCanceledException
        // rather than the unsupported-reference error.
        cancellationToken.ThrowIfCancellationRequested();
        if (!SupportsReference(secretReferenceKey))
        {
            throw new InvalidOperationException(
                $"Fuse secret-release adapter '{AdapterKey}' does not support reference '{secretReferenceKey}'.");
        }

        return Task.CompletedTask;
    }

    public virtual async Task<FuseSecretReleaseRedemptionRecord> ReleaseAsync(
        FuseSecretReleaseContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();
        // This is a virtual call, so a derived adapter's extra checks, such as the Elveto catalog
        // lookup, run here. A failure throws before any id or timestamp is created.
        await ValidateReferenceAsync(context.SecretReferenceKey, cancellationToken).ConfigureAwait(false);

        // The time is captured once, so the hashed timestamp and the record's ReleasedUtc are the
        // same instant.
        var releasedUtc = DateTime.UtcNow;
        var receiptHash = ComputeReceiptHash(
            context.Redemption.LeaseUid,
            context.SecretReferenceKey,
            context.AdapterKey,
            releasedUtc,
            context.Redemption.CorrelationUid);

        return new FuseSecretReleaseRedemptionRecord(
            RedemptionUid: $"fsr_{Guid.CreateVersion7():N}",
            LeaseUid: context.Redemption.LeaseUid,
            ApprovalRequestUid: context.Redemption.ApprovalRequestUid,
            RequestedByIdentity: context.Redemption.IssuedToIdentity,
            SecretReferenceKey: context.SecretReferenceKey,
            AdapterKey: AdapterKey,
            ReleaseMode: "metadata-only",
            LeaseIssuedUtc: context.Redemption.IssuedUtc,
            LeaseExpiresUtc: context.Redemption.ExpiresUtc,
            ReleasedUtc: releasedUtc,
            RemainingUsesAfterRelease: context.Redemption.RemainingUses,
            CorrelationUid: context.Redemption.CorrelationUid,
            ReceiptHash: receiptHash);
    }

    private static string ComputeReceiptHash(
        string leaseUid,
        string secretReferenceKey,
        string adapterKey,
        DateTime releasedUtc,
        string correlationUid)
    {
        // The five fields are joined with '|'. The "O" format writes the timestamp as an ISO 8601
        // round-trip string, so the full tick precision enters the hash.
        var material = string.Join('|', leaseUid, secretReferenceKey, adapterKey, releasedUtc.ToString("O"), correlationUid);
        // Convert.ToHexString returns uppercase hex, which is lowered here. The 32-byte digest
        // becomes 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
    }
}

/// <summary>
/// 1Password adapter boundary. The reference format is vendor-specific and
/// remains exact-match adapter ownership; this adapter validates boundary shape
/// and releases no secret material.
/// </summary>
public sealed class OnePasswordMetadataOnlySecretReleaseAdapter : MetadataOnlyFuseSecretReleaseAdapter
{
    public override string AdapterKey => "onepassword.connect";

    public override bool SupportsReference(string secretReferenceKey)
        => secretReferenceKey.StartsWith("op://", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Elveto Secrets adapter boundary. The concrete vault client must validate
/// Elveto's own reference registry before calling Secrets.
/// </summary>
public sealed class ElvetoSecretsMetadataOnlySecretReleaseAdapter : MetadataOnlyFuseSecretReleaseAdapter
{
    private readonly IElvetoSecretsCatalog secretsCatalog;

    public ElvetoSecretsMetadataOnlySecretReleaseAdapter(IElvetoSecretsCatalog? secretsCatalog = null)
    {
        // With no catalog injected, lookups go to ReferenceOnlyElvetoSecretsCatalog.
        this.secretsCatalog = secretsCatalog ?? new ReferenceOnlyElvetoSecretsCatalog();
    }

    public override string AdapterKey => "elveto.secrets";

    public override bool SupportsReference(string secretReferenceKey)
        => ElvetoSecretReference.TryParse(secretReferenceKey, out _);

    public override async Task ValidateReferenceAsync(string secretReferenceKey, CancellationToken cancellationToken = default)
    {
        // The base check runs first, so the catalog is queried only for keys that parse as Elveto
        // references.
        await base.ValidateReferenceAsync(secretReferenceKey, cancellationToken).ConfigureAwait(false);
        var metadata = await secretsCatalog.ResolveMetadataAsync(secretReferenceKey, cancellationToken).ConfigureAwait(false);
        if (metadata is null)
        {
            throw new InvalidOperationException(
                "Elveto Secrets reference '" + secretReferenceKey + "' is not registered in the Fuse secrets catalog.");
        }

        // A registered entry that is not active is rejected. The message uses the catalog's own
        // reference key and status.
        if (!metadata.IsActive)
        {
            throw new InvalidOperationException(
                $"Elveto Secrets reference '{metadata.ReferenceKey}' is {metadata.Status} and cannot be released.");
        }
    }
}
