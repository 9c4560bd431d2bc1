using System.Collections.Concurrent;
using Elveto.Fuse.Domain.Secrets;

namespace Elveto.Fuse.Modules.Secrets;

/// <summary>
/// Volatile encrypted-value store for tests and local host scaffolding.
///
/// This is not production durable storage.
/// </summary>
public sealed class InMemoryElvetoSecretEncryptedValueStore : IElvetoSecretEncryptedValueStore
{
    /// <summary>
    /// Keyed by secret uid and value version joined with a unit separator; the case-insensitive
    /// comparer makes "ABC"/"V1" and "abc"/"v1" the same entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, ElvetoSecretEncryptedValueRecord> values = new(StringComparer.OrdinalIgnoreCase);

    public Task<ElvetoSecretEncryptedValueRecord> StoreEncryptedValueAsync(
        ElvetoSecretEncryptedValueRecord encryptedValue,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(encryptedValue);

        // Storing the same uid and version again replaces the earlier record instead of adding a
        // second one; the same instance is handed back.
        values[encryptedValue.SecretUid + "\u001F" + encryptedValue.ValueVersion] = encryptedValue;
        return Task.FromResult(encryptedValue);
    }

    public Task<ElvetoSecretEncryptedValueRecord?> FindCurrentEncryptedValueAsync(
        string secretUid,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(secretUid))
        {
            throw new ArgumentException("SecretUid is required.", nameof(secretUid));
        }

        // Scans every stored version, matching the trimmed uid without regard to case, and picks
        // the latest CreatedUtc. When two records have equal CreatedUtc, the higher version string
        // wins, so "v2" beats "v1". Returns null when no version exists.
        return Task.FromResult(values.Values
            .Where(value => value.SecretUid.Equals(secretUid.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(value => value.CreatedUtc)
            .ThenByDescending(value => value.ValueVersion, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault());
    }
}

/// <summary>
/// In-memory Elveto Secrets metadata catalog for host smoke tests and development scaffolding.
///
/// This adapter does not store secret values.
/// </summary>
public sealed class InMemoryElvetoSecretsCatalog : IWritableElvetoSecretsCatalog
{
    /// <summary>
    /// Holds one metadata record per normalized reference key; a later upsert with the same key
    /// overwrites the earlier record.
    /// </summary>
    private readonly ConcurrentDictionary<string, ElvetoSecretMetadataRecord> records = new(StringComparer.OrdinalIgnoreCase);

    public InMemoryElvetoSecretsCatalog()
    {
    }

    /// <summary>
    /// Seeding goes through the same validating upsert, so one invalid reference key in the
    /// sequence throws partway through.
    /// </summary>
    public InMemoryElvetoSecretsCatalog(IEnumerable<ElvetoSecretMetadataRecord> seed)
    {
        ArgumentNullException.ThrowIfNull(seed);
        foreach (var metadata in seed)
        {
            Upsert(metadata);
        }
    }

    public async Task<ElvetoSecretMetadataRecord?> ResolveMetadataAsync(
        string referenceKey,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // An unparseable key is treated as not found and returns null instead of throwing, unlike
        // the write path.
        if (!ElvetoSecretReference.TryParse(referenceKey, out var reference))
        {
            return null;
        }

        await Task.CompletedTask.ConfigureAwait(false);
        // The lookup uses the parsed reference's key, the same form Upsert stores under, not the
        // raw string passed in.
        return records.TryGetValue(reference.ReferenceKey, out var metadata) ? metadata : null;
    }

    public Task<ElvetoSecretMetadataRecord> UpsertMetadataAsync(
        ElvetoSecretMetadataRecord metadata,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(metadata);

        if (!ElvetoSecretReference.TryParse(metadata.ReferenceKey, out var reference))
        {
            throw new ArgumentException("Elveto Secrets metadata requires a valid ens:// reference key.", nameof(metadata));
        }

        return Task.FromResult(Upsert(metadata, reference));
    }

    /// <summary>
    /// Builds a record with default versions v1, k1 and p1 after validating the reference key; it
    /// does not store the record.
    /// </summary>
    public static ElvetoSecretMetadataRecord CreateMetadata(
        string referenceKey,
        string secretUid,
        ElvetoSecretStatus status = ElvetoSecretStatus.Active,
        string currentVersion = "v1",
        string keyVersion = "k1",
        string policyVersion = "p1")
    {
        if (!ElvetoSecretReference.TryParse(referenceKey, out var reference))
        {
            throw new ArgumentException("Reference key must be a valid ens:// reference.", nameof(referenceKey));
        }

        return ElvetoSecretMetadataRecord.FromReference(
            reference,
            secretUid,
            status,
            currentVersion,
            keyVersion,
            policyVersion);
    }

    /// <summary>
    /// Synchronous seeding for test setup; each record is validated and normalized like an upsert.
    /// </summary>
    public void Seed(params ElvetoSecretMetadataRecord[] metadataRecords)
    {
        foreach (var metadata in metadataRecords)
        {
            Upsert(metadata);
        }
    }

    private ElvetoSecretMetadataRecord Upsert(ElvetoSecretMetadataRecord metadata)
    {
        if (!ElvetoSecretReference.TryParse(metadata.ReferenceKey, out var reference))
        {
            throw new ArgumentException("Elveto Secrets metadata requires a valid ens:// reference key.", nameof(metadata));
        }

        return Upsert(metadata, reference);
    }

    private ElvetoSecretMetadataRecord Upsert(ElvetoSecretMetadataRecord metadata, ElvetoSecretReference reference)
    {
        // Overwrites the key, tenant, environment, product, scope and secret name with the parsed
        // reference's values, so a record's identity fields always agree with the key it is stored
        // under.
        var normalized = metadata with
        {
            ReferenceKey = reference.ReferenceKey,
            TenantUid = reference.TenantUid,
            EnvironmentCode = reference.EnvironmentCode,
            ProductCode = reference.ProductCode,
            ScopePath = reference.ScopePath,
            SecretName = reference.SecretName,
        };

        records[normalized.ReferenceKey] = normalized;
        return normalized;
    }
}
