/*
 * Contract that builds a distribution plan from an evaluation context, its policy evaluation
 * result and the approver targets.
 */
namespace Elveto.Fuse.Modules.Approvals;

using Elveto.Fuse.Domain.Approvals;

public interface IFuseApprovalDistributionPlanner
{
    FuseApprovalDistributionPlanRecord CreateDistributionPlan(
        FuseApprovalPolicyEvaluationContext context,
        FuseApprovalPolicyEvaluationRecord policy,
        IReadOnlyList<FuseApproverTargetRecord> approvers);
}
