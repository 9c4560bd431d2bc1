/*
 * Turns a raw provider webhook into a canonical inbox decision action in one async pipeline.
 * ProcessWebhookAsync checks required fields and fetches the provider's validator and normalizer
 * from the registry. It then reads the installation ID from the payload, looks up an active tenant
 * binding, confirms the inbox-webhook direction and resolves the webhook secret. Finally it
 * validates, normalizes and hands the result to IFuseApprovalService. The order follows the data:
 * the binding needs the installation ID, the secret comes from the binding, and validation needs
 * the secret. Each failure the pipeline detects is thrown as an exception.
 */
using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals;

/// <summary>
/// Provider-aware inbound webhook ingress orchestration. Resolves tenant binding,
/// validates provider payload/signature through provider adapters, then delegates
/// canonical approval decision handling to <see cref="IFuseApprovalService"/>.
/// </summary>
public sealed class FuseProviderWebhookIntakeService : IFuseProviderWebhookIntakeService
{
    private readonly IFuseProviderAdapterRegistry _adapters;
    private readonly IFuseProviderWebhookSecretResolver _webhookSecrets;
    private readonly IFuseApprovalService _approvals;

    public FuseProviderWebhookIntakeService(
        IFuseProviderAdapterRegistry adapters,
        IFuseProviderWebhookSecretResolver webhookSecrets,
        IFuseApprovalService approvals)
    {
        _adapters = adapters;
        _webhookSecrets = webhookSecrets;
        _approvals = approvals;
    }

    public async Task<FuseIntegrationInboxEventRecord> ProcessWebhookAsync(
        FuseProviderWebhookIntakeRequest request,
        CancellationToken cancellationToken = default)
    {
        // Headers and ExpectedStaleState are not required here; null headers become an empty
        // dictionary later.
        Validate(request);

        // Both adapters are fetched up front, so a provider with a validator but no normalizer
        // fails before any binding lookup or secret fetch.
        IFuseProviderWebhookValidator validator = _adapters.GetWebhookValidator(request.ProviderKey);
        IFuseProviderInboundActionNormalizer normalizer = _adapters.GetInboundActionNormalizer(request.ProviderKey);

        // A first pass without a secret: only the payload is needed to find which installation
        // sent the webhook, and the binding that holds the secret reference depends on that ID.
        string externalInstallationId = validator.ExtractExternalInstallationId(
            new FuseProviderBindingResolutionRequest(
                request.ProviderKey.Trim(),
                request.RequestPath.Trim(),
                NormalizeHeaders(request.Headers),
                request.PayloadJson));
        if (string.IsNullOrWhiteSpace(externalInstallationId))
        {
            throw new ArgumentException(
                "Provider webhook payload did not include a resolvable external installation ID.",
                nameof(request));
        }

        FuseTenantProviderBindingRecord? tenantBinding = await _approvals
            .ResolveActiveTenantProviderBindingAsync(
                request.ProviderKey,
                externalInstallationId,
                cancellationToken)
            .ConfigureAwait(false);
        if (tenantBinding is null)
        {
            throw new KeyNotFoundException(
                $"No active TenantProviderBinding exists for provider '{request.ProviderKey}' and installation '{externalInstallationId}'.");
        }

        // Checked before the secret is fetched, so a binding without inbox-webhook never triggers
        // a secret lookup.
        if (!tenantBinding.EnabledDirections.Contains(
                "inbox-webhook",
                StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"TenantProviderBinding '{tenantBinding.TenantProviderBindingUid}' does not allow direction 'inbox-webhook'.");
        }

        // When RejectingFuseProviderWebhookSecretResolver is the resolver, this call always throws
        // InvalidOperationException.
        string webhookSecret = await _webhookSecrets.ResolveWebhookSecretAsync(
            tenantBinding,
            cancellationToken).ConfigureAwait(false);

        FuseProviderWebhookValidationRequest validationRequest = new(
            request.ProviderKey.Trim(),
            request.RequestPath.Trim(),
            NormalizeHeaders(request.Headers),
            request.PayloadJson,
            webhookSecret,
            tenantBinding);

        FuseProviderWebhookValidationResult validationResult = validator.Validate(validationRequest);
        // The adapter's failure code and reason are folded into one ArgumentException message, for
        // example "Provider webhook validation failed: signature_invalid - Signature verification
        // failed."
        if (!validationResult.IsValid)
        {
            throw new ArgumentException(
                $"Provider webhook validation failed: {validationResult.FailureCode} - {validationResult.FailureReason}",
                nameof(request));
        }

        FuseProviderInboundActionNormalizationResult normalizationResult = normalizer.Normalize(
            new FuseProviderInboundActionNormalizationRequest(
                validationResult,
                request.Surface.Trim(),
                request.DefaultRationale.Trim(),
                request.ExpectedStaleState));
        // Action is nullable, so a result that reports validity without an action is still
        // rejected before Action.Value is read.
        if (!normalizationResult.IsValid || normalizationResult.Action is null)
        {
            throw new ArgumentException(
                $"Provider webhook normalization failed: {normalizationResult.FailureCode} - {normalizationResult.FailureReason}",
                nameof(request));
        }

        // Event ID, installation ID, idempotency key, actor and surface come from the normalizer's
        // output, while the provider key and payload hash come from the validation result.
        FuseIntegrationInboxEventRequest inboundRequest = new(
            validationResult.ProviderKey,
            tenantBinding.TenantProviderBindingUid,
            normalizationResult.ExternalEventId,
            normalizationResult.ExternalInstallationId,
            request.RequestPath.Trim(),
            true,
            validationResult.PayloadHash,
            request.PayloadJson,
            normalizationResult.IdempotencyKey,
            tenantBinding.TenantUid,
            normalizationResult.ApprovalRequestUid,
            normalizationResult.Action.Value,
            normalizationResult.ActorUid,
            normalizationResult.ActorDisplayName,
            normalizationResult.Surface,
            normalizationResult.Rationale);

        return await _approvals.ProcessInboxDecisionActionAsync(
            inboundRequest,
            cancellationToken).ConfigureAwait(false);
    }

    private static void Validate(FuseProviderWebhookIntakeRequest request)
    {
        Require(request.ProviderKey, nameof(request.ProviderKey));
        Require(request.RequestPath, nameof(request.RequestPath));
        Require(request.PayloadJson, nameof(request.PayloadJson));
        Require(request.Surface, nameof(request.Surface));
        Require(request.DefaultRationale, nameof(request.DefaultRationale));
    }

    /// <summary>
    /// Drops blank keys, trims keys and values and turns null values into empty strings. Keys that
    /// collide after trimming and case folding, such as "X-Sig" and " x-sig", make ToDictionary
    /// throw ArgumentException.
    /// </summary>
    private static IReadOnlyDictionary<string, string> NormalizeHeaders(
        IReadOnlyDictionary<string, string>? headers)
    {
        if (headers is null)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        return headers
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
            .ToDictionary(
                pair => pair.Key.Trim(),
                pair => pair.Value?.Trim() ?? string.Empty,
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only values, using the property name as the exception's
    /// ParamName.
    /// </summary>
    private static void Require(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{name} is required.", name);
        }
    }
}
