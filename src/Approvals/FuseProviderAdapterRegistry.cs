/*
 * Builds two case-insensitive lookup tables, one of webhook validators and one of inbound action
 * normalizers, from injected adapter sequences, and hands adapters out by provider key. All key
 * checks run in the constructor through BuildProviderMap, so a blank or duplicate key fails when
 * the registry is built, not at lookup. Resolve applies the same trimming and case rules on the
 * way out, so a key registered as "github" is found for " GitHub ".
 */
namespace Elveto.Fuse.Modules.Approvals;

/// <summary>
/// In-memory provider adapter registry keyed by provider key.
/// </summary>
public sealed class FuseProviderAdapterRegistry : IFuseProviderAdapterRegistry
{
    /// <summary>
    /// Keys are trimmed and compared with OrdinalIgnoreCase; both maps are filled once in the
    /// constructor and not changed afterwards.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IFuseProviderWebhookValidator> _webhookValidators;
    private readonly IReadOnlyDictionary<string, IFuseProviderInboundActionNormalizer> _inboundActionNormalizers;

    public FuseProviderAdapterRegistry(
        IEnumerable<IFuseProviderWebhookValidator> webhookValidators,
        IEnumerable<IFuseProviderInboundActionNormalizer> inboundActionNormalizers)
    {
        _webhookValidators = BuildProviderMap(webhookValidators, "webhook validator");
        _inboundActionNormalizers = BuildProviderMap(inboundActionNormalizers, "inbound action normalizer");
        // Lists each key that has a validator, a normalizer or both. The case-insensitive union
        // keeps the first spelling seen, so "GitHub" from validators and "github" from normalizers
        // give one entry, "GitHub", sorted with the same comparer.
        ProviderKeys = _webhookValidators.Keys
            .Union(_inboundActionNormalizers.Keys, StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public IReadOnlyList<string> ProviderKeys { get; }

    public IFuseProviderWebhookValidator GetWebhookValidator(string providerKey)
        => Resolve(_webhookValidators, providerKey, "webhook validator");

    public IFuseProviderInboundActionNormalizer GetInboundActionNormalizer(string providerKey)
        => Resolve(_inboundActionNormalizers, providerKey, "inbound action normalizer");

    private static IReadOnlyDictionary<string, TAdapter> BuildProviderMap<TAdapter>(
        IEnumerable<TAdapter> adapters,
        string adapterKind)
        where TAdapter : class
    {
        Dictionary<string, TAdapter> providerMap = new(StringComparer.OrdinalIgnoreCase);

        foreach (TAdapter adapter in adapters)
        {
            // The first matching arm wins, so an adapter that implements both interfaces reads its
            // key through the validator interface. Any other adapter type stops construction.
            string providerKey = adapter switch
            {
                IFuseProviderWebhookValidator validator => validator.ProviderKey,
                IFuseProviderInboundActionNormalizer normalizer => normalizer.ProviderKey,
                _ => throw new InvalidOperationException(
                    $"Unsupported Fuse provider {adapterKind} type '{adapter.GetType().FullName}'.")
            };

            if (string.IsNullOrWhiteSpace(providerKey))
            {
                throw new InvalidOperationException(
                    $"Fuse provider {adapterKind} '{adapter.GetType().FullName}' has an empty provider key.");
            }

            string normalizedProviderKey = providerKey.Trim();
            // Keys are trimmed and compared case-insensitively, so adapters reporting "github" and
            // " GITHUB" collide here and construction throws.
            if (!providerMap.TryAdd(normalizedProviderKey, adapter))
            {
                throw new InvalidOperationException(
                    $"Duplicate Fuse provider {adapterKind} registered for provider key '{normalizedProviderKey}'.");
            }
        }

        return providerMap;
    }

    private static TAdapter Resolve<TAdapter>(
        IReadOnlyDictionary<string, TAdapter> adapters,
        string providerKey,
        string adapterKind)
    {
        // A blank key is a caller error (ArgumentException), while a well-formed key with no
        // registration raises KeyNotFoundException.
        if (string.IsNullOrWhiteSpace(providerKey))
        {
            throw new ArgumentException("Fuse provider key is required.", nameof(providerKey));
        }

        string normalizedProviderKey = providerKey.Trim();
        if (!adapters.TryGetValue(normalizedProviderKey, out TAdapter? adapter))
        {
            throw new KeyNotFoundException(
                $"No Fuse provider {adapterKind} is registered for provider key '{normalizedProviderKey}'.");
        }

        return adapter;
    }
}
