using System.Security.Cryptography;
using Elveto.Fuse.Domain.Secrets;
using Elveto.Fuse.Modules.Approvals;
using Elveto.Fuse.Modules.Secrets;
using Elveto.Fuse.Stubs;
using Microsoft.Extensions.DependencyInjection;
using static Elveto.Fuse.Tests.FuseTestHost;

namespace Elveto.Fuse.Tests;

public sealed class ElvetoSecretsTests
{
    private const string Key = "ens://tenant-a/prod/fs/deploy/db/password";
    private const string Value = "s3cret-value";

    /// <summary>
    /// A random 32-byte key, which is the AES-256 size, is drawn per test instance. Stored
    /// ciphertext therefore only decrypts inside that test.
    /// </summary>
    private readonly ServiceProvider host = Build(services => services.AddSingleton<IElvetoSecretValueProtector>(
        new AesGcmElvetoSecretValueProtector(RandomNumberGenerator.GetBytes(32))));

    /// <summary>
    /// The secret uid comes from the key's length, so keys of different lengths get distinct uids.
    /// </summary>
    private Task<ElvetoSecretMetadataRecord> RegisterAsync(string referenceKey = Key, ElvetoSecretStatus status = ElvetoSecretStatus.Active)
        => host.GetRequiredService<IWritableElvetoSecretsCatalog>().UpsertMetadataAsync(InMemoryElvetoSecretsCatalog.CreateMetadata(referenceKey, "sec-" + referenceKey.Length, status));

    private Task<ElvetoSecretValueWriteReceipt> BootstrapAsync(string referenceKey = Key)
        => host.Call<IElvetoSecretValueWriteService, ElvetoSecretValueWriteReceipt>(writer => writer.BootstrapValueAsync(new ElvetoSecretValueBootstrapRequest(referenceKey, Value)));

    private Task<ElvetoSecretValueReleaseRecord> ReleaseValueAsync(string leaseUid, string subjectUid = "req-1")
        => host.Call<IElvetoSecretValueReleaseService, ElvetoSecretValueReleaseRecord>(releaser => releaser.ReleaseValueAsync(leaseUid, Release(subjectUid)));

    [Fact]
    public void Reference_keys_parse_into_their_parts_with_one_canonical_key()
    {
        // Parsing trims the input and accepts the scheme in any case. The canonical key is the
        // lowercase-scheme form held in Key.
        Assert.True(ElvetoSecretReference.TryParse("  ENS://tenant-a/prod/fs/deploy/db/password ", out var reference));
        // Segments are tenant, two fixed segments, a scope path that may contain "/"
        // ("deploy/db"), and the name from the last segment.
        Assert.Equal(new ElvetoSecretReference(Key, "tenant-a", "prod", "fs", "deploy/db", "password"), reference);

        // Refused inputs: null, a different scheme, too few segments, an empty segment, and a
        // segment containing a space.
        foreach (var invalid in new[] { null, "op://vault/item/field", "ens://tenant-a/prod/fs/password", "ens://tenant-a/prod//deploy/password", "ens://tenant a/prod/fs/deploy/password" })
        {
            Assert.False(ElvetoSecretReference.TryParse(invalid, out _));
        }
    }

    [Fact]
    public async Task Catalog_finds_upserted_metadata_by_any_spelling_of_its_key_and_refuses_unparsable_keys()
    {
        var catalog = host.GetRequiredService<IWritableElvetoSecretsCatalog>();
        // The spoofed tenant and name passed in are not kept. The catalog takes them from the
        // reference key, as the lookup below shows.
        await catalog.UpsertMetadataAsync(InMemoryElvetoSecretsCatalog.CreateMetadata(Key, "sec-1") with { TenantUid = "spoofed", SecretName = "other" });

        var found = await host.GetRequiredService<IElvetoSecretsCatalog>().ResolveMetadataAsync(" Ens://tenant-a/prod/fs/deploy/db/password");
        Assert.Equal(("sec-1", "tenant-a", "deploy/db", "password"), (found!.SecretUid, found.TenantUid, found.ScopePath, found.SecretName));
        // An unparsable key returns null on lookup but throws on upsert.
        Assert.Null(await catalog.ResolveMetadataAsync("ens://broken"));
        await Assert.ThrowsAsync<ArgumentException>(() => catalog.UpsertMetadataAsync(found with { ReferenceKey = "ens://broken" }));
    }

    [Fact]
    public async Task Bootstrap_encrypts_and_stores_the_value_and_returns_a_receipt_without_it()
    {
        var metadata = await RegisterAsync();

        // The key is given with spaces and an uppercase scheme, and the receipt reports the
        // canonical Key.
        var receipt = await BootstrapAsync(" ENS://tenant-a/prod/fs/deploy/db/password");

        Assert.Equal((metadata.SecretUid, Key, "v1", "k1"), (receipt.SecretUid, receipt.ReferenceKey, receipt.ValueVersion, receipt.KeyVersion));
        var stored = await host.GetRequiredService<IElvetoSecretEncryptedValueStore>().FindCurrentEncryptedValueAsync(metadata.SecretUid);
        // Neither the stored record nor the receipt contains the plaintext, even in their ToString
        // output.
        Assert.DoesNotContain(Value, stored!.ToString());
        Assert.DoesNotContain(Value, receipt.ToString());
    }

    [Fact]
    public async Task Bootstrap_refuses_unregistered_inactive_and_already_written_secrets()
    {
        const string inactive = "ens://tenant-a/prod/fs/deploy/old";
        await RegisterAsync();
        await RegisterAsync(inactive, ElvetoSecretStatus.Disabled);
        await BootstrapAsync();

        // A second bootstrap of the same secret is refused, so bootstrap only writes a first
        // value.
        await Assert.ThrowsAsync<InvalidOperationException>(() => BootstrapAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => BootstrapAsync(inactive));
        await Assert.ThrowsAsync<InvalidOperationException>(() => BootstrapAsync("ens://tenant-a/prod/fs/deploy/unknown"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => BootstrapAsync("not-a-reference"));
    }

    [Fact]
    public async Task Default_protector_refuses_bootstrap_without_naming_the_value()
    {
        // Built without the AES-GCM protector, so the default protector is in use.
        using var defaultHost = Build();
        await defaultHost.GetRequiredService<IWritableElvetoSecretsCatalog>().UpsertMetadataAsync(InMemoryElvetoSecretsCatalog.CreateMetadata(Key, "sec-1"));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => defaultHost.Call<IElvetoSecretValueWriteService, ElvetoSecretValueWriteReceipt>(writer => writer.BootstrapValueAsync(new ElvetoSecretValueBootstrapRequest(Key, Value))));
        Assert.DoesNotContain(Value, error.Message);
        // The refused bootstrap stored nothing.
        Assert.Null(await defaultHost.GetRequiredService<IElvetoSecretEncryptedValueStore>().FindCurrentEncryptedValueAsync("sec-1"));
    }

    [Fact]
    public async Task Release_returns_the_value_for_an_approved_lease_once()
    {
        await RegisterAsync();
        await BootstrapAsync();
        var lease = await host.ApprovedLeaseAsync(Key);

        var released = await ReleaseValueAsync(lease.LeaseUid);

        // Release returns the plaintext together with the lease, the request and the value
        // version.
        Assert.Equal((Value, lease.LeaseUid, lease.ApprovalRequestUid, "v1"), (released.Value, released.LeaseUid, released.ApprovalRequestUid, released.ValueVersion));
        // The release spends the lease's one use, so a second release is refused.
        Assert.Equal(1, (await host.Call(service => service.ListLeasesAsync(lease.ApprovalRequestUid)))[0].UseCount);
        await Assert.ThrowsAsync<InvalidOperationException>(() => ReleaseValueAsync(lease.LeaseUid));
    }

    [Fact]
    public async Task Release_refuses_another_identity_an_unknown_lease_another_kind_of_reference_and_a_record_that_fails_decryption()
    {
        var metadata = await RegisterAsync();
        await BootstrapAsync();
        var lease = await host.ApprovedLeaseAsync(Key);

        await Assert.ThrowsAsync<InvalidOperationException>(() => ReleaseValueAsync(lease.LeaseUid, "bob"));
        // An unknown lease throws KeyNotFoundException here, unlike the approval service, which
        // returns null.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => ReleaseValueAsync("missing"));
        var opLease = await host.ApprovedLeaseAsync("op://vault/item/field");
        await Assert.ThrowsAsync<InvalidOperationException>(() => ReleaseValueAsync(opLease.LeaseUid));
        Assert.Equal(0, (await host.Call(service => service.ListLeasesAsync(opLease.ApprovalRequestUid)))[0].UseCount);

        var store = host.GetRequiredService<IElvetoSecretEncryptedValueStore>();
        var stored = await store.FindCurrentEncryptedValueAsync(metadata.SecretUid);
        var flipped = Convert.FromBase64String(stored!.Ciphertext);
        // Flipping one ciphertext bit makes AES-GCM authentication fail on decryption.
        // ThrowsAnyAsync also accepts exception types derived from CryptographicException.
        flipped[0] ^= 1;
        await store.StoreEncryptedValueAsync(stored with { Ciphertext = Convert.ToBase64String(flipped) });
        await Assert.ThrowsAnyAsync<CryptographicException>(() => ReleaseValueAsync(lease.LeaseUid));
    }

    [Fact]
    public async Task Approval_service_without_a_catalog_refuses_ens_references_as_unregistered()
    {
        await RegisterAsync();
        var lease = await host.ApprovedLeaseAsync(Key);
        var service = new FuseApprovalService(
            host.GetRequiredService<IFuseApprovalRepository>(),
            host.GetRequiredService<IFuseApprovalRequestDescriptorRegistry>(),
            host.GetRequiredService<IFuseProviderAdapterRegistry>());

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ReleaseSecretLeaseAsync(lease.LeaseUid, Release()));
        Assert.Contains("not registered", error.Message);
        // The refusal did not spend the lease.
        Assert.Equal(0, (await service.ListLeasesAsync(lease.ApprovalRequestUid))[0].UseCount);
    }
}
