/*
 * Builds a diagnostics snapshot of webhook intake for each provider from provider registrations,
 * tenant bindings, inbox events and adapter keys. Build makes one row per provider key and,
 * separately, groups failing events into failure categories. For each row, BuildProviderRow finds
 * the registration for the key, the newest binding of that registration and the provider's newest
 * relevant event. From these it derives an intake status and a posture for the binding's secret
 * references. The class keeps no state beyond a fixed catalog, and all age checks use the caller's
 * generatedAtUtc instead of the clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals
{
    internal static class FuseProviderIntakeDiagnosticsBuilder
    {
        /// <summary>
        /// Maps failure codes, matched case-insensitively, to a display label and a next action;
        /// any code not listed gets the "Unknown failure" pair in BuildFailureCategories.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, (string Label, string NextAction)> FailureCategoryCatalog =
            new Dictionary<string, (string Label, string NextAction)>(StringComparer.OrdinalIgnoreCase)
            {
                ["signature_invalid"] = ("Signature invalid", "Rotate webhook secret reference and replay dead-letter inbox events after binding review."),
                ["tenant_binding_mismatch"] = ("Tenant binding mismatch", "Verify external installation ID on the tenant provider binding."),
                ["missing_signature"] = ("Missing signature header", "Confirm provider ingress route and webhook configuration with the provider publisher."),
                ["missing_delivery_id"] = ("Missing delivery identifier", "Confirm provider webhook delivery headers are present at ingress."),
                ["missing_activity_id"] = ("Missing activity identifier", "Confirm Teams activity headers are present at ingress."),
                ["plaintext_secret_detected"] = ("Plaintext secret detected", "Reject payload at ingress and require op:// secret references only."),
                ["unsupported_action"] = ("Unsupported action", "Update provider adapter capability manifest or restrict inbound action set."),
                ["validation_failed"] = ("Validation failed", "Inspect inbox dead-letter payload and adapter validation rules."),
                ["provider_mismatch"] = ("Provider mismatch", "Align route provider key with payload provider key."),
                ["route_mismatch"] = ("Route mismatch", "Verify ingress route configuration for the provider adapter."),
                ["stale_state"] = ("Stale external state", "Refresh external context in Fuse detail surfaces before approving.")
            };

        public static FuseProviderIntakeDiagnosticsRecord Build(
            IReadOnlyList<FuseProviderRegistrationRecord> providerRegistrations,
            IReadOnlyList<FuseTenantProviderBindingRecord> bindings,
            IReadOnlyList<FuseIntegrationInboxEventRecord> inboxEvents,
            IReadOnlyList<string> adapterProviderKeys,
            DateTime generatedAtUtc)
        {
            // The union is case-insensitive, so adapter key "github" and registered key "GitHub"
            // give one row that keeps the adapter's spelling, because Union yields the first
            // sequence's element first; keys that appear only in inbox events get no row.
            var providers = adapterProviderKeys
                .Union(providerRegistrations.Select(row => row.ProviderKey), StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .Select(providerKey => BuildProviderRow(
                    providerKey,
                    providerRegistrations,
                    bindings,
                    inboxEvents,
                    adapterProviderKeys,
                    generatedAtUtc))
                .ToArray();

            // Failure categories cover every inbox event, including events whose provider key has
            // no row above.
            var failures = BuildFailureCategories(inboxEvents);
            return new FuseProviderIntakeDiagnosticsRecord(generatedAtUtc, providers, failures);
        }

        private static FuseProviderIntakeProviderRecord BuildProviderRow(
            string providerKey,
            IReadOnlyList<FuseProviderRegistrationRecord> providerRegistrations,
            IReadOnlyList<FuseTenantProviderBindingRecord> bindings,
            IReadOnlyList<FuseIntegrationInboxEventRecord> inboxEvents,
            IReadOnlyList<string> adapterProviderKeys,
            DateTime generatedAtUtc)
        {
            // If several registrations share the key, only the first in list order is used.
            var registration = providerRegistrations
                .FirstOrDefault(row => row.ProviderKey.Equals(providerKey, StringComparison.OrdinalIgnoreCase));
            // Bindings are reached only through the registration, so a provider that only has an
            // adapter has no binding; among a registration's bindings the one with the latest
            // CreatedUtc wins.
            var binding = registration is null
                ? null
                : bindings
                    .Where(row => row.ProviderRegistrationUid.Equals(registration.ProviderRegistrationUid, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(row => row.CreatedUtc)
                    .FirstOrDefault();

            var providerEvents = inboxEvents
                .Where(row => row.ProviderKey.Equals(providerKey, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(row => row.ReceivedUtc)
                .ToArray();
            // This is the newest dead-letter event for the provider, or the newest event of any
            // status when none is dead-lettered; the status and the last-event field both read it.
            var lastEvent = providerEvents.FirstOrDefault(row => row.Status == FuseIntegrationEventStatus.DeadLetter)
                ?? providerEvents.FirstOrDefault();

            var adapterRegistered = adapterProviderKeys.Contains(providerKey, StringComparer.OrdinalIgnoreCase);
            // The paths embed the key as given; key "teams" gives /api/fuse/inbox/teams and
            // /api/fuse/inbox/teams/webhook-actions.
            var ingressPath = $"/api/fuse/inbox/{providerKey}";
            var websocketPath = $"{ingressPath}/webhook-actions";

            // An unregistered provider uses its key as the family; without a binding, the string
            // fields become empty while the review and rotation dates stay null.
            return new FuseProviderIntakeProviderRecord(
                providerKey,
                registration?.ProviderFamily ?? providerKey,
                ComputeWebhookIntakeStatus(registration, binding, lastEvent, adapterRegistered),
                ingressPath,
                websocketPath,
                ComputeBindingReferencePosture(binding, generatedAtUtc),
                binding?.TenantProviderBindingUid ?? string.Empty,
                binding?.TenantUid ?? string.Empty,
                binding?.EnvironmentCode ?? string.Empty,
                binding?.ExternalInstallationId ?? string.Empty,
                binding?.CredentialReferenceKey ?? string.Empty,
                binding?.WebhookSecretReferenceKey ?? string.Empty,
                binding?.Status ?? string.Empty,
                binding?.LastReviewedUtc,
                binding?.LastRotatedUtc,
                lastEvent is null ? null : ToLastInboxEvent(lastEvent));
        }

        /// <summary>
        /// Checks run in order and the first match wins; with a registration and a binding, a
        /// Processed event with a verified signature and blank LastError gives Verified, while the
        /// same event with LastError "signature_invalid: bad hash" gives RequiresSignatureRotation.
        /// </summary>
        private static FuseWebhookIntakeStatus ComputeWebhookIntakeStatus(
            FuseProviderRegistrationRecord? registration,
            FuseTenantProviderBindingRecord? binding,
            FuseIntegrationInboxEventRecord? lastEvent,
            bool adapterRegistered)
        {
            // Planned is returned only when the key has neither a registration nor an adapter.
            if (registration is null && !adapterRegistered)
            {
                return FuseWebhookIntakeStatus.Planned;
            }

            // An adapter without a registration, or a registration without any binding, reads as
            // Configured whatever events exist.
            if (registration is null || binding is null)
            {
                return FuseWebhookIntakeStatus.Configured;
            }

            // Bound, but no event has been received for the provider yet.
            if (lastEvent is null)
            {
                return FuseWebhookIntakeStatus.Configured;
            }

            // Any dead letter, failed signature or recorded error wins over the Verified check
            // below, so a dead-lettered event never reads as Verified.
            if (lastEvent.Status == FuseIntegrationEventStatus.DeadLetter
                || (lastEvent.SignatureVerified == false)
                || !string.IsNullOrWhiteSpace(lastEvent.LastError))
            {
                return FuseWebhookIntakeStatus.RequiresSignatureRotation;
            }

            // The pattern binds before &&, so this reads as (Accepted or Processed) and verified;
            // any other status falls through to Configured.
            if (lastEvent.Status is FuseIntegrationEventStatus.Accepted or FuseIntegrationEventStatus.Processed && lastEvent.SignatureVerified)
            {
                return FuseWebhookIntakeStatus.Verified;
            }

            return FuseWebhookIntakeStatus.Configured;
        }

        /// <summary>
        /// Rotation is checked before review, so a rotation 61 days before generatedAtUtc gives
        /// RotationDue even if the review was yesterday; a rotation 10 days ago with a review 45
        /// days ago gives ReviewDue; exactly 60 or 30 days is not older and passes.
        /// </summary>
        private static FuseBindingReferencePosture ComputeBindingReferencePosture(
            FuseTenantProviderBindingRecord? binding,
            DateTime generatedAtUtc)
        {
            if (binding is null)
            {
                return FuseBindingReferencePosture.MissingReference;
            }

            // Both keys must be references; a plain value in either the credential or the webhook
            // secret field gives MissingReference.
            if (!IsReferenceKey(binding.CredentialReferenceKey) || !IsReferenceKey(binding.WebhookSecretReferenceKey))
            {
                return FuseBindingReferencePosture.MissingReference;
            }

            if (binding.LastRotatedUtc is null || binding.LastRotatedUtc < generatedAtUtc.AddDays(-60))
            {
                return FuseBindingReferencePosture.RotationDue;
            }

            if (binding.LastReviewedUtc is null || binding.LastReviewedUtc < generatedAtUtc.AddDays(-30))
            {
                return FuseBindingReferencePosture.ReviewDue;
            }

            return FuseBindingReferencePosture.Current;
        }

        private static bool IsReferenceKey(string value)
        {
            return value.StartsWith("op://", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("ens://", StringComparison.OrdinalIgnoreCase);
        }

        private static FuseProviderIntakeLastInboxEventRecord ToLastInboxEvent(FuseIntegrationInboxEventRecord record)
        {
            return new FuseProviderIntakeLastInboxEventRecord(
                record.InboxUid,
                record.ExternalEventId,
                record.RequestPath,
                record.SignatureVerified,
                record.Status,
                record.ReceivedUtc,
                record.ProcessedUtc,
                record.CorrelationUid,
                record.LastError,
                record.AttemptCount);
        }

        /// <summary>
        /// Events count as failures when dead-lettered or when they carry any non-blank LastError,
        /// whatever their status.
        /// </summary>
        private static IReadOnlyList<FuseProviderIntakeFailureCategoryRecord> BuildFailureCategories(
            IReadOnlyList<FuseIntegrationInboxEventRecord> inboxEvents)
        {
            var failures = inboxEvents.Where(row => row.Status == FuseIntegrationEventStatus.DeadLetter
                || !string.IsNullOrWhiteSpace(row.LastError)).ToArray();

            // The group key is a value tuple, so the provider key and the code are compared
            // case-sensitively here, unlike the case-insensitive catalog lookup; results are
            // ordered newest first, then by code, and a null LastOccurredUtc sorts as
            // DateTime.MinValue, which puts it last.
            return failures
                .GroupBy(row => (row.ProviderKey, Code: ExtractFailureCode(row.LastError)))
                .Select(group =>
                {
                    string categoryCode = group.Key.Code;
                    (string Label, string NextAction) catalog = FailureCategoryCatalog.TryGetValue(categoryCode, out var entry)
                        ? entry
                        : ("Unknown failure", "Review inbox dead-letter metadata and provider adapter validation rules.");

                    // Groups are never empty, so First cannot throw; the newest event supplies
                    // both the last-occurred time and the sample reason.
                    FuseIntegrationInboxEventRecord sample = group.OrderByDescending(row => row.ReceivedUtc).First();
                    return new FuseProviderIntakeFailureCategoryRecord(
                        categoryCode,
                        catalog.Label,
                        group.Key.ProviderKey,
                        group.Count(),
                        sample.ReceivedUtc,
                        ExtractSampleReason(sample.LastError),
                        catalog.NextAction);
                })
                .OrderByDescending(row => row.LastOccurredUtc ?? DateTime.MinValue)
                .ThenBy(row => row.CategoryCode, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// The code is the trimmed text before the first colon: "signature_invalid: bad hash" gives
        /// "signature_invalid", and "timeout" gives "timeout"; a colon at index 0 is ignored, so ":
        /// x" yields ": x" as the whole code.
        /// </summary>
        private static string ExtractFailureCode(string? lastError)
        {
            if (string.IsNullOrWhiteSpace(lastError))
            {
                return "unknown_failure";
            }

            var separatorIndex = lastError.IndexOf(':');
            var code = separatorIndex > 0 ? lastError[..separatorIndex].Trim() : lastError.Trim();
            return string.IsNullOrWhiteSpace(code) ? "unknown_failure" : code;
        }

        /// <summary>
        /// Takes the trimmed text after the first colon: "signature_invalid: bad hash" gives "bad
        /// hash"; with no colon, a leading colon or nothing after it, as in "stale_state:", the
        /// whole trimmed error is returned.
        /// </summary>
        private static string ExtractSampleReason(string? lastError)
        {
            if (string.IsNullOrWhiteSpace(lastError))
            {
                return "No error detail recorded.";
            }

            var separatorIndex = lastError.IndexOf(':');
            if (separatorIndex <= 0 || string.IsNullOrWhiteSpace(lastError[(separatorIndex + 1)..]))
            {
                return lastError.Trim();
            }

            return lastError[(separatorIndex + 1)..].Trim();
        }
    }
}
