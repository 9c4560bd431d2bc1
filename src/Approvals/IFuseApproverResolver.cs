/*
 * Turns a policy evaluation context and its evaluation result into a list of approver targets,
 * synchronously.
 */
using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals;

public interface IFuseApproverResolver
{
    IReadOnlyList<FuseApproverTargetRecord> ResolveApprovers(FuseApprovalPolicyEvaluationContext context, FuseApprovalPolicyEvaluationRecord policy);
}
