/*
 * These records carry a provider webhook through validation and on into normalization. The
 * validation request holds the request path, headers, raw payload, webhook secret and tenant
 * binding. The result reports validity, a failure code and reason, and the identifiers and fields
 * read from the payload. The normalization request pairs that result with a surface, a fallback
 * rationale and an optional expected stale state.
 */
using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals;

public sealed record FuseProviderWebhookValidationRequest(
    string ProviderKey,
    string RequestPath,
    IReadOnlyDictionary<string, string> Headers,
    string PayloadJson,
    string WebhookSecret,
    FuseTenantProviderBindingRecord TenantBinding);

/// <summary>
/// ExtractedFields carry the actor and rationale read from the payload; StaleStateFields the
/// provider state compared against the caller's expected stale state.
/// </summary>
public sealed record FuseProviderWebhookValidationResult(
    bool IsValid,
    string FailureCode,
    string FailureReason,
    string ProviderKey,
    string ExternalEventId,
    string ExternalInstallationId,
    string ProviderRevision,
    string ApprovalRequestUid,
    string TenantUid,
    string ActionCode,
    string? IdempotencyKey,
    IReadOnlyDictionary<string, string> ExtractedFields,
    IReadOnlyDictionary<string, string> StaleStateFields,
    string EventType = "",
    bool SecretReferenceValidated = false,
    string PayloadHash = "",
    bool ContainsPlaintextSecretMaterial = false);

public sealed record FuseProviderInboundActionNormalizationRequest(
    FuseProviderWebhookValidationResult Validation,
    string Surface,
    string DefaultRationale,
    IReadOnlyDictionary<string, string>? ExpectedStaleState);
