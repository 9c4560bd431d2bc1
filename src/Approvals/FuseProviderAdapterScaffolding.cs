/*
 * Supplies placeholder webhook adapters for GitHub and Microsoft Teams, the options that configure
 * them, and a secret resolver that refuses every request. Each scaffold implements both the
 * validator and the normalizer interface, so one instance can be registered under the same
 * provider key in both registry maps. Validate runs a fixed sequence of checks: provider key,
 * route, required headers, plaintext-secret content, installation binding and signature. It
 * returns a failure result at the first check that fails. Only a payload that passes every check
 * produces a valid result carrying an idempotency key and stale-state fields. Normalization for
 * both providers goes through ProviderScaffoldingValidation.NormalizeCommon.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals;

/// <summary>
/// Default secret resolver used until live secret-broker integration is wired.
/// </summary>
public sealed class RejectingFuseProviderWebhookSecretResolver : IFuseProviderWebhookSecretResolver
{
    /// <summary>
    /// Every call throws and names the binding's secret reference key, so intake cannot get past
    /// the secret step while this resolver is in use.
    /// </summary>
    public Task<string> ResolveWebhookSecretAsync(
        FuseTenantProviderBindingRecord tenantBinding,
        CancellationToken cancellationToken = default)
        => throw new InvalidOperationException(
            $"Fuse provider webhook secret resolver is not configured for reference '{tenantBinding.WebhookSecretReferenceKey}'.");
}

/// <summary>
/// Composition options for provider adapter scaffolding registrations.
/// Disabled by default so only explicitly adopted scaffolds are wired in runtime hosts.
/// </summary>
public sealed class FuseProviderAdapterScaffoldingRegistrationOptions
{
    /// <summary>
    /// Both switches start as false, so neither scaffold is enabled unless a host sets it.
    /// </summary>
    public bool EnableGitHub { get; set; }

    public bool EnableTeams { get; set; }

    /// <summary>
    /// These are get-only and created eagerly, so hosts change the nested settings in place rather
    /// than assigning new options objects.
    /// </summary>
    public FuseGitHubProviderAdapterScaffoldingOptions GitHub { get; } = new();

    public FuseTeamsProviderAdapterScaffoldingOptions Teams { get; } = new();
}

/// <summary>
/// Provider-specific contract configuration for GitHub adapter scaffolding.
/// </summary>
public sealed class FuseGitHubProviderAdapterScaffoldingOptions
{
    /// <summary>
    /// Must match the request's provider key, compared case-insensitively. Otherwise Validate
    /// returns provider_mismatch and ExtractExternalInstallationId returns an empty string. This
    /// value also begins every idempotency key.
    /// </summary>
    public string ProviderKey { get; set; } = "github";

    /// <summary>
    /// Compared with each incoming path through RequestPathMatchesIngressBase; a mismatch yields
    /// route_mismatch.
    /// </summary>
    public string IngressRoutePath { get; set; } = "/api/fuse/inbox/github/decision-actions";

    /// <summary>
    /// Descriptive text carried with the options; the validation path in this file does not read
    /// it.
    /// </summary>
    public string TenantBindingGuidance { get; set; } =
        "Live adapter will resolve TenantProviderBinding by provider key + external installation ID and enforce enabled request kinds/directions before state mutation.";

    public string SecretReferenceGuidance { get; set; } =
        "Live adapter will fetch webhook secret and app credentials by reference key (for example op://...) from approved secret providers; plaintext secret values are never persisted.";
}

/// <summary>
/// Provider-specific contract configuration for Microsoft Teams adapter scaffolding.
/// </summary>
public sealed class FuseTeamsProviderAdapterScaffoldingOptions
{
    public string ProviderKey { get; set; } = "teams";

    public string IngressRoutePath { get; set; } = "/api/fuse/inbox/teams/decision-actions";

    public string TenantBindingGuidance { get; set; } =
        "Live adapter will resolve TenantProviderBinding by provider key + Teams installation metadata and enforce enabled request kinds/directions before state mutation.";

    public string SecretReferenceGuidance { get; set; } =
        "Live adapter will fetch webhook signing material by reference key (for example op://...) from approved secret providers; plaintext secret values are never persisted.";
}

/// <summary>
/// GitHub adapter scaffolding with deterministic validation/normalization behavior.
/// </summary>
public sealed class FuseGitHubProviderAdapterScaffold :
    IFuseProviderWebhookValidator,
    IFuseProviderInboundActionNormalizer
{
    /// <summary>
    /// The scaffold holds a reference to the options object, so later changes to it change the key
    /// and route this scaffold checks.
    /// </summary>
    private FuseGitHubProviderAdapterScaffoldingOptions Options { get; }

    public FuseGitHubProviderAdapterScaffold(FuseGitHubProviderAdapterScaffoldingOptions options)
    {
        Options = options;
    }

    public string ProviderKey => Options.ProviderKey;

    /// <summary>
    /// Returns an empty string for another provider's request, which the intake service treats as
    /// an installation it cannot resolve. Otherwise it parses the payload and reads
    /// installation.id. Malformed JSON makes JsonDocument.Parse throw.
    /// </summary>
    public string ExtractExternalInstallationId(
        FuseProviderBindingResolutionRequest request)
    {
        if (!request.ProviderKey.Equals(Options.ProviderKey, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        using JsonDocument payload = JsonDocument.Parse(request.PayloadJson);
        return ProviderScaffoldingValidation.ReadString(
            payload.RootElement,
            "installation",
            "id");
    }

    /// <summary>
    /// Checks run cheapest first: key and route, then the two required headers, all before the
    /// payload is parsed. Failures from the secret scan onward carry the payload hash, and the
    /// plaintext-secret failure also sets ContainsPlaintextSecretMaterial.
    /// </summary>
    public FuseProviderWebhookValidationResult Validate(FuseProviderWebhookValidationRequest request)
    {
        if (!request.ProviderKey.Equals(Options.ProviderKey, StringComparison.OrdinalIgnoreCase))
        {
            // Echoes the caller's key rather than the configured one, since the request belongs to
            // a different provider.
            return ProviderScaffoldingValidation.Invalid(
                request.ProviderKey,
                "provider_mismatch",
                "Provider key does not match configured GitHub scaffolding.");
        }

        if (!ProviderScaffoldingValidation.RequestPathMatchesIngressBase(request.RequestPath, Options.IngressRoutePath))
        {
            return ProviderScaffoldingValidation.Invalid(
                Options.ProviderKey,
                "route_mismatch",
                "Request path does not match GitHub provider ingress route.");
        }

        // When called through the intake service, headers arrive in a case-insensitive dictionary,
        // so "x-github-delivery" also matches.
        if (!request.Headers.TryGetValue("X-GitHub-Delivery", out string? externalEventId)
            || string.IsNullOrWhiteSpace(externalEventId))
        {
            return ProviderScaffoldingValidation.Invalid(
                Options.ProviderKey,
                "missing_delivery_id",
                "GitHub delivery ID is required.");
        }

        if (!request.Headers.TryGetValue("X-Hub-Signature-256", out string? providedSignature)
            || string.IsNullOrWhiteSpace(providedSignature))
        {
            return ProviderScaffoldingValidation.Invalid(
                Options.ProviderKey,
                "missing_signature",
                "GitHub signature is required.");
        }

        // Hashed before parsing so that every later failure can report the hash of the exact
        // payload text received.
        string payloadHash = ProviderScaffoldingValidation.ComputePayloadHash(request.PayloadJson);
        using JsonDocument document = JsonDocument.Parse(request.PayloadJson);

        // Scanned before the installation and signature checks, so a flagged payload is rejected
        // even when correctly signed.
        if (ProviderScaffoldingValidation.ContainsPlaintextSecrets(document.RootElement))
        {
            return ProviderScaffoldingValidation.Invalid(
                Options.ProviderKey,
                "plaintext_secret_detected",
                "Payload contains plaintext secret material.") with
            {
                PayloadHash = payloadHash,
                ContainsPlaintextSecretMaterial = true
            };
        }

        string externalInstallationId = ProviderScaffoldingValidation.ReadString(
            document.RootElement,
            "installation",
            "id");
        // Ties the payload to the tenant binding the caller resolved. The comparison ignores case,
        // and an empty installation ID matches only an empty binding value.
        if (!externalInstallationId.Equals(request.TenantBinding.ExternalInstallationId, StringComparison.OrdinalIgnoreCase))
        {
            return ProviderScaffoldingValidation.Invalid(
                Options.ProviderKey,
                "tenant_binding_mismatch",
                "Installation ID does not match tenant provider binding.") with
            {
                PayloadHash = payloadHash
            };
        }

        // The signature is computed from the raw payload text and the resolved secret, then
        // compared with the header value through the helper's FixedTimeEquals.
        string computedSignature = ProviderScaffoldingValidation.ComputeSignature(
            request.PayloadJson,
            request.WebhookSecret);
        bool signatureValid = ProviderScaffoldingValidation.FixedTimeEquals(
            providedSignature,
            computedSignature);
        if (!signatureValid)
        {
            return ProviderScaffoldingValidation.Invalid(
                Options.ProviderKey,
                "signature_invalid",
                "Signature verification failed.") with
            {
                PayloadHash = payloadHash
            };
        }

        // These fields are read only after the signature passes; missing fields come back as
        // empty strings, and the result is still marked valid.
        string approvalRequestUid = ProviderScaffoldingValidation.ReadString(
            document.RootElement,
            "fuse",
            "approvalRequestUid");
        string action = ProviderScaffoldingValidation.ReadString(
            document.RootElement,
            "fuse",
            "action");
        string headSha = ProviderScaffoldingValidation.ReadString(
            document.RootElement,
            "pull_request",
            "head",
            "sha");
        string pullRequestState = ProviderScaffoldingValidation.ReadString(
            document.RootElement,
            "pull_request",
            "state");
        string actorUid = ProviderScaffoldingValidation.ReadString(
            document.RootElement,
            "sender",
            "login");
        string rationale = ProviderScaffoldingValidation.ReadString(
            document.RootElement,
            "fuse",
            "rationale");

        // Built from the configured key, delivery ID, action and request UID, then lowercased. For
        // example, github, ABC-1, Approve and REQ-9 give "github:abc-1:approve:req-9", so event
        // IDs that differ only in case give the same key.
        string idempotencyKey = $"{Options.ProviderKey}:{externalEventId}:{action}:{approvalRequestUid}".ToLowerInvariant();
        // The head SHA serves as ProviderRevision and, with the pull request state, forms the
        // stale-state snapshot. GitHub's payload is read for no separate display name, so the
        // sender login fills both actor fields.
        return new FuseProviderWebhookValidationResult(
            IsValid: true,
            FailureCode: string.Empty,
            FailureReason: string.Empty,
            ProviderKey: Options.ProviderKey,
            TenantUid: request.TenantBinding.TenantUid,
            ExternalEventId: externalEventId,
            ExternalInstallationId: externalInstallationId,
            ApprovalRequestUid: approvalRequestUid,
            ActionCode: action,
            IdempotencyKey: idempotencyKey,
            PayloadHash: payloadHash,
            ProviderRevision: headSha,
            StaleStateFields: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["headSha"] = headSha,
                ["pullRequestState"] = pullRequestState
            },
            ExtractedFields: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["actorUid"] = actorUid,
                ["actorDisplayName"] = actorUid,
                ["rationale"] = rationale
            },
            ContainsPlaintextSecretMaterial: false);
    }

    /// <summary>
    /// Passes the configured key plus the fixed literal "github", so the literal stays the same
    /// even if the ProviderKey option is changed.
    /// </summary>
    public FuseProviderInboundActionNormalizationResult Normalize(
        FuseProviderInboundActionNormalizationRequest request)
        => ProviderScaffoldingValidation.NormalizeCommon(Options.ProviderKey, request, "github");
}

/// <summary>
/// Teams adapter scaffolding with deterministic validation/normalization behavior.
/// </summary>
public sealed class FuseTeamsProviderAdapterScaffold :
    IFuseProviderWebhookValidator,
    IFuseProviderInboundActionNormalizer
{
    private FuseTeamsProviderAdapterScaffoldingOptions Options { get; }

    public FuseTeamsProviderAdapterScaffold(FuseTeamsProviderAdapterScaffoldingOptions options)
    {
        Options = options;
    }

    public string ProviderKey => Options.ProviderKey;

    /// <summary>
    /// Same gate as the GitHub scaffold, but the installation ID comes from tenant.installationId.
    /// </summary>
    public string ExtractExternalInstallationId(
        FuseProviderBindingResolutionRequest request)
    {
        if (!request.ProviderKey.Equals(Options.ProviderKey, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        using JsonDocument payload = JsonDocument.Parse(request.PayloadJson);
        return ProviderScaffoldingValidation.ReadString(
            payload.RootElement,
            "tenant",
            "installationId");
    }

    /// <summary>
    /// Follows the GitHub sequence step for step; only the header names, payload paths and
    /// stale-state fields differ.
    /// </summary>
    public FuseProviderWebhookValidationResult Validate(FuseProviderWebhookValidationRequest request)
    {
        if (!request.ProviderKey.Equals(Options.ProviderKey, StringComparison.OrdinalIgnoreCase))
        {
            return ProviderScaffoldingValidation.Invalid(
                request.ProviderKey,
                "provider_mismatch",
                "Provider key does not match configured Teams scaffolding.");
        }

        if (!ProviderScaffoldingValidation.RequestPathMatchesIngressBase(request.RequestPath, Options.IngressRoutePath))
        {
            return ProviderScaffoldingValidation.Invalid(
                Options.ProviderKey,
                "route_mismatch",
                "Request path does not match Teams provider ingress route.");
        }

        // The activity ID plays the role of the GitHub delivery ID: it becomes ExternalEventId and
        // part of the idempotency key.
        if (!request.Headers.TryGetValue("X-Teams-Activity-Id", out string? externalEventId)
            || string.IsNullOrWhiteSpace(externalEventId))
        {
            return ProviderScaffoldingValidation.Invalid(
                Options.ProviderKey,
                "missing_activity_id",
                "Teams activity ID is required.");
        }

        if (!request.Headers.TryGetValue("X-Teams-Signature", out string? providedSignature)
            || string.IsNullOrWhiteSpace(providedSignature))
        {
            return ProviderScaffoldingValidation.Invalid(
                Options.ProviderKey,
                "missing_signature",
                "Teams signature is required.");
        }

        string payloadHash = ProviderScaffoldingValidation.ComputePayloadHash(request.PayloadJson);
        using JsonDocument document = JsonDocument.Parse(request.PayloadJson);

        if (ProviderScaffoldingValidation.ContainsPlaintextSecrets(document.RootElement))
        {
            return ProviderScaffoldingValidation.Invalid(
                Options.ProviderKey,
                "plaintext_secret_detected",
                "Payload contains plaintext secret material.") with
            {
                PayloadHash = payloadHash,
                ContainsPlaintextSecretMaterial = true
            };
        }

        string externalInstallationId = ProviderScaffoldingValidation.ReadString(
            document.RootElement,
            "tenant",
            "installationId");
        if (!externalInstallationId.Equals(request.TenantBinding.ExternalInstallationId, StringComparison.OrdinalIgnoreCase))
        {
            return ProviderScaffoldingValidation.Invalid(
                Options.ProviderKey,
                "tenant_binding_mismatch",
                "Installation ID does not match tenant provider binding.") with
            {
                PayloadHash = payloadHash
            };
        }

        string computedSignature = ProviderScaffoldingValidation.ComputeSignature(
            request.PayloadJson,
            request.WebhookSecret);
        bool signatureValid = ProviderScaffoldingValidation.FixedTimeEquals(
            providedSignature,
            computedSignature);
        if (!signatureValid)
        {
            return ProviderScaffoldingValidation.Invalid(
                Options.ProviderKey,
                "signature_invalid",
                "Signature verification failed.") with
            {
                PayloadHash = payloadHash
            };
        }

        // Unlike the GitHub scaffold, this one reads the display name separately from
        // actor.displayName, and three card fields feed the stale-state snapshot.
        string approvalRequestUid = ProviderScaffoldingValidation.ReadString(
            document.RootElement,
            "fuse",
            "approvalRequestUid");
        string action = ProviderScaffoldingValidation.ReadString(
            document.RootElement,
            "fuse",
            "action");
        string cardVersion = ProviderScaffoldingValidation.ReadString(
            document.RootElement,
            "fuse",
            "cardVersion");
        string actionTimestamp = ProviderScaffoldingValidation.ReadString(
            document.RootElement,
            "fuse",
            "actionTimestamp");
        string cardState = ProviderScaffoldingValidation.ReadString(
            document.RootElement,
            "fuse",
            "cardState");
        string actorUid = ProviderScaffoldingValidation.ReadString(
            document.RootElement,
            "actor",
            "userId");
        string actorDisplayName = ProviderScaffoldingValidation.ReadString(
            document.RootElement,
            "actor",
            "displayName");
        string rationale = ProviderScaffoldingValidation.ReadString(
            document.RootElement,
            "fuse",
            "rationale");

        // Same layout as the GitHub key; for example, teams, Act-7, Reject and REQ-9 give
        // "teams:act-7:reject:req-9".
        string idempotencyKey = $"{Options.ProviderKey}:{externalEventId}:{action}:{approvalRequestUid}".ToLowerInvariant();
        // cardVersion serves as ProviderRevision and also appears among the stale-state fields,
        // alongside actionTimestamp and cardState.
        return new FuseProviderWebhookValidationResult(
            IsValid: true,
            FailureCode: string.Empty,
            FailureReason: string.Empty,
            ProviderKey: Options.ProviderKey,
            TenantUid: request.TenantBinding.TenantUid,
            ExternalEventId: externalEventId,
            ExternalInstallationId: externalInstallationId,
            ApprovalRequestUid: approvalRequestUid,
            ActionCode: action,
            IdempotencyKey: idempotencyKey,
            PayloadHash: payloadHash,
            ProviderRevision: cardVersion,
            StaleStateFields: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["cardVersion"] = cardVersion,
                ["actionTimestamp"] = actionTimestamp,
                ["cardState"] = cardState
            },
            ExtractedFields: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["actorUid"] = actorUid,
                ["actorDisplayName"] = actorDisplayName,
                ["rationale"] = rationale
            },
            ContainsPlaintextSecretMaterial: false);
    }

    /// <summary>
    /// Same shared normalization as the GitHub scaffold, with the literal "teams" in place of
    /// "github".
    /// </summary>
    public FuseProviderInboundActionNormalizationResult Normalize(
        FuseProviderInboundActionNormalizationRequest request)
        => ProviderScaffoldingValidation.NormalizeCommon(Options.ProviderKey, request, "teams");
}
