using System.Diagnostics.CodeAnalysis;

namespace Elveto.Fuse.Domain.Secrets;

/// <summary>
/// A parsed <c>ens://{tenant}/{environment}/{product}/{scope path…}/{secret name}</c> key. Keys that
/// differ only in the case of the scheme or in surrounding blanks give the same ReferenceKey.
/// </summary>
public sealed record ElvetoSecretReference(
    string ReferenceKey,
    string TenantUid,
    string EnvironmentCode,
    string ProductCode,
    string ScopePath,
    string SecretName)
{
    private const string Scheme = "ens://";

    public static bool TryParse(string? value, [NotNullWhen(true)] out ElvetoSecretReference? reference)
    {
        reference = null;
        string trimmed = value?.Trim() ?? string.Empty;
        if (!trimmed.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Tenant, environment, product, at least one scope segment and the name; no segment may
        // be empty or hold blanks.
        string path = trimmed[Scheme.Length..];
        string[] segments = path.Split('/');
        if (segments.Length < 5 || segments.Any(segment => segment.Length == 0 || segment.Any(char.IsWhiteSpace)))
        {
            return false;
        }

        reference = new ElvetoSecretReference(
            Scheme + path,
            segments[0],
            segments[1],
            segments[2],
            string.Join('/', segments[3..^1]),
            segments[^1]);
        return true;
    }
}
