/*
 * Exposes the server's HTTP API as async methods over one HttpClient, whose handler also holds the
 * session ticket. Most methods are one-line GET or POST calls to api/v1 routes through the
 * inherited Get, Post and Read helpers. Login, Resume and Renew store the returned ticket and
 * expiry through UseTicket, and the first two then start a single background loop that renews the
 * ticket before it lapses. The ticket leaves the process in two ways: a one-shot handoff file that
 * a relaunched process consumes, and a per-process session file that child agents are pointed at
 * through environment variables and that is rewritten atomically on each renewal. One lock guards
 * the session file path, every write of that file and the start of the renewal loop.
 */
namespace EvviLix.Client;

using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>The single async client for the EvviLix server's HTTP API; renews its session ticket in the background.</summary>
public sealed class ServerClient : JsonApi {
    /// <summary>
    /// Renewal starts once less than six hours remain. Checked every ten minutes, this gives
    /// roughly 36 checks inside the window before expiry.
    /// </summary>
    private static readonly TimeSpan RenewWithin = TimeSpan.FromHours(6);
    private static readonly TimeSpan RenewCheck = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Stays null until AgentEnvironment first runs. While it is null, WriteSessionFile does
    /// nothing, so renewals only touch the disk after an agent environment has been requested.
    /// </summary>
    private string? sessionFile;
    private readonly object sessionLock = new();
    /// <summary>
    /// Set under sessionLock and never cleared, so each client starts at most one renewal loop,
    /// even if both Login and Resume are called.
    /// </summary>
    private bool renewing;

    /// <summary>Expiry (ns since the epoch) of the held ticket; 0 until logged in.</summary>
    public long TicketExpiresNs { get; private set; }

    /// <summary>Wall-clock "now" in ns since the epoch — same epoch the server stamps expiries in.</summary>
    private static long NowNs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000_000L;

    /// <summary>
    /// Read from the handler on every access, so it reflects the latest renewal.
    /// </summary>
    internal string? SessionTicket => auth.Ticket;

    /// <summary>
    /// The ticket and expiry must be stored before WriteSessionFile runs, because that method reads
    /// both fields to build the file.
    /// </summary>
    private void UseTicket(LoginResp r) {
        auth.Ticket = r.Ticket;
        TicketExpiresNs = r.ExpiresNs;
        WriteSessionFile();
    }

    /// <summary>Exchange a still-valid ticket for a fresh ONE. This is a server round-trip, not
    /// local decoding — the server is the only party that signs or checks tickets.</summary>
    public async Task<LoginResp> Renew() {
        // Posts an empty JSON object; the request carries no user name or password.
        var r = await Post<LoginResp>("api/v1/ticket/renew", new { });
        // Besides swapping the ticket, this rewrites the agents' session file if one has been set
        // up.
        UseTicket(r);
        return r;
    }

    /// <summary>Resume from a holder-provided (still valid) session ticket: verify it against the
    /// server by exchanging it for a fresh ticket, then start keeping it fresh. A dead ticket
    /// raises, which callers take as "do not auto-login".</summary>
    public async Task<LoginResp> Resume(string ticket) {
        // The ticket is placed on the handler before Renew so the renewal request is sent with it.
        // If Renew throws, the given ticket stays on the handler, User is left unchanged and no
        // renewal loop starts.
        auth.Ticket = ticket;
        var r = await Renew();
        // User comes only from the renewal response, never from the caller.
        User = r.User;
        KeepRenewing();
        return r;
    }

    /// <summary>Stage the live session somewhere a relaunch can pick it back up (a 0600 file in
    /// the session directory), so the new process takes it with the ticket kept out of args/env.</summary>
    public string WriteHandoff() {
        // Handoff files share the sessions directory with agent session files.
        var dir = SessionDirectory();
        Directory.CreateDirectory(dir);
        // The 32-hex-digit GUID makes the name unique. Because the name starts with "handoff",
        // RemoveStaleSessionFiles cannot parse a process id from it and leaves the file alone.
        var path = Path.Combine(dir, $"handoff-{Guid.NewGuid():N}.json");
        // CreateNew throws if the file already exists instead of overwriting it.
        var mode = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        // On Unix the file is created owner read/write only from the start; no mode is set on
        // Windows.
        if (!OperatingSystem.IsWindows())
            mode.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var f = new FileStream(path, mode))
            JsonSerializer.Serialize(f, new Handoff(BaseUrl, auth.Ticket ?? "", User?.Name ?? ""));
        return path;
    }
    /// <summary>Consume (and delete) a handoff file, if it's fresh and inside our session
    /// directory, re-validated server-side before the caller trusts it.</summary>
    public static Handoff? TakeHandoff(string path) {
        try {
            // GetFullPath resolves relative segments such as "..", so the prefix check below
            // compares the normalized location.
            var full = Path.GetFullPath(path);
            // Appending the separator stops a sibling directory such as "sessions2" from matching
            // the prefix. The comparison ignores case.
            if (!full.StartsWith(SessionDirectory() + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) return null;
            // Freshness is taken from the last write time before the file is read or deleted: a
            // file written 4 minutes ago passes, one written 6 minutes ago does not.
            var fresh = DateTime.UtcNow - File.GetLastWriteTimeUtc(full) < TimeSpan.FromMinutes(5);
            var h = JsonSerializer.Deserialize<Handoff>(File.ReadAllText(full));
            // Once parsed, the file is deleted whether fresh or not, so a parsed handoff can be
            // taken only once.
            File.Delete(full);
            // The property pattern requires a non-null, non-empty ticket. A stale but parsed file
            // therefore yields null even though it has already been removed.
            return fresh && h?.Ticket is { Length: > 0 } ? h : null;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) {
            // Only I/O, access and JSON errors map to null; any other exception propagates to the
            // caller.
            return null;
        }
    }

    /// <summary>The desktop session-share handoff (see <see cref="WriteHandoff"/>),
    /// re-validated server-side by <see cref="Resume"/> — never trusted.</summary>
    public sealed record Handoff(string Server, string Ticket, string User);

    /// <summary>Background loop: once the ticket is within <see cref="RenewWithin"/> of its expiry,
    /// swap it for a fresh one so a long-open session outlives its ticket.</summary>
    private void KeepRenewing() {
        // The check and set happen together under the lock, so concurrent callers cannot start two
        // loops.
        lock (sessionLock) { if (renewing) return; renewing = true; }
        // Fire-and-forget: no cancellation token is passed, so the loop keeps ticking for as long
        // as the process runs.
        _ = Task.Run(async () => {
            using var timer = new PeriodicTimer(RenewCheck);
            // The first check comes one period (ten minutes) after start, not immediately.
            while (await timer.WaitForNextTickAsync()) {
                // Both sides are in nanoseconds: six hours is 21,600,000,000,000 ns. With 7 hours
                // left the tick is skipped; with 5 hours left Renew runs. A zero expiry gives a
                // negative gap, which also triggers renewal.
                if (TicketExpiresNs - NowNs() > RenewWithin.TotalMilliseconds * 1_000_000)
                    continue;
                // A failed renewal leaves the old ticket in place, and the loop tries again on the
                // next tick.
                try { await Renew(); }
                catch (Exception) { } // expired/revoked — callers see the real error on next use
            }
        });
    }

    /// <summary>Env for a child process (agent) that should act as this user: the live ticket is
    /// staged at a 0600 session file and the child is pointed at that file rather than handed
    /// a copy of the ticket, so a long-running child picks up the client's renewals.</summary>
    public IReadOnlyDictionary<string, string> AgentEnvironment() {
        // In the browser, or before any ticket exists, the child gets no session variables at all.
        if (OperatingSystem.IsBrowser() || auth.Ticket is null)
            return new Dictionary<string, string>();
        // The path is chosen and the exit hook registered under the lock, so concurrent callers
        // share one file and one hook.
        lock (sessionLock) {
            if (sessionFile is null) {
                var dir = SessionDirectory();
                Directory.CreateDirectory(dir);
                // Stale-file cleanup runs only when this client first picks its path, not on every
                // call.
                RemoveStaleSessionFiles(dir);
                // The first 16 hex characters (64 bits) of the SHA-256 of BaseUrl, lowercased, so
                // one process with clients for two servers writes two separate files.
                var server = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(BaseUrl)))[..16].ToLowerInvariant();
                // The name starts with the process id followed by '-', the form
                // RemoveStaleSessionFiles parses to find files of dead processes.
                sessionFile = Path.Combine(dir, $"{Environment.ProcessId}-{server}.json");
                // On exit the file is deleted; I/O and access errors are swallowed.
                AppDomain.CurrentDomain.ProcessExit += (_, _) => {
                    // the app's instance manager may already have wiped this file
                    try { File.Delete(sessionFile); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                };
            }
        }
        // Called on every request, outside the lock because WriteSessionFile takes the lock
        // itself, so the file holds the current ticket before the variables are returned.
        WriteSessionFile();
        // The child receives the file's path, not the ticket, and later renewals rewrite that same
        // file.
        return new Dictionary<string, string> {
            ["EVVILIX_SESSION_SERVER"] = BaseUrl,
            ["EVVILIX_SESSION_TICKET_FILE"] = sessionFile!,
        };
    }

    /// <summary>Must exist before an app can hand a ticket to an agent as a file.</summary>
    private static string SessionDirectory() => Path.Combine(Brand.LocalData, "sessions");

    /// <summary>
    /// Writes server, ticket and expiry as JSON through a temporary file and a rename, all under
    /// sessionLock.
    /// </summary>
    private void WriteSessionFile() {
        lock (sessionLock) {
            // Does nothing until AgentEnvironment has chosen a path and a ticket exists.
            if (sessionFile is null || auth.Ticket is null) return;
            // The temporary file sits beside the target, so the move below is a rename within one
            // directory.
            var tmp = sessionFile + ".tmp";
            // FileMode.Create truncates any leftover temporary file from an interrupted earlier
            // write.
            var mode = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows())
                mode.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite; // 0600 from creation
            using (var f = new FileStream(tmp, mode))
                JsonSerializer.Serialize(f, new { server = BaseUrl, ticket = auth.Ticket, expires_ns = TicketExpiresNs });
            // Atomic: a child agent reading the file mid-write never sees a torn ticket.
            File.Move(tmp, sessionFile, overwrite: true);
        }
    }

    /// <summary>
    /// Deletes session-directory JSON files whose leading process id names a process that is no
    /// longer running.
    /// </summary>
    private static void RemoveStaleSessionFiles(string dir) {
        foreach (var file in Directory.EnumerateFiles(dir, "*.json")) {
            // The text before the first '-' is parsed as a process id:
            // "4242-ab12cd34ef567890.json" gives 4242. Names with no numeric prefix, such as
            // handoff files, and this process's own files are skipped.
            if (!int.TryParse(Path.GetFileName(file).Split('-')[0], out var pid) || pid == Environment.ProcessId)
                continue;
            bool running;
            // A missing process makes GetProcessById throw ArgumentException. Either caught
            // exception counts as not running.
            try { using var p = Process.GetProcessById(pid); running = !p.HasExited; }
            catch (ArgumentException) { running = false; }
            catch (InvalidOperationException) { running = false; }
            if (!running) {
                // Delete failures are ignored; the file is simply tried again the next time
                // cleanup runs.
                try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// The same TicketHandler instance the HttpClient was built on, so ticket changes made through
    /// it are seen by the handler that every request passes through.
    /// </summary>
    private readonly TicketHandler auth;
    public string BaseUrl { get; }
    /// <summary>
    /// Null until Login or Resume succeeds.
    /// </summary>
    public UserRec? User { get; private set; }

    /// <param name="transport">Inner message handler — <c>null</c> for real HTTP; a stub in tests.</param>
    public ServerClient(string baseUrl, HttpMessageHandler? transport = null) : this(baseUrl, new TicketHandler(transport ?? new HttpClientHandler())) { }

    private ServerClient(string baseUrl, TicketHandler auth) : base(new HttpClient(auth) {
        BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromMinutes(5),
    }) {
        // TrimEnd removes all trailing slashes, not just one.
        BaseUrl = baseUrl.TrimEnd('/');
        this.auth = auth;
    }

    public Task<Hello> Hello() => Get<Hello>("api/v1/hello");

    /// <summary>Returns the full login payload so callers can show the must-change/expiry warning state.</summary>
    public async Task<LoginResp> Login(string user, string password) {
        // The ticket is stored before the renewal loop starts, so the loop's first check sees the
        // real expiry.
        var resp = await Post<LoginResp>("api/v1/login", new { user, password });
        User = resp.User;
        UseTicket(resp);
        KeepRenewing();
        return resp;
    }

    public Task<List<DepotRec>> Depots() => Get<List<DepotRec>>("api/v1/depots");
    public Task<List<RepoRec>> Repos() => Get<List<RepoRec>>("api/v1/repos");
    public Task<bool> DeleteTarget(string repo) => Post<bool>("api/v1/admin/delete-target", new { repo });
    public Task<DepotRec> DepotCreate(string name, string description) => Post<DepotRec>("api/v1/depots", new { name, description });
    public Task<List<DocumentLibrary>> Libraries() => Get<List<DocumentLibrary>>("api/v1/libraries");
    public Task<DocumentLibrary> CreateLibrary(string? parent, string name) => Post<DocumentLibrary>("api/v1/libraries", new { parent, name });
    public Task<RepoRec> RepoCreate(string repo) => Post<RepoRec>("api/v1/repos", new { repo });
    public Task<RepoRec> RepoRename(string from, string to) => Post<RepoRec>("api/v1/repos/rename", new { from, to });
    public Task<BranchRec> BranchCreate(string repo, string name, string btype, string? parent, ulong? at) => Post<BranchRec>("api/v1/branches", new { repo, name, btype, parent, at });

    /// <summary>
    /// The at query parameter is sent only when a change number is given.
    /// </summary>
    public Task<Manifest> Manifest(string repo, string branch, ulong? at = null)
        => Get<Manifest>($"api/v1/manifest?repo={E(repo)}&branch={E(branch)}" + (at is { } a ? $"&at={a}" : ""));

    public Task<List<BranchRec>> Branches(string repo) => Get<List<BranchRec>>($"api/v1/branches?repo={E(repo)}");
    /// <summary>
    /// Each of repo and branch is appended only when non-null, after the limit, which defaults to
    /// 200.
    /// </summary>
    public Task<List<ChangeRec>> Changes(string? repo, string? branch, int limit = 200)
        => Get<List<ChangeRec>>($"api/v1/changes?limit={limit}" + (repo != null ? "&repo=" + E(repo) : "") + (branch != null ? "&branch=" + E(branch) : ""));
    public Task<ChangeDetail> Change(ulong n) => Get<ChangeDetail>($"api/v1/changes/{n}");
    public Task<List<FileDiff>> ChangeDiff(ulong n) => Get<List<FileDiff>>($"api/v1/changes/{n}/diff");
    public Task<List<TreeEntry>> Tree(string repo, string branch, string dir) => Get<List<TreeEntry>>($"api/v1/tree?repo={E(repo)}&branch={E(branch)}&dir={E(dir)}");
    public Task<List<FileLogEntry>> FileLog(string repo, string branch, string path) => Get<List<FileLogEntry>>($"api/v1/filelog?repo={E(repo)}&branch={E(branch)}&path={E(path)}");

    /// <summary>Blob content by object id.</summary>
    public async Task<byte[]> Blob(string id) {
        // Any non-success status, whatever its code, becomes a not_found error naming the id.
        var resp = await Http.GetAsync("api/v1/blob/" + id);
        if (!resp.IsSuccessStatusCode) throw new EvviLixException("not_found", "content " + id + " unavailable");
        return await resp.Content.ReadAsByteArrayAsync();
    }

    public Task<List<DocVersion>> DocVersions(string repo, string branch, string path)
        => Get<List<DocVersion>>($"api/v1/docs/versions?repo={E(repo)}&branch={E(branch)}&path={E(path)}");

    public Task<DocCompare> DocCompare(string path, string? oldBlob, string newBlob)
        => Get<DocCompare>($"api/v1/docs/compare?path={E(path)}&new={newBlob}" + (oldBlob != null ? $"&old={oldBlob}" : ""));

    public Task<ChangeRec> DocRestore(DocAction a) => Post<ChangeRec>("api/v1/docs/restore", a);
    public Task<DocVersion> DocPublish(DocAction a) => Post<DocVersion>("api/v1/docs/publish", a);
    /// <summary>
    /// The bytes go up as the raw request body. Metadata travels in the query, with checkin=1 added
    /// only when requested.
    /// </summary>
    public async Task<ChangeRec> DocUpload(string repo, string branch, string path, string comment, byte[] data, bool checkin = false) {
        try {
            // Only transport failures are rewrapped as "unreachable"; error responses are handled
            // inside Read.
            var resp = await Http.PostAsync($"api/v1/docs/upload?repo={E(repo)}&branch={E(branch)}&path={E(path)}&comment={E(comment)}" + (checkin ? "&checkin=1" : ""), new ByteArrayContent(data));
            return await Read<ChangeRec>(resp);
        } catch (HttpRequestException ex) { throw new EvviLixException("unreachable", ex.Message); }
    }

    /// <summary>Start a git import from a bundle file on this machine, streamed up to the server.
    /// Returns the server-side job; poll /import/jobs to watch.</summary>
    public async Task<ImportJob> ImportGit(string repo, string source, bool remotes, string defaultBranch, string depotDescription, string? bundlePath, CancellationToken ct = default) {
        try {
            // The bundle is streamed from disk rather than loaded into memory, and the stream is
            // disposed after the response is read.
            await using var fs = File.OpenRead(bundlePath!);
            using var content = new StreamContent(fs);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            // The token is passed to both the upload and the response read, so cancelling stops
            // either step.
            var resp = await Http.PostAsync($"api/v1/import/git?repo={E(repo)}&source={E(source)}&default={E(defaultBranch)}&depot_description={E(depotDescription)}" + (remotes ? "&remotes=1" : ""), content, ct);
            return await Read<ImportJob>(resp, ct);
        } catch (HttpRequestException ex) { throw new EvviLixException("unreachable", ex.Message); }
    }
    /// <summary>
    /// trustedCertificate defaults to an empty string and is always included in the body.
    /// </summary>
    public Task<ForgejoListing> ForgejoBrowse(string url, string token, string owner, CancellationToken ct = default, string trustedCertificate = "")
        => Post<ForgejoListing>("api/v1/import/forgejo/browse", new { url, token, owner, trustedCertificate }, ct);
    public Task<List<ImportJob>> ForgejoImport(string url, string token, string depot, string depotDescription, List<ForgejoImportItem> repos, CancellationToken ct = default, string trustedCertificate = "")
        => Post<List<ImportJob>>("api/v1/import/forgejo", new { url, token, depot, depotDescription, repos, trustedCertificate }, ct);
    public Task<ImportJob> ImportJob(ulong id) => Get<ImportJob>($"api/v1/import/jobs/{id}");
    public Task<List<ImportJob>> ImportJobs() => Get<List<ImportJob>>("api/v1/import/jobs");

    /// <summary>
    /// Claims a lease that FinishFileSummary must return along with the summary text.
    /// </summary>
    public Task<SummaryLease> ClaimFileSummary(string repo) => Post<SummaryLease>("api/v1/file-summaries/claim?repo=" + E(repo), new { });
    public Task<bool> FinishFileSummary(string repo, string lease, string agent, string summary) => Post<bool>("api/v1/file-summaries/finish?repo=" + E(repo), new { lease, agent, summary });

    /// <summary>
    /// Both this method and CreateArtifactCollection send writable=1 with the depot.
    /// </summary>
    public Task<List<string>> ArtifactCollections(string depot) => Get<List<string>>("api/v1/artifacts/collections?writable=1&depot=" + E(depot));
    public Task<bool> CreateArtifactCollection(string depot, string collection) => Post<bool>("api/v1/artifacts/collections?writable=1&depot=" + E(depot) + "&collection=" + E(collection), new { });
    public Task<List<ArtifactReceipt>> ArtifactHistory(string depot, string collection) => Get<List<ArtifactReceipt>>("api/v1/artifacts/history?depot=" + E(depot) + "&collection=" + E(collection));

    /// <summary>Publish a vault file into an artifact collection; the request id lets the one retry
    /// after a transport failure land on the same receipt.</summary>
    public async Task<ArtifactReceipt> CopyArtifact(ArtifactDestination d, string repo, string branch, TreeEntry file, string? version, string requestId) {
        // The source location is serialized with Json.Options and carried as a single query
        // parameter; dir is always false.
        var source = JsonSerializer.Serialize(new { repo, branch, path = file.Path, change = file.Change, dir = false }, Json.Options);
        var url = $"api/v1/artifacts/publish?depot={E(d.Depot)}&collection={E(d.Collection)}&stream={E(d.Stream)}&filename={E(file.Name)}&request_id={E(requestId)}&source={E(source)}";
        if (version != null)
            url += "&version=" + E(version);
        // Builds fresh content and disposes the response on each attempt, so a retry never reuses
        // a sent request body.
        async Task<ArtifactReceipt> Send() {
            using var content = new ByteArrayContent([]);
            using var resp = await Http.PostAsync(url, content);
            return await Read<ArtifactReceipt>(resp);
        }
        // Exactly one retry, only after an HttpRequestException, using the same URL and therefore
        // the same request id. A second failure, or any other exception, propagates.
        try { return await Send(); }
        catch (HttpRequestException) { return await Send(); }
    }

    public Task<List<WorkspaceRec>> Workspaces() => Get<List<WorkspaceRec>>("api/v1/workspaces");
    public Task<DocListing> DocList(string repo, string branch, string dir) => Get<DocListing>($"api/v1/docs/list?repo={E(repo)}&branch={E(branch)}&dir={E(dir)}");
    public Task<DocLock> Checkout(DocAction a) => Post<DocLock>("api/v1/docs/checkout", a);
    public Task<JsonElement> Release(DocAction a) => Post<JsonElement>("api/v1/docs/release", a);
    public Task<List<DocLock>> Locks(string repo, string branch) => Get<List<DocLock>>($"api/v1/locks?repo={E(repo)}&branch={E(branch)}");
    public Task<Dictionary<string, string>> SetProps(string repo, string path, Dictionary<string, string> props) => Post<Dictionary<string, string>>("api/v1/docs/props", new { repo, path, props });
    public Task<ChangeRec> DocDelete(DocAction a) => Post<ChangeRec>("api/v1/docs/delete", a);
    public Task<List<DeletedDoc>> Deleted(string repo, string branch, string dir) => Get<List<DeletedDoc>>($"api/v1/docs/deleted?repo={E(repo)}&branch={E(branch)}&dir={E(dir)}");
    public Task<LibraryRule> Rule(string repo, string dir) => Get<LibraryRule>($"api/v1/library/rule?repo={E(repo)}&dir={E(dir)}");
    public Task<LibraryRule> SetRule(LibraryRule r) => Post<LibraryRule>("api/v1/library/rule", r);
    public Task<JsonElement> ById(string id) => Get<JsonElement>($"api/v1/docs/by-id/{E(id)}");
    /// <summary>
    /// With both filters null the route ends in "?"; with only repo it ends in "&amp;".
    /// </summary>
    public Task<List<Shelf>> Shelves(string? repo, string? owner) => Get<List<Shelf>>($"api/v1/shelves?{(repo != null ? "repo=" + E(repo) + "&" : "")}{(owner != null ? "owner=" + E(owner) : "")}");
    public Task<List<FileDiff>> ShelfDiff(ulong n) => Get<List<FileDiff>>($"api/v1/shelves/{n}/diff");
    public Task<ChangeRec> ShelfSubmit(ulong n) => Post<ChangeRec>($"api/v1/shelves/{n}/submit", new { });
    public Task<JsonElement> ShelfDelete(ulong n) => Post<JsonElement>($"api/v1/shelves/{n}/delete", new { });
    public Task<UpdateShelf> ApplySuggestion(ulong shelf, uint comment, string message) => Post<UpdateShelf>($"api/v1/shelves/{shelf}/apply-suggestion", new { comment, message });
    /// <summary>
    /// Each non-null filter adds "name=value&amp;", except repo, which comes last and has no
    /// trailing '&amp;'.
    /// </summary>
    public Task<List<Review>> Reviews(string? state = null, string? user = null, string? repo = null) => Get<List<Review>>($"api/v1/reviews?{(state != null ? "state=" + E(state) + "&" : "")}{(user != null ? "user=" + E(user) + "&" : "")}{(repo != null ? "repo=" + E(repo) : "")}");
    public Task<Review> Review(ulong n) => Get<Review>($"api/v1/reviews/{n}");
    public Task<Review> ReviewCreate(string title, string description, ReviewTarget target, List<string> reviewers, bool draft = false) => Post<Review>("api/v1/reviews", new { title, description, target, reviewers, draft });
    public Task<Review> ReviewAct(ulong n, string action, string text) => Post<Review>($"api/v1/reviews/{n}", new { action, text });
    public Task<Review> ReviewAct(ulong n, ReviewActionBody a) => Post<Review>($"api/v1/reviews/{n}", a);
    public Task<List<FileDiff>> ReviewInterdiff(ulong n, uint from, uint to) => Get<List<FileDiff>>($"api/v1/reviews/{n}/diff?from={from}&to={to}");
    public Task<ReviewPolicy> ReviewPolicy(string repo) => Get<ReviewPolicy>($"api/v1/review-policy?repo={E(repo)}");
    public Task<ReviewPolicy> ReviewPolicySet(ReviewPolicy p) => Post<ReviewPolicy>("api/v1/review-policy", p);
    public Task<Desk> Desk() => Get<Desk>("api/v1/desk");
    public Task<PrStatus> PrStatus(ulong n) => Get<PrStatus>($"api/v1/reviews/{n}/pr");
    public Task<List<WikiInfo>> WikiList(string scope) => Get<List<WikiInfo>>($"api/v1/wiki?scope={E(scope)}");
    public Task<WikiPage> WikiPage(string scope, string slug, uint? rev = null) => Get<WikiPage>($"api/v1/wiki/page?scope={E(scope)}&slug={E(slug)}" + (rev is { } r ? $"&rev={r}" : ""));
    public Task<WikiPage> WikiSave(string scope, string slug, string title, string text, string comment, uint? baseRev, bool delete = false) => Post<WikiPage>("api/v1/wiki", new { scope, slug, title, text, comment, baseRev, delete });
    public Task<FileDiff> WikiDiff(string scope, string slug, uint from, uint to) => Get<FileDiff>($"api/v1/wiki/diff?scope={E(scope)}&slug={E(slug)}&from={from}&to={to}");
    /// <summary>
    /// Null or empty filters are dropped before joining: kind "bug" with the rest null gives
    /// "api/v1/items?kind=" followed by the kind value; all null gives "api/v1/items?".
    /// </summary>
    public Task<List<WorkItem>> Items(string? kind = null, string? state = null, string? assignee = null, string? scope = null, string? q = null)
        => Get<List<WorkItem>>("api/v1/items?" + string.Join("&", new[] { ("kind", kind), ("state", state), ("assignee", assignee), ("scope", scope), ("q", q) }
            .Where(x => !string.IsNullOrEmpty(x.Item2)).Select(x => x.Item1 + "=" + E(x.Item2!))));
    public Task<WorkItem> Item(ulong n) => Get<WorkItem>($"api/v1/items/{n}");
    public Task<WorkItem> ItemCreate(ItemEdit e) => Post<WorkItem>("api/v1/items", e);
    public Task<WorkItem> ItemUpdate(ulong n, ItemEdit e) => Post<WorkItem>($"api/v1/items/{n}", e);
    /// <summary>
    /// The attachment bytes are the raw request body, with name and type in the query.
    /// </summary>
    public async Task<ItemAttachment> AddItemAttachment(ulong number, string name, string type, byte[] data) {
        try {
            var resp = await Http.PostAsync($"api/v1/items/{number}/attachments?name={E(name)}&type={E(type)}", new ByteArrayContent(data));
            return await Read<ItemAttachment>(resp);
        } catch (HttpRequestException ex) { throw new EvviLixException("unreachable", ex.Message); }
    }
    /// <summary>
    /// On success the raw bytes are returned directly without JSON decoding.
    /// </summary>
    public async Task<byte[]> ItemAttachmentBytes(ulong number, ulong id) {
        try {
            var resp = await Http.GetAsync($"api/v1/items/{number}/attachments/{id}");
            if (!resp.IsSuccessStatusCode) return await Read<byte[]>(resp); // throws the server's reason
            return await resp.Content.ReadAsByteArrayAsync();
        } catch (HttpRequestException ex) { throw new EvviLixException("unreachable", ex.Message); }
    }
    public Task<CaseFile> Case(ulong n) => Get<CaseFile>($"api/v1/items/{n}/case");
    public Task<List<Baseline>> Baselines(string? repo) => Get<List<Baseline>>("api/v1/baselines" + (repo != null ? "?repo=" + E(repo) : ""));
    public Task<Baseline> BaselineCreate(string name, string repo, string branch, ulong? change, string kind, string description) => Post<Baseline>("api/v1/baselines", new { name, repo, branch, change, kind, description });
    public Task<ReleaseNotes> Notes(string repo, string from, string to) => Get<ReleaseNotes>($"api/v1/baselines/notes?repo={E(repo)}&from={E(from)}&to={E(to)}");
    /// <summary>
    /// Item numbers are joined with commas into one items parameter, added only when a sequence is
    /// given.
    /// </summary>
    public Task<Matrix> Matrix(string repo, IEnumerable<ulong>? items = null) => Get<Matrix>($"api/v1/matrix?repo={E(repo)}" + (items != null ? "&items=" + string.Join(",", items) : ""));
    public Task<List<Composition>> Compositions() => Get<List<Composition>>("api/v1/compositions");
    public Task<Composition> CompositionSave(Composition c) => Post<Composition>("api/v1/compositions", c);
    public Task<LinkedStatus> LinkedStatus(string composition, string branch) => Get<LinkedStatus>($"api/v1/linked/status?composition={E(composition)}&branch={E(branch)}");
    public Task<LinkedStatus> LinkedBranch(string composition, string name, string btype, string from) => Post<LinkedStatus>("api/v1/linked/branches", new { composition, name, btype, from });
    public Task<LinkedChange> LinkedMerge(string composition, string source, string target, string description) => Post<LinkedChange>("api/v1/linked/merge", new { composition, source, target, description });
    public Task<List<LinkedBranchInfo>> LinkedBranches(string? repo = null) => Get<List<LinkedBranchInfo>>("api/v1/lockstep" + (repo != null ? "?repo=" + E(repo) : ""));
    public Task<Strata> Strata(string repo) => Get<Strata>($"api/v1/strata?repo={E(repo)}");
    /// <summary>
    /// Code entries are comma-joined and then passed through E as one parameter.
    /// </summary>
    public Task<Trace> Trace(string repo, string branch, string path, IEnumerable<string>? code = null)
        => Get<Trace>($"api/v1/trace?repo={E(repo)}&branch={E(branch)}&path={E(path)}" + (code != null ? $"&code={E(string.Join(",", code))}" : ""));
    public Task<List<UserRec>> Users() => Get<List<UserRec>>("api/v1/users");
    /// <summary>
    /// The isAdmin argument is posted under the property name admin.
    /// </summary>
    public Task<UserRec> UserCreate(string name, string password, bool isAdmin) => Post<UserRec>("api/v1/users", new { name, password, admin = isAdmin });
    public Task<List<UserInfo>> AdminUsers() => Get<List<UserInfo>>("api/v1/admin/users");
    public Task<UserInfo> UserUpdate(string name, UserUpdate u) => Post<UserInfo>("api/v1/admin/users/" + E(name), u);
    public Task<JsonElement> PasswordChange(string old, string @new) => Post<JsonElement>("api/v1/password", new { old, @new });
    public Task<List<DocLock>> AllLocks() => Get<List<DocLock>>("api/v1/admin/locks");
    public Task<ServerStatus> ServerStatus() => Get<ServerStatus>("api/v1/admin/status");
    public Task<List<AuditEntry>> Audit(int limit = 500) => Get<List<AuditEntry>>($"api/v1/admin/audit?limit={limit}");
    /// <summary>
    /// The restart flag is the only body field sent with the shutdown request.
    /// </summary>
    public Task<JsonElement> Shutdown(bool restart) => Post<JsonElement>("api/v1/admin/shutdown", new { restart });

    /// <summary>Names peers can find this server under on their own network.</summary>
    public Task<DiscoveryStatus> DiscoveryStatus() => Get<DiscoveryStatus>("api/v1/admin/discovery");
    /// <summary>
    /// Posts the edited discovery settings and returns the settings the server sends back.
    /// </summary>
    public Task<DiscoveryConfig> DiscoverySave(DiscoveryConfig c) => Post<DiscoveryConfig>("api/v1/admin/discovery", c);

    /// <summary>Scheduled backups.</summary>
    public Task<BackupStatus> BackupStatus() => Get<BackupStatus>("api/v1/admin/backup");

    /// <summary>
    /// Shares its route with BackupStatus: the GET reads the status, this POST saves the
    /// configuration.
    /// </summary>
    public Task<BackupConfig> BackupConfigSave(BackupConfig c) => Post<BackupConfig>("api/v1/admin/backup", c);

    /// <summary>
    /// The kind string is posted as the body's only field.
    /// </summary>
    public Task<JsonElement> BackupRun(string kind) => Post<JsonElement>("api/v1/admin/backup/run", new { kind });

    /// <summary>
    /// Names the backup to verify in the request body.
    /// </summary>
    public Task<BackupVerify> BackupVerify(string name) => Post<BackupVerify>("api/v1/admin/backup/verify", new { name });
}
