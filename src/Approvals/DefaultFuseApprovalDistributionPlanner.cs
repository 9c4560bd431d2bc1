/*
 * Turns an approval descriptor's default distribution name into a distribution plan record.
 * CreateDistributionPlan matches the trimmed name case-insensitively against four known strategies
 * and picks a fixed set of settings for it. Create packs those settings together with a sorted
 * copy of the approver list. Any name it does not recognize gets the sequential-escalation
 * settings.
 */
using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals;

/// <summary>
/// Default neutral distribution planner.
/// It intentionally models strategy shapes without implementing operational claim/assignment mechanics.
/// </summary>
public sealed class DefaultFuseApprovalDistributionPlanner : IFuseApprovalDistributionPlanner
{
    public FuseApprovalDistributionPlanRecord CreateDistributionPlan(
        FuseApprovalPolicyEvaluationContext context,
        FuseApprovalPolicyEvaluationRecord policy,
        IReadOnlyList<FuseApproverTargetRecord> approvers)
    {
        // All three arguments are checked up front, so a null approver list fails here rather than
        // later inside the sort in Create.
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(approvers);

        // The plan records this trimmed value as Strategy with its original casing. Only the
        // switch lowers it, so " Quorum " matches "quorum" and is stored as "Quorum".
        var strategy = context.Descriptor.DefaultDistribution.Trim();

        // Two-person-rule and quorum produce identical plans that require two approvals. The
        // discard arm also catches an empty name, which gives a non-parallel plan with a
        // 900-second claim timeout.
        return strategy.ToLowerInvariant() switch
        {
            "first-claim-wins" => Create(
                strategy: strategy,
                mode: "parallel-claim",
                isParallel: true,
                firstDecisionWins: false,
                requiredApprovalCount: 1,
                claimTimeoutSeconds: 600,
                approvers: approvers),

            "first-decision-wins" => Create(
                strategy: strategy,
                mode: "parallel-decision",
                isParallel: true,
                firstDecisionWins: true,
                requiredApprovalCount: 1,
                claimTimeoutSeconds: null,
                approvers: approvers),

            "two-person-rule" => Create(
                strategy: strategy,
                mode: "parallel-quorum",
                isParallel: true,
                firstDecisionWins: false,
                requiredApprovalCount: 2,
                claimTimeoutSeconds: null,
                approvers: approvers),

            "quorum" => Create(
                strategy: strategy,
                mode: "parallel-quorum",
                isParallel: true,
                firstDecisionWins: false,
                requiredApprovalCount: 2,
                claimTimeoutSeconds: null,
                approvers: approvers),

            _ => Create(
                strategy: strategy,
                mode: "sequential-escalation",
                isParallel: false,
                firstDecisionWins: false,
                requiredApprovalCount: 1,
                claimTimeoutSeconds: 900,
                approvers: approvers)
        };
    }

    /// <summary>
    /// Approvers are ordered by Sequence, with ties broken by TargetUid ignoring case, and copied
    /// into a new array. The caller's list order therefore does not affect the plan: for example,
    /// "b" and "A" both at Sequence 1 come out as "A", "b".
    /// </summary>
    private static FuseApprovalDistributionPlanRecord Create(
        string strategy,
        string mode,
        bool isParallel,
        bool firstDecisionWins,
        int requiredApprovalCount,
        int? claimTimeoutSeconds,
        IReadOnlyList<FuseApproverTargetRecord> approvers)
        => new(
            Strategy: strategy,
            Mode: mode,
            IsParallel: isParallel,
            FirstDecisionWins: firstDecisionWins,
            RequiredApprovalCount: requiredApprovalCount,
            ClaimTimeoutSeconds: claimTimeoutSeconds,
            Approvers: approvers.OrderBy(approver => approver.Sequence).ThenBy(approver => approver.TargetUid, StringComparer.OrdinalIgnoreCase).ToArray());
}
