/*
 * Chooses who must approve a request from its requested scope dictionary, trying three sources in
 * order. A non-empty delimited "approverUids" list yields one identity target per distinct uid.
 * Failing that, a single "approverUid" yields one identity target. Otherwise one synthetic
 * distribution target is built from tenant and descriptor fields. SplitScopeList parses the comma,
 * semicolon and line-break separated lists used by the first path.
 */
using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals;

/// <summary>
/// Default product-neutral approver resolver.
/// Host applications should override resolver behavior for concrete resource pickers, org structures, territories, etc.
/// </summary>
public sealed class DefaultFuseApproverResolver : IFuseApproverResolver
{
    /// <summary>
    /// Both carriage return and line feed are separators, so lists split across lines parse the
    /// same way with either line ending.
    /// </summary>
    private static readonly char[] ApproverListSeparators = [',', ';', '\n', '\r'];

    public IReadOnlyList<FuseApproverTargetRecord> ResolveApprovers(
        FuseApprovalPolicyEvaluationContext context,
        FuseApprovalPolicyEvaluationRecord policy)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(policy);

        // A missing scope is replaced by an empty dictionary, which sends resolution straight to
        // the distribution fallback.
        var scope = context.Request.RequestedScope ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var scopedIdentityApprovers = ResolveScopedIdentityApprovers(scope);

        if (scopedIdentityApprovers.Count > 0)
        {
            return scopedIdentityApprovers;
        }

        // Only reached when approverUids is absent or yields no entries. A whitespace-only
        // approverUid is skipped as well.
        if (scope.TryGetValue("approverUid", out var approverUid) && !string.IsNullOrWhiteSpace(approverUid))
        {
            // The display name may stay null here, and the check below then falls back to the
            // trimmed uid.
            scope.TryGetValue("approverDisplayName", out var approverDisplayName);

            return
            [
                new FuseApproverTargetRecord(
                    TargetUid: approverUid.Trim(),
                    DisplayName: string.IsNullOrWhiteSpace(approverDisplayName) ? approverUid.Trim() : approverDisplayName.Trim(),
                    ResolutionKind: "identity",
                    Sequence: 1,
                    IsRequired: true)
            ];
        }

        // The fallback uid joins four trimmed parts with colons: tenant "t1", distribution
        // "quorum" and kind "expense" give "fuse:t1:quorum:expense". The display name is the
        // descriptor's display name plus " approvers", untrimmed.
        return
        [
            new FuseApproverTargetRecord(
                TargetUid: string.Join(
                    ":",
                    "fuse",
                    context.Request.TenantUid.Trim(),
                    context.Descriptor.DefaultDistribution.Trim(),
                    context.Descriptor.Kind.Trim()),
                DisplayName: context.Descriptor.DisplayName + " approvers",
                ResolutionKind: "distribution",
                Sequence: 1,
                IsRequired: true)
        ];
    }

    private static IReadOnlyList<FuseApproverTargetRecord> ResolveScopedIdentityApprovers(
        IReadOnlyDictionary<string, string> scope)
    {
        if (!scope.TryGetValue("approverUids", out var approverUids) || string.IsNullOrWhiteSpace(approverUids))
        {
            return [];
        }

        var displayNames = scope.TryGetValue("approverDisplayNames", out var rawDisplayNames)
            ? SplitScopeList(rawDisplayNames)
            : [];

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Indexes are taken before duplicates are removed, and seen.Add keeps only the first
        // case-insensitive occurrence. So "a;b;A;c" yields a, b and c with Sequence 1, 2 and 4,
        // and their display names come from positions 0, 1 and 3.
        return SplitScopeList(approverUids)
            .Select((uid, index) => new { Uid = uid, Index = index })
            .Where(item => seen.Add(item.Uid))
            .Select(item =>
            {
                // A missing or blank display name at the same position falls back to the uid
                // itself.
                var displayName = item.Index < displayNames.Count && !string.IsNullOrWhiteSpace(displayNames[item.Index])
                    ? displayNames[item.Index]
                    : item.Uid;

                return new FuseApproverTargetRecord(
                    TargetUid: item.Uid,
                    DisplayName: displayName,
                    ResolutionKind: "identity",
                    Sequence: item.Index + 1,
                    IsRequired: true);
            })
            .ToArray();
    }

    /// <summary>
    /// Entries are trimmed and empty pieces dropped, so ",x,, y" returns x and y.
    /// </summary>
    private static IReadOnlyList<string> SplitScopeList(string value)
    {
        return value
            .Split(ApproverListSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .ToArray();
    }
}
