/*
 * Routes each API call through a child evvilix process running `ws-call` instead of sending HTTP
 * requests itself. The Get and Post overrides both go to Call, which starts the process and writes
 * any JSON body to its stdin. Call then reads stdout and stderr and turns the exit code into
 * either a deserialized result or an EvviLixException. The public methods are thin wrappers that
 * each pick an endpoint path and build an anonymous body, and GET endpoints pass their arguments
 * as query text encoded with E. When the ServerClient holds a session ticket, each child receives
 * the server's base URL and that ticket through environment variables.
 */
using System.Diagnostics;
using System.Text.Json;

namespace EvviLix.Client;

public record ThreadCheckout(string Root, string Branch, string Parent, ulong? BaseChange);

public record SummaryLease(string Lease, ulong Change, FileDiff Diff);

public sealed class AgentClient : JsonApi
{
    /// <summary>
    /// May be null, and it is read again on every call, so a ticket obtained or cleared later
    /// affects all following calls.
    /// </summary>
    ServerClient? rw;

    /// <summary>Every call goes through <c>evvilix ws-call</c>; <paramref name="server"/> is the session whose ticket it passes on.</summary>
    public AgentClient(ServerClient? server) : base(new HttpClient()) { rw = server; }

    public Task<ThreadCheckout> CheckoutThread(string root, string id) => Post<ThreadCheckout>("thread-checkout", new { root, id });
    public Task<List<TreeEntry>> LocalArtifactFiles(string root, string path) => Post<List<TreeEntry>>("artifacts/listing", new { root, path });
    public Task<ArtifactScan> ScanArtifacts(string root) => Post<ArtifactScan>("artifacts/scan", new { root });
    public Task<ArtifactReceipt?> LastArtifact(string root, string path) => Post<ArtifactReceipt?>("artifacts/last", new { root, path });
    public Task<List<ArtifactFile>> ListenerMatches(string root, ArtifactListener listener) => Post<List<ArtifactFile>>("artifacts/matches", new { root, listener });
    public Task<List<string>> PreviewListener(string root, ArtifactListener listener) => Post<List<string>>("artifacts/preview", new { root, listener });
    public Task<List<string>> SaveListener(string root, ArtifactListener listener) => Post<List<string>>("artifacts/save", new { root, listener });
    public Task<bool> RemoveListener(string root, ArtifactListener listener) => Post<bool>("artifacts/remove", new { root, listener });
    /// <summary>
    /// The request id is serialized under the property name "request", not "requestId".
    /// </summary>
    public Task<ArtifactReceipt> PublishArtifact(string root, string path, ArtifactDestination destination, string version, string requestId) =>
        Post<ArtifactReceipt>("artifacts/publish", new { root, path, destination, version, request = requestId });

    public Task<JsonElement> Hello() => Get<JsonElement>("hello");

    /// <summary>
    /// Only EvviLixException counts as "down"; any other exception from Hello propagates.
    /// </summary>
    public async Task<bool> IsUp()
    {
        // Returns false without starting any process when running in a browser or when no
        // executable is found.
        if (OperatingSystem.IsBrowser() || EvviLixExe.Find() is null) return false;
        // Any successful Hello counts as up, whatever JSON it returns.
        try { await Hello(); return true; }
        catch (EvviLixException) { return false; }
    }

    protected override Task<T> Get<T>(string path, CancellationToken ct = default) => Call<T>("GET", path, null, ct);
    protected override Task<T> Post<T>(string path, object body, CancellationToken ct = default) => Call<T>("POST", path, body, ct);

    async Task<T> Call<T>(string method, string path, object? body, CancellationToken ct)
    {
        // A missing executable fails with kind "unreachable" before anything is started, the same
        // kind used when starting the process fails.
        var exe = EvviLixExe.Find() ?? throw new EvviLixException("unreachable",
            "The evvilix executable was not found beside the desktop app");
        Process p;
        try
        {
            // Leading slashes are trimmed and exactly one is added back, so "status?root=x" and
            // "//status?root=x" both become "/status?root=x".
            var startInfo = EvviLixExe.Psi(exe, ["ws-call", method, "/" + path.TrimStart('/')]);
            var ticket = rw?.SessionTicket;
            // Both variables are set only together. A non-null ticket implies rw is non-null,
            // which is why rw! cannot fail here.
            if (ticket != null) { startInfo.Environment["EVVILIX_SESSION_SERVER"] = rw!.BaseUrl; startInfo.Environment["EVVILIX_SESSION_TICKET"] = ticket; }
            p = Process.Start(startInfo)!;
        }
        catch (Exception e) { throw new EvviLixException("unreachable", $"Cannot run {exe}: {e.Message}"); }
        using (p)
        {
            // Disposing stdin closes it so the child sees end of input. A GET with a null body
            // writes nothing and still closes it.
            await using (var stdin = p.StandardInput)
            {
                if (body != null) await stdin.WriteAsync(JsonSerializer.Serialize(body, Json.Options));
            }
            // Both output streams start draining before the wait, so a child that fills one pipe
            // buffer cannot block while this side waits for it to exit.
            var outTask = p.StandardOutput.ReadToEndAsync(ct);
            var errTask = p.StandardError.ReadToEndAsync(ct);
            // On cancellation the child is killed, any kill failure is ignored, and the
            // OperationCanceledException is rethrown to the caller.
            try { await p.WaitForExitAsync(ct); }
            catch (OperationCanceledException)
            {
                try { p.Kill(); } catch { }
                throw;
            }
            var stdout = await outTask;
            var stderr = await errTask;
            // Exit code 0 means stdout holds the result. A JSON "null" deserializes to null, which
            // nullable results such as LastArtifact rely on.
            if (p.ExitCode == 0)
                return JsonSerializer.Deserialize<T>(stdout, Json.Options)!;
            ErrorBody? err = null;
            // On a non-zero exit, stdout may carry an ErrorBody. Unparsable output is ignored and
            // the fallbacks below are used.
            try { err = JsonSerializer.Deserialize<ErrorBody>(stdout, Json.Options); } catch { }
            // The kind defaults to "internal". The message comes from the ErrorBody, else from the
            // trimmed stderr, else from the exit code, for example "evvilix ws-call failed (2)".
            throw new EvviLixException(err?.Kind ?? "internal",
                err?.Message ?? (stderr.Trim().Length > 0 ? stderr.Trim() : $"evvilix ws-call failed ({p.ExitCode})"));
        }
    }

    /// <summary>
    /// The detailed listing is requested by appending "?detail=1".
    /// </summary>
    public Task<List<AgentWorkspace>> Workspaces(bool detail = false) => Get<List<AgentWorkspace>>("workspaces" + (detail ? "?detail=1" : ""));
    public Task<bool> ForgetWorkspace(string root) => Post<bool>("workspace-forget", new { root });
    /// <summary>
    /// A null, empty or whitespace-only name is sent as null.
    /// </summary>
    public Task<WorkspaceCloneResult> WorkspaceClone(string root, string dest, string? name) =>
        Post<WorkspaceCloneResult>("workspace-clone", new { root, dest, name = string.IsNullOrWhiteSpace(name) ? null : name });
    public Task<List<string>> RepoRenamed(string server, string from, string to) =>
        Post<List<string>>("repo-renamed", new { server, from, to });
    public Task<AgentWorkspace> WorkspaceCreateMulti(string root, string server, string? name, List<WsMapping> mappings) =>
        Post<AgentWorkspace>("workspace-create-multi", new { root, server, name, mappings });
    public Task<LinkedBranchInfo> LockstepBranch(string root, string name, string btype, List<string> folders) =>
        Post<LinkedBranchInfo>("branch-create", new { root, name, btype, folders });
    public Task<BranchChoices> BranchChoices(string root) => Get<BranchChoices>("branch-choices?root=" + E(root));
    /// <summary>
    /// A null branch is sent as an empty string, while lockstep and pin stay null when omitted.
    /// </summary>
    public Task<WsStatus> MappingSet(string root, string folder, string? branch, bool? lockstep, ulong? pin = null, bool unpin = false) =>
        Post<WsStatus>("mapping-set", new { root, folder, branch = branch ?? "", lockstep, pin, unpin });
    public Task<WsStatus> MappingAdd(string root, WsMapping mapping, bool link) => Post<WsStatus>("mapping-add", new { root, mapping, link });
    public Task<WsStatus> MappingRemove(string root, string folder, bool keepFiles) => Post<WsStatus>("mapping-remove", new { root, folder, keepFiles });
    public Task<AgentWorkspace> WorkspaceConvert(string root, string folder) => Post<AgentWorkspace>("workspace-convert", new { root, folder });
    public Task<WsStatus> Status(string root) => Get<WsStatus>("status?root=" + E(root));
    public Task<LocalDiff> Diff(string root, string path) => Get<LocalDiff>("diff?root=" + E(root) + "&path=" + E(path));
    public Task<AgentWorkspace> WorkspaceCreate(string root, string server, string repo, string branch, string name) =>
        Post<AgentWorkspace>("workspace-create", new { root, server, repo, branch, name });
    /// <summary>
    /// Uses the same workspace-create endpoint as WorkspaceCreate, taking repo from the library and
    /// adding its directory as subdir.
    /// </summary>
    public Task<AgentWorkspace> LibraryMount(string root, string server, DocumentLibrary lib, string branch, string name) =>
        Post<AgentWorkspace>("workspace-create", new { root, server, repo = lib.Repo, branch, name, subdir = lib.Dir });
    /// <summary>
    /// Posts to the same submit endpoint as Submit but limits the change to the listed paths.
    /// </summary>
    public Task<ChangeRec> CommitDocuments(string root, string description, List<string> paths) =>
        Post<ChangeRec>("submit", new { root, description, paths });
    public Task<SyncReport> Sync(string root) => Post<SyncReport>("sync", new { root });
    public Task<ChangeRec> Submit(string root, string description) => Post<ChangeRec>("submit", new { root, description });
    public Task<List<string>> Revert(string root, List<string> paths) => Post<List<string>>("revert", new { root, paths });
    public Task<List<string>> Add(string root, List<string> paths) => Post<List<string>>("add", new { root, paths });
    public Task<JsonElement> Merge(string root, string source) => Post<JsonElement>("merge", new { root, source });
    public Task<JsonElement> Switch(string root, string branch) => Post<JsonElement>("switch", new { root, branch });
    public Task<Shelf> Shelve(string root, string description, bool revert) => Post<Shelf>("shelve", new { root, description, revert });
    public Task<List<string>> Unshelve(string root, ulong number) => Post<List<string>>("unshelve", new { root, number });
    public Task<JsonElement> Resolve(string root, string path, string mode) => Post<JsonElement>("resolve", new { root, path, mode });
}
