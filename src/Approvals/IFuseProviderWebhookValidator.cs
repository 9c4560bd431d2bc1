/*
 * Per-provider webhook checker that extracts an optional external installation id and validates a
 * webhook request.
 */
namespace Elveto.Fuse.Modules.Approvals;

public interface IFuseProviderWebhookValidator
{
    string ProviderKey { get; }

    string? ExtractExternalInstallationId(FuseProviderBindingResolutionRequest request);

    FuseProviderWebhookValidationResult Validate(FuseProviderWebhookValidationRequest request);
}
