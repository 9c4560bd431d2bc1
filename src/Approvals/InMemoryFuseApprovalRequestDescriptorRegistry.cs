using System.Collections.Concurrent;
using Elveto.Fuse.Domain.Approvals;

namespace Elveto.Fuse.Modules.Approvals;

/// <summary>
/// Request kinds the host offers, keyed by trimmed kind without regard to case. Registering a kind
/// again replaces its descriptor.
/// </summary>
public sealed class InMemoryFuseApprovalRequestDescriptorRegistry : IFuseApprovalRequestDescriptorRegistry
{
    private readonly ConcurrentDictionary<string, FuseApprovalRequestDescriptor> descriptors = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<FuseApprovalRequestDescriptor> ListDescriptors()
        => descriptors.Values.OrderBy(descriptor => descriptor.Kind, StringComparer.OrdinalIgnoreCase).ToArray();

    public FuseApprovalRequestDescriptor? FindDescriptor(string requestKind)
        => !string.IsNullOrWhiteSpace(requestKind) && descriptors.TryGetValue(requestKind.Trim(), out var descriptor) ? descriptor : null;

    public void Register(FuseApprovalRequestDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentException.ThrowIfNullOrWhiteSpace(descriptor.Kind);
        descriptors[descriptor.Kind.Trim()] = descriptor;
    }
}
