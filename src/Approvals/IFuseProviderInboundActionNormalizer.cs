/*
 * Maps one provider's inbound action request to a normalization result, identified by ProviderKey.
 */
namespace Elveto.Fuse.Modules.Approvals;

public interface IFuseProviderInboundActionNormalizer
{
    string ProviderKey { get; }
    FuseProviderInboundActionNormalizationResult Normalize(FuseProviderInboundActionNormalizationRequest request);
}
