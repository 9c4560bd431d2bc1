/*
 * Writes and releases Elveto Secrets values. The write service resolves a reference to active
 * catalog metadata, refuses a secret that already has a current value, and has the protector
 * encrypt the value before the store keeps it. The release service first releases the lease
 * through the approval service. It then runs the same active-metadata check on the redemption's
 * reference, loads the current encrypted value and decrypts it. A release therefore succeeds only
 * after a value was bootstrapped for that secret uid.
 */
using Elveto.Fuse.Domain.Approvals;
using Elveto.Fuse.Domain.Secrets;
using Elveto.Fuse.Modules.Approvals;

namespace Elveto.Fuse.Modules.Secrets;

/// <summary>
/// Writes a registered, active secret's first value: encrypted by the protector, kept in the
/// encrypted-value store. The receipt names the versions, never the value.
/// </summary>
public sealed class ElvetoSecretValueWriteService : IElvetoSecretValueWriteService
{
    private readonly IElvetoSecretsCatalog catalog;
    private readonly IElvetoSecretEncryptedValueStore store;
    private readonly IElvetoSecretValueProtector protector;

    public ElvetoSecretValueWriteService(IElvetoSecretsCatalog catalog, IElvetoSecretEncryptedValueStore store, IElvetoSecretValueProtector protector)
    {
        this.catalog = catalog;
        this.store = store;
        this.protector = protector;
    }

    public async Task<ElvetoSecretValueWriteReceipt> BootstrapValueAsync(ElvetoSecretValueBootstrapRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Null or empty values are refused before the catalog is queried; a whitespace-only value
        // still passes.
        ArgumentException.ThrowIfNullOrEmpty(request.Value, nameof(request.Value));
        ElvetoSecretMetadataRecord metadata = await ResolveActiveMetadataAsync(catalog, request.ReferenceKey, cancellationToken).ConfigureAwait(false);
        // Bootstrap writes only a first value: if the store already reports a current value for
        // this secret uid, the call throws before anything is encrypted.
        if (await store.FindCurrentEncryptedValueAsync(metadata.SecretUid, cancellationToken).ConfigureAwait(false) is not null)
        {
            throw new InvalidOperationException($"Elveto Secrets reference '{metadata.ReferenceKey}' already has a current value.");
        }

        // Protect runs before the store call, so a protector that throws, such as the rejecting
        // default, leaves the store untouched. The receipt takes its versions and time from the
        // stored record, not from the metadata.
        ElvetoSecretEncryptedValueRecord stored = await store.StoreEncryptedValueAsync(
            protector.Protect(new ElvetoSecretValueProtectionRequest(metadata, request.Value)),
            cancellationToken).ConfigureAwait(false);
        return new ElvetoSecretValueWriteReceipt(metadata.SecretUid, metadata.ReferenceKey, stored.ValueVersion, stored.KeyVersion, stored.CreatedUtc);
    }

    /// <summary>
    /// Shared by both services. It throws for an unregistered reference and for any status other
    /// than Active, so callers only get metadata they may use.
    /// </summary>
    internal static async Task<ElvetoSecretMetadataRecord> ResolveActiveMetadataAsync(IElvetoSecretsCatalog catalog, string referenceKey, CancellationToken cancellationToken)
    {
        ElvetoSecretMetadataRecord metadata = await catalog.ResolveMetadataAsync(referenceKey, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Elveto Secrets reference '{referenceKey}' is not registered in the secrets catalog.");
        if (!metadata.IsActive)
        {
            throw new InvalidOperationException($"Elveto Secrets reference '{metadata.ReferenceKey}' is {metadata.Status}.");
        }

        return metadata;
    }
}

/// <summary>
/// Releases a secret's value for an approved lease. The lease is released through the approval
/// service first, so its identity, expiry, adapter and use-count rules apply and its use is spent;
/// then the secret's current value is decrypted.
/// </summary>
public sealed class ElvetoSecretValueReleaseService : IElvetoSecretValueReleaseService
{
    private readonly IFuseApprovalService approvals;
    private readonly IElvetoSecretsCatalog catalog;
    private readonly IElvetoSecretEncryptedValueStore store;
    private readonly IElvetoSecretValueProtector protector;

    public ElvetoSecretValueReleaseService(IFuseApprovalService approvals, IElvetoSecretsCatalog catalog, IElvetoSecretEncryptedValueStore store, IElvetoSecretValueProtector protector)
    {
        this.approvals = approvals;
        this.catalog = catalog;
        this.store = store;
        this.protector = protector;
    }

    public async Task<ElvetoSecretValueReleaseRecord> ReleaseValueAsync(string leaseUid, FuseSecretReleaseRedemptionRequest request, CancellationToken cancellationToken = default)
    {
        // Only the Elveto Secrets adapter may release here, so a lease for another kind of
        // reference is refused before its use is spent.
        FuseSecretReleaseRedemptionRecord? redemption = await approvals.ReleaseSecretLeaseAsync(leaseUid, request with { AdapterKey = "elveto.secrets" }, cancellationToken).ConfigureAwait(false);
        // A null redemption means the approval service returned no lease for this uid; it is
        // reported as KeyNotFoundException.
        if (redemption is null)
        {
            throw new KeyNotFoundException($"Lease '{leaseUid}' was not found.");
        }

        // The reference comes from the redemption record, not from the caller's request, so the
        // secret released is the one the redemption names.
        ElvetoSecretMetadataRecord metadata = await ElvetoSecretValueWriteService.ResolveActiveMetadataAsync(catalog, redemption.SecretReferenceKey, cancellationToken).ConfigureAwait(false);
        // The lookup uses the catalog's secret uid. A missing value throws here rather than
        // producing a record without a value.
        ElvetoSecretEncryptedValueRecord encrypted = await store.FindCurrentEncryptedValueAsync(metadata.SecretUid, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Elveto Secrets reference '{metadata.ReferenceKey}' has no current value.");
        // ReleasedUtc is the redemption's time, not the decryption time. Unlike the write receipt,
        // this record carries the decrypted value.
        return new ElvetoSecretValueReleaseRecord(
            redemption.LeaseUid,
            redemption.ApprovalRequestUid,
            metadata.ReferenceKey,
            metadata.SecretUid,
            encrypted.ValueVersion,
            protector.Unprotect(encrypted, metadata),
            redemption.ReleasedUtc);
    }
}
