/*
 * Declares the immutable inputs for provider webhook intake: the raw path, headers and JSON
 * payload, plus surface, default rationale and expected stale-state values.
 */
using Elveto.Fuse.Domain.Approvals;
using Microsoft.Extensions.DependencyInjection;

namespace Elveto.Fuse.Modules.Approvals;

public sealed record FuseProviderWebhookIntakeRequest(
    string ProviderKey,
    string RequestPath,
    IReadOnlyDictionary<string, string> Headers,
    string PayloadJson,
    string Surface,
    string DefaultRationale,
    IReadOnlyDictionary<string, string> ExpectedStaleState);

/// <summary>
/// Shares intake's first four fields but omits surface, rationale and stale-state values.
/// </summary>
public sealed record FuseProviderBindingResolutionRequest(
    string ProviderKey,
    string RequestPath,
    IReadOnlyDictionary<string, string> Headers,
    string PayloadJson);
