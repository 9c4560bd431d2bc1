// The host's part, in short: register the stand-ins and the modules, offer one request kind,
// register a secret and a GitHub installation, then make each call in its own scope.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Elveto.Fuse.Domain.Approvals;
using Elveto.Fuse.Domain.Secrets;
using Elveto.Fuse.Modules;
using Elveto.Fuse.Modules.Approvals;
using Elveto.Fuse.Modules.Secrets;
using Elveto.Fuse.Stubs;
using Microsoft.Extensions.DependencyInjection;

const string tenant = "tenant-a";
const string secretKey = "ens://tenant-a/prod/fs/deploy/db-password";
// This is a reference name, not the secret; the binding stores it, and the resolver below maps it
// to the generated value.
const string webhookSecretKey = "op://vault/github/webhook";
// Sixteen random bytes give a 32-character hex string, generated per run. The resolver map and the
// signature computed for the webhook both use this one value, so the signature they produce can
// match.
string webhookSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

var services = new ServiceCollection();
services.AddSingleton<IFuseProviderWebhookSecretResolver>(new ReferenceMapFuseProviderWebhookSecretResolver(
    new Dictionary<string, string> { [webhookSecretKey] = webhookSecret }));
// Thirty-two random bytes make an AES-256 key; the protector accepts only 16, 24 or 32 bytes. The
// key lives only in this process, so values protected in one run cannot be decrypted in the next.
services.AddSingleton<IElvetoSecretValueProtector>(new AesGcmElvetoSecretValueProtector(RandomNumberGenerator.GetBytes(32)));
services.AddFuseApplication();
services.AddFuseProviderAdapterScaffolding(options => options.EnableGitHub = true);
using var host = services.BuildServiceProvider();

// Each call gets a fresh scope, so scoped services are resolved and disposed per operation. The
// await inside the using keeps the scope alive until the task finishes; returning the task without
// awaiting would dispose the scope while the call could still be running.
async Task<T> Call<TService, T>(Func<TService, Task<T>> call) where TService : notnull
{
    using var scope = host.CreateScope();
    return await call(scope.ServiceProvider.GetRequiredService<TService>());
}

Task<T> Approvals<T>(Func<IFuseApprovalService, Task<T>> call) => Call(call);

// The kind lists only Medium risk and the Approve and Reject actions; both requests below use this
// kind at Medium risk.
host.GetRequiredService<IFuseApprovalRequestDescriptorRegistry>().Register(new FuseApprovalRequestDescriptor(
    "deploy.production", "Production deploy", [FuseApprovalRiskLevel.Medium],
    [FuseApprovalDecisionAction.Approve, FuseApprovalDecisionAction.Reject], "first-decision-wins"));

// Bootstrapping writes a value for this key, so its catalog metadata is upserted first.
await host.GetRequiredService<IWritableElvetoSecretsCatalog>().UpsertMetadataAsync(InMemoryElvetoSecretsCatalog.CreateMetadata(secretKey, "secret-1"));
var receipt = await Call<IElvetoSecretValueWriteService, ElvetoSecretValueWriteReceipt>(writer =>
    writer.BootstrapValueAsync(new ElvetoSecretValueBootstrapRequest(secretKey, "example-database-password")));
// The receipt reports the uid and versions only; it carries no value.
Console.WriteLine($"secret bootstrapped: {receipt.SecretUid} {receipt.ValueVersion}/{receipt.KeyVersion}");

var provider = await Approvals(approvals => approvals.RegisterProviderAsync(new FuseProviderRegistrationRequest(
    "github", "github", "webhook", "platform-team", new FuseProviderCapabilityManifestRecord(null, "github.app", "github"),
    "github-ingress", "example installation")));
// Installation id "42" matches installation.id in the webhook payload below, and the binding names
// the webhook secret reference and enables the deploy.production kind.
var binding = await Approvals(approvals => approvals.CreateTenantProviderBindingAsync(new FuseTenantProviderBindingRequest(
    tenant, "prod", provider.ProviderRegistrationUid, "42", "op://vault/github/app", webhookSecretKey,
    ["deploy.production"], ["inbox-webhook"], "admin")));
Console.WriteLine($"provider registered: {provider.ProviderRegistrationUid}, binding {binding.TenantProviderBindingUid}");

var requester = new FuseRequesterIdentity("deployer", "Deployer");
FuseApprovalRequestCreateRequest NewRequest(Dictionary<string, string> requestedScope) => new(
    tenant, "FS", "prod", "deploy.production", FuseApprovalRiskLevel.Medium, requester, "service", "billing-api", "Release 42",
    requestedScope);

// Alice is the approver, and secretRef ties the request to the bootstrapped secret.
var request = await Approvals(approvals => approvals.CreateApprovalRequestAsync(NewRequest(new() { ["approverUids"] = "alice", ["secretRef"] = secretKey })));
Console.WriteLine($"request created: {request.ApprovalRequestUid} {request.Status}");
var approved = await Approvals(approvals => approvals.ApproveAsync(request.ApprovalRequestUid, new FuseApprovalDecisionRequest("alice", "Alice", "web", "Change window open")));
Console.WriteLine($"request approved: {approved.ApprovalRequestUid} {approved.Status}");

// Single throws unless exactly one lease is listed for the approved request.
var lease = (await Approvals(approvals => approvals.ListLeasesAsync(request.ApprovalRequestUid))).Single();
var released = await Call<IElvetoSecretValueReleaseService, ElvetoSecretValueReleaseRecord>(releaser => releaser.ReleaseValueAsync(
    lease.LeaseUid, new FuseSecretReleaseRedemptionRequest(requester, "api", "Run the migration")));
// Only the length of the released value is printed, so the value itself never reaches the console.
Console.WriteLine($"secret released for lease {released.LeaseUid}: value of {released.Value.Length} characters");

// The approver octocat matches the sender login in the webhook payload.
var second = await Approvals(approvals => approvals.CreateApprovalRequestAsync(NewRequest(new() { ["approverUids"] = "octocat" })));
string payload = JsonSerializer.Serialize(new
{
    installation = new { id = 42 },
    sender = new { login = "octocat" },
    fuse = new { approvalRequestUid = second.ApprovalRequestUid, action = "approve", rationale = "Approved from the pull request" },
});
// This is the GitHub signature form: lowercase hex HMAC-SHA256 of the exact UTF-8 payload bytes
// under the shared secret, prefixed with "sha256=". The same payload string must be sent, because
// reserializing it could change the bytes and the signature with them.
string signature = "sha256=" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(webhookSecret), Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
var inbox = await Call<IFuseProviderWebhookIntakeService, FuseIntegrationInboxEventRecord>(intake => intake.ProcessWebhookAsync(new FuseProviderWebhookIntakeRequest(
    "github", "/api/fuse/inbox/github/decision-actions",
    new Dictionary<string, string> { ["X-GitHub-Delivery"] = "delivery-1", ["X-Hub-Signature-256"] = signature },
    payload, "github", "Decided in GitHub", new Dictionary<string, string>())));
// The request is read again so the status the webhook decision left can be printed.
var decided = await Approvals(approvals => approvals.GetApprovalRequestAsync(second.ApprovalRequestUid));
Console.WriteLine($"webhook inbox event {inbox.InboxUid} {inbox.Status}: request {decided.ApprovalRequestUid} {decided.Status}");
