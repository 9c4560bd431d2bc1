/*
 * Contract that evaluates the context of a create request and returns the resulting policy
 * evaluation record.
 */
namespace Elveto.Fuse.Modules.Approvals;

using Elveto.Fuse.Domain.Approvals;

public interface IFuseApprovalPolicyEvaluator
{
    FuseApprovalPolicyEvaluationRecord EvaluateCreateRequest(FuseApprovalPolicyEvaluationContext context);
}
