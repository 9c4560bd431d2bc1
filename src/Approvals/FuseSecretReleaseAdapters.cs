/*
 * Selects the secret-release adapter for a secret reference key. The registry copies the injected
 * adapters once, and Resolve either finds the adapter named by the caller and checks that it
 * accepts the reference, or, with no name, takes the first adapter in injection order that accepts
 * it. Each failed case throws InvalidOperationException. The context record bundles a lease
 * redemption with the reference and adapter key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals
{
    public sealed record FuseSecretReleaseContext(
        FuseApprovalLeaseRedemptionRecord Redemption,
        string SecretReferenceKey,
        string AdapterKey);

    public sealed class FuseSecretReleaseAdapterRegistry : IFuseSecretReleaseAdapterRegistry
    {
        private readonly IReadOnlyList<IFuseSecretReleaseAdapter> adapters;

        public FuseSecretReleaseAdapterRegistry(IEnumerable<IFuseSecretReleaseAdapter> adapters)
        {
            // The sequence is enumerated once here; its order sets which adapter wins when no key
            // is given.
            this.adapters = adapters.ToArray();
        }

        /// <summary>
        /// A given key is trimmed before matching, and only the first adapter with that key is
        /// tried; if it rejects the reference this throws rather than falling back to another
        /// adapter.
        /// </summary>
        public IFuseSecretReleaseAdapter Resolve(string adapterKey, string secretReferenceKey)
        {
            if (string.IsNullOrWhiteSpace(secretReferenceKey))
            {
                throw new InvalidOperationException("Secret release requires a secret reference key.");
            }

            if (!string.IsNullOrWhiteSpace(adapterKey))
            {
                var selected = adapters.FirstOrDefault(candidate => candidate.AdapterKey.Equals(adapterKey.Trim(), StringComparison.OrdinalIgnoreCase));
                if (selected is null)
                {
                    throw new InvalidOperationException($"No Fuse secret-release adapter is registered for '{adapterKey}'.");
                }

                if (selected.SupportsReference(secretReferenceKey) == false)
                {
                    throw new InvalidOperationException($"Fuse secret-release adapter '{selected.AdapterKey}' does not support reference '{secretReferenceKey}'.");
                }

                return selected;
            }

            return adapters.FirstOrDefault(candidate => candidate.SupportsReference(secretReferenceKey))
                ?? throw new InvalidOperationException($"No Fuse secret-release adapter supports reference '{secretReferenceKey}'.");
        }
    }
}
