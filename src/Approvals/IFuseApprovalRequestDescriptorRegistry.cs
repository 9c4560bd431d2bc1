/*
 * Contract for a registry of approval request descriptors that are looked up by request kind and
 * added through Register.
 */
namespace Elveto.Fuse.Modules.Approvals;

using Elveto.Fuse.Domain.Approvals;

public interface IFuseApprovalRequestDescriptorRegistry
{
    IReadOnlyList<FuseApprovalRequestDescriptor> ListDescriptors();

    FuseApprovalRequestDescriptor? FindDescriptor(string requestKind);

    void Register(FuseApprovalRequestDescriptor descriptor);
}
