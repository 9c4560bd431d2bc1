/*
 * These are the records of approval notifications and of mobile push devices. An attempt request
 * names the request, channel, target, hashed address and template, and may add a payload, an
 * idempotency key and a next attempt time. The attempt record stores the payload as JSON, together
 * with its status, attempt count, last error and dead-letter time. Device records keep a hash of
 * the push token rather than the token itself.
 */
namespace Elveto.Fuse.Domain.Approvals;

public enum FuseApprovalNotificationAttemptStatus
{
    Queued,
    Sent,
    Failed,
    DeadLetter
}

/// <summary>
/// DeliveryAddressHash holds a hash or reference of the address, never the address itself.
/// </summary>
public sealed record FuseApprovalNotificationAttemptRequest(
    string ApprovalRequestUid,
    string ChannelKey,
    string TargetUid,
    string TargetDisplayName,
    string TargetType,
    string DeliveryAddressHash,
    string TemplateKey,
    IReadOnlyDictionary<string, string>? Payload = null,
    string? IdempotencyKey = null,
    DateTime? NextAttemptUtc = null);

/// <summary>
/// Status moves among Queued, Sent, Failed and DeadLetter, and the nullable SentUtc,
/// NextAttemptUtc, LastError and DeadLetterUtc sit next to it.
/// </summary>
public sealed record FuseApprovalNotificationAttemptRecord(
    string NotificationAttemptUid,
    string ApprovalRequestUid,
    string TenantUid,
    string ChannelKey,
    string TargetUid,
    string TargetDisplayName,
    string TargetType,
    string DeliveryAddressHash,
    string TemplateKey,
    string PayloadJson,
    string IdempotencyKey,
    FuseApprovalNotificationAttemptStatus Status,
    DateTime CreatedUtc,
    DateTime? SentUtc,
    int AttemptCount,
    DateTime? NextAttemptUtc,
    string? LastError,
    DateTime? DeadLetterUtc,
    string CorrelationUid,
    string? TraceId);

public enum FuseMobilePushPlatform
{
    Ios,
    Android
}

public enum FuseMobilePushDeviceRegistrationStatus
{
    Active
}

/// <summary>
/// DeviceTokenHash is "sha256:" and the token's hash; the raw push token stays with the push provider.
/// </summary>
public sealed record FuseMobilePushDeviceRegistrationRequest(
    string TenantUid,
    string OperatorUid,
    string DeviceUid,
    FuseMobilePushPlatform Platform,
    string InstallationId,
    string DeviceTokenHash,
    string AppVersion,
    string EnvironmentCode,
    string RegisteredBy);

/// <summary>
/// Status has one member, Active; DisabledUtc is a separate nullable field.
/// </summary>
public sealed record FuseMobilePushDeviceRegistrationRecord(
    string RegistrationUid,
    string TenantUid,
    string OperatorUid,
    string DeviceUid,
    FuseMobilePushPlatform Platform,
    string InstallationId,
    string DeviceTokenHash,
    string AppVersion,
    string EnvironmentCode,
    FuseMobilePushDeviceRegistrationStatus Status,
    DateTime RegisteredUtc,
    DateTime UpdatedUtc,
    string RegisteredBy,
    DateTime? DisabledUtc);
