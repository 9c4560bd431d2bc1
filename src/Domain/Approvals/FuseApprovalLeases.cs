/*
 * These are the records of leases issued for approval requests and of their redemption. A lease
 * holds its scope as JSON, its issue and expiry times, its maximum uses and current use count, and
 * an optional revocation time.
 */
namespace Elveto.Fuse.Domain.Approvals;

public sealed record FuseApprovalLeaseRecord(
    string LeaseUid,
    string ApprovalRequestUid,
    string IssuedToIdentity,
    string ScopeJson,
    DateTime IssuedUtc,
    DateTime ExpiresUtc,
    int MaxUses,
    int UseCount,
    DateTime? RevokedUtc,
    string LeaseNonce);

public sealed record FuseApprovalLeaseRedemptionRequest(
    FuseRequesterIdentity Requester,
    string Surface,
    string Rationale,
    string? EvidenceRef = null);

public sealed record FuseApprovalLeaseRedemptionRecord(
    string LeaseUid,
    string ApprovalRequestUid,
    string IssuedToIdentity,
    string ScopeJson,
    DateTime IssuedUtc,
    DateTime ExpiresUtc,
    int MaxUses,
    int UseCount,
    int RemainingUses,
    DateTime RedeemedUtc,
    string CorrelationUid);

/// <summary>
/// A blank AdapterKey lets the first adapter that supports the lease's secret reference release it.
/// </summary>
public sealed record FuseSecretReleaseRedemptionRequest(
    FuseRequesterIdentity Requester,
    string Surface,
    string Rationale,
    string? EvidenceRef = null,
    string AdapterKey = "");

/// <summary>
/// The release record names the secret reference, adapter and release mode, along with the uses
/// left afterwards and a receipt hash; it has no field for the released value.
/// </summary>
public sealed record FuseSecretReleaseRedemptionRecord(
    string RedemptionUid,
    string LeaseUid,
    string ApprovalRequestUid,
    string RequestedByIdentity,
    string SecretReferenceKey,
    string AdapterKey,
    string ReleaseMode,
    DateTime LeaseIssuedUtc,
    DateTime LeaseExpiresUtc,
    DateTime ReleasedUtc,
    int RemainingUsesAfterRelease,
    string CorrelationUid,
    string ReceiptHash);
