/*
 * Helpers for provider webhooks and inbound actions: failed validation results, payload hashing
 * and HMAC signing, ingress path matching, fixed-time string comparison, a scan of JSON for
 * plaintext secret fields, and reading JSON values as strings. NormalizeCommon starts from a
 * validation result that has already been computed. It maps the action code to a decision action,
 * fills in actor, rationale and surface defaults, and compares expected with received stale-state
 * fields through EvaluateStaleState. Failures come back as results carrying a code and a reason.
 */
namespace Elveto.Fuse.Modules.Approvals;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Elveto.Fuse.Domain.Approvals;

internal static class ProviderScaffoldingValidation
{
    /// <summary>
    /// Every text field except code and reason is empty, and the idempotency key is null. Both
    /// field maps are new, empty, case-insensitive dictionaries rather than null.
    /// </summary>
    public static FuseProviderWebhookValidationResult Invalid(string providerKey, string code, string reason)
        => new(
            IsValid: false,
            FailureCode: code,
            FailureReason: reason,
            ProviderKey: providerKey,
            EventType: string.Empty,
            ExternalEventId: string.Empty,
            ExternalInstallationId: string.Empty,
            ProviderRevision: string.Empty,
            ApprovalRequestUid: string.Empty,
            TenantUid: string.Empty,
            ActionCode: string.Empty,
            IdempotencyKey: null,
            ExtractedFields: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            StaleStateFields: new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            SecretReferenceValidated: false);

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, always 64 characters long. Any change to the text,
    /// including whitespace, alters the hash.
    /// </summary>
    public static string ComputePayloadHash(string payloadJson)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payloadJson)))
            .ToLowerInvariant();

    /// <summary>
    /// HMAC-SHA256 keyed with the UTF-8 secret, returned as "sha256=" plus 64 lowercase hex
    /// characters, for 71 characters in all.
    /// </summary>
    public static string ComputeSignature(string payloadJson, string webhookSecret)
    {
        byte[] secret = Encoding.UTF8.GetBytes(webhookSecret);
        byte[] payload = Encoding.UTF8.GetBytes(payloadJson);
        byte[] digest = HMACSHA256.HashData(secret, payload);
        return "sha256=" + Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>
    /// Accepts a request path that starts with the ingress route, with "/decision-actions" removed
    /// and trailing slashes trimmed, or with its "/api/fuse" replaced by "/api/elveto/fuse"; the
    /// match is a case-insensitive prefix test.
    /// </summary>
    public static bool RequestPathMatchesIngressBase(string requestPath, string ingressRoutePath)
    {
        string actual = requestPath.Trim();
        // Example: "/api/fuse/providers/x/decision-actions/" gives legacy "/api/fuse/providers/x"
        // and canonical "/api/elveto/fuse/providers/x". Because this is a prefix test,
        // "/api/fuse/providers/xy" also matches.
        string expectedLegacy = ingressRoutePath
            .Replace("/decision-actions", string.Empty, StringComparison.OrdinalIgnoreCase)
            .TrimEnd('/');
        string expectedCanonical = expectedLegacy.Replace("/api/fuse", "/api/elveto/fuse", StringComparison.OrdinalIgnoreCase);
        return actual.StartsWith(expectedLegacy, StringComparison.OrdinalIgnoreCase)
            || actual.StartsWith(expectedCanonical, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both sides are trimmed first. CryptographicOperations.FixedTimeEquals returns false when the
    /// byte lengths differ; otherwise it takes the same time wherever the bytes differ.
    /// </summary>
    public static bool FixedTimeEquals(string left, string right)
    {
        byte[] leftBytes = Encoding.UTF8.GetBytes(left.Trim());
        byte[] rightBytes = Encoding.UTF8.GetBytes(right.Trim());
        return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    public static bool ContainsPlaintextSecrets(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in value.EnumerateObject())
            {
                if (LooksLikeSecretField(property.Name)
                    && property.Value.ValueKind == JsonValueKind.String
                    && !property.Value.GetString()!.StartsWith("op://", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (ContainsPlaintextSecrets(property.Value))
                {
                    return true;
                }
            }

            return false;
        }

        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in value.EnumerateArray())
            {
                if (ContainsPlaintextSecrets(item))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Follows the property names in order from root. A missing name, or a non-object along the
    /// way, gives an empty string, as does a final null, object or array. Numbers keep their raw
    /// JSON text, so 1.50 stays "1.50"; booleans become "true" or "false". With no path, root
    /// itself is converted.
    /// </summary>
    public static string ReadString(JsonElement root, params string[] path)
    {
        JsonElement current = root;
        foreach (string segment in path)
        {
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(segment, out current))
            {
                return string.Empty;
            }
        }

        return current.ValueKind switch
        {
            JsonValueKind.String => current.GetString() ?? string.Empty,
            JsonValueKind.Number => current.GetRawText(),
            JsonValueKind.True => bool.TrueString.ToLowerInvariant(),
            JsonValueKind.False => bool.FalseString.ToLowerInvariant(),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Does no payload or signature checks of its own and relies on request.Validation. If that
    /// result is invalid, it returns validation_failed before the action is looked at.
    /// </summary>
    public static FuseProviderInboundActionNormalizationResult NormalizeCommon(
        string providerKey,
        FuseProviderInboundActionNormalizationRequest request,
        string defaultSurface)
    {
        if (!request.Validation.IsValid)
        {
            return InvalidNormalization(
                providerKey,
                "validation_failed",
                "Cannot normalize invalid payload.",
                request.Validation,
                defaultSurface);
        }

        // The code is lowercased first, so "APPROVED" maps to Approve. Only the spellings listed
        // here are accepted: "hold_for_review" or "deferred", for example, give null and then
        // unsupported_action.
        FuseApprovalDecisionAction? action = request.Validation.ActionCode.ToLowerInvariant() switch
        {
            "approve" or "approved" => FuseApprovalDecisionAction.Approve,
            "rejected" or "reject" => FuseApprovalDecisionAction.Reject,
            "defer" => FuseApprovalDecisionAction.Defer,
            "request-changes" or "request_changes" => FuseApprovalDecisionAction.RequestChanges,
            "hold-for-review" => FuseApprovalDecisionAction.HoldForReview,
            _ => null,
        };

        if (action is null)
        {
            return InvalidNormalization(
                providerKey,
                "unsupported_action",
                $"Unsupported action '{request.Validation.ActionCode}'.",
                request.Validation,
                defaultSurface);
        }

        // Staleness is only reported: a stale action still comes back with IsValid true, and the
        // caller decides what to do with it.
        FuseProviderStaleStateAssessment assessment = EvaluateStaleState(request.ExpectedStaleState, request.Validation.StaleStateFields);
        // Defaults chain in order: a missing actorUid becomes "unknown", a missing display name
        // reuses the actor uid, and a missing rationale takes request.DefaultRationale.
        string actorUid = request.Validation.ExtractedFields.TryGetValue("actorUid", out string? extractedActor) ? extractedActor : "unknown";
        string actorDisplayName = request.Validation.ExtractedFields.TryGetValue("actorDisplayName", out string? extractedActorDisplay)
            ? extractedActorDisplay
            : actorUid;
        string rationale = request.Validation.ExtractedFields.TryGetValue("rationale", out string? extractedRationale)
            ? extractedRationale
            : request.DefaultRationale;

        // Surface falls back to defaultSurface when the request's surface is null, empty or
        // whitespace.
        return new FuseProviderInboundActionNormalizationResult(
            IsValid: true,
            Action: action.Value,
            FailureCode: string.Empty,
            FailureReason: string.Empty,
            ApprovalRequestUid: request.Validation.ApprovalRequestUid,
            TenantUid: request.Validation.TenantUid,
            ActorUid: actorUid,
            ActorDisplayName: actorDisplayName,
            Surface: string.IsNullOrWhiteSpace(request.Surface) ? defaultSurface : request.Surface,
            Rationale: rationale,
            IdempotencyKey: request.Validation.IdempotencyKey,
            ExternalEventId: request.Validation.ExternalEventId,
            ExternalInstallationId: request.Validation.ExternalInstallationId,
            ProviderRevision: request.Validation.ProviderRevision,
            StaleState: assessment);
    }

    /// <summary>
    /// Keeps the identifiers from validation but blanks the actor and rationale and leaves Action
    /// null. The stale-state assessment reports not stale, with no expected or changed fields, and
    /// passes the received stale-state fields through.
    /// </summary>
    private static FuseProviderInboundActionNormalizationResult InvalidNormalization(
        string providerKey,
        string code,
        string reason,
        FuseProviderWebhookValidationResult validation,
        string surface)
        => new(
            IsValid: false,
            Action: null,
            FailureCode: code,
            FailureReason: reason,
            ApprovalRequestUid: validation.ApprovalRequestUid,
            TenantUid: validation.TenantUid,
            ActorUid: string.Empty,
            ActorDisplayName: string.Empty,
            Surface: surface,
            Rationale: string.Empty,
            IdempotencyKey: validation.IdempotencyKey,
            ExternalEventId: validation.ExternalEventId,
            ExternalInstallationId: validation.ExternalInstallationId,
            ProviderRevision: validation.ProviderRevision,
            StaleState: new FuseProviderStaleStateAssessment(
                false,
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                validation.StaleStateFields,
                Array.Empty<string>()));

    /// <summary>
    /// A key drifts only when it is present in both maps and the values differ under exact ordinal
    /// comparison; expected keys that are missing from actual are ignored. Example: expected
    /// revision "3" with actual revision "4" gives ChangedFields [revision] and IsStale true, while
    /// actual "3" or no revision key at all is not stale.
    /// </summary>
    private static FuseProviderStaleStateAssessment EvaluateStaleState(
        IReadOnlyDictionary<string, string>? expected,
        IReadOnlyDictionary<string, string> actual)
    {
        Dictionary<string, string> expectedFields = expected is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(expected, StringComparer.OrdinalIgnoreCase);
        List<string> drifted = new();
        foreach ((string key, string value) in expectedFields)
        {
            if (actual.TryGetValue(key, out string? current) && !string.Equals(value, current, StringComparison.Ordinal))
            {
                drifted.Add(key);
            }
        }

        return new FuseProviderStaleStateAssessment(
            IsStale: drifted.Count > 0,
            ExpectedFields: expectedFields,
            ActualFields: new Dictionary<string, string>(actual, StringComparer.OrdinalIgnoreCase),
            ChangedFields: drifted);
    }

    /// <summary>
    /// Exact match after trimming and lowercasing against seven names, so "Client_Secret" matches
    /// but "apiKey" does not.
    /// </summary>
    private static bool LooksLikeSecretField(string fieldName)
        => fieldName.Trim().ToLowerInvariant() switch
        {
            "secret" or "token" or "password" or "private_key" or "privatekey" or "client_secret" or "access_token" => true,
            _ => false,
        };
}
