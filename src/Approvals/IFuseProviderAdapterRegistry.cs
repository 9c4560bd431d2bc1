/*
 * Looks up a webhook validator and an inbound action normalizer by provider key; either may come
 * back null.
 */
namespace Elveto.Fuse.Modules.Approvals;

public interface IFuseProviderAdapterRegistry
{
    IReadOnlyList<string> ProviderKeys { get; }
    IFuseProviderWebhookValidator? GetWebhookValidator(string providerKey);
    IFuseProviderInboundActionNormalizer? GetInboundActionNormalizer(string providerKey);
}
