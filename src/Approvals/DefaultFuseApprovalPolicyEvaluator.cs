using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals;

/// <summary>
/// Default product-neutral policy evaluator: a request whose kind and risk level the registry
/// allows is allowed. Host applications override it for their own policies.
/// </summary>
public sealed class DefaultFuseApprovalPolicyEvaluator : IFuseApprovalPolicyEvaluator
{
    public FuseApprovalPolicyEvaluationRecord EvaluateCreateRequest(FuseApprovalPolicyEvaluationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        return new FuseApprovalPolicyEvaluationRecord(
            Allowed: true,
            Reason: null,
            PolicyCode: "fuse-default-policy");
    }
}
