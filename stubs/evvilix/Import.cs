// Stand-in for the EvviLix server's git import, written from the client's calls (ServerClient.ImportGit,
// ForgejoBrowse, ForgejoImport, ImportJob): `import/git` takes a `git bundle` as the body, unbundles it
// with the git CLI and replays each branch's first-parent history as changes; `import/forgejo/browse`
// lists a Forgejo server's repositories through its REST API and `import/forgejo` clones them with git
// and replays them the same way. Each import is a job (queued, running, done or failed) with a log,
// run one at a time in the background and polled at `import/jobs/{id}`.
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using EvviLix.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;

namespace EvviLix.Stub;

sealed partial class State
{
    public List<ImportJob> ImportJobs { get; set; } = [];
}

/// <summary>The bodies of the two Forgejo calls.</summary>
sealed record ForgeReq(string? Url, string? Token, string? Owner, string? TrustedCertificate,
    string? Depot, string? DepotDescription, List<ForgejoImportItem>? Repos);

// The few fields of Forgejo's answers that are read.
sealed record FgVersion(string Version);
sealed record FgUser(string Login);
sealed record FgOrg(string Username);
sealed record FgRepo(FgUser Owner, string Name, string FullName, string? Description, string? DefaultBranch, bool Private,
    bool Empty, bool Archived, bool Fork, bool Mirror, ulong Size, string? UpdatedAt, bool HasWiki);
sealed record FgSearch(List<FgRepo> Data);

/// <summary>One git commit of a first-parent chain.</summary>
sealed record Commit(string Sha, string[] Parents, string Author, long Time, string Message);

static partial class Server
{
    static readonly SemaphoreSlim ImportGate = new(1);
    const int ForgeListCap = 5000;

    static void MapImport(RouteGroupBuilder v, Store db)
    {
        // A job that was under way when the server stopped will not finish.
        db.Write(s =>
        {
            foreach (var j in s.ImportJobs.Where(j => j.State is "queued" or "running").ToList()) FailJob(s, j.Id, "the server stopped during the import");
            return 0;
        });

        v.MapPost("import/git", async (HttpContext c) =>
        {
            Admin(c);
            var q = c.Request.Query;
            var (target, description) = ImportTarget(db, q["repo"], q["depot_description"]);
            var bundle = Path.GetTempFileName();
            c.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = null;
            await using (var f = File.Create(bundle)) await c.Request.Body.CopyToAsync(f);
            return Queue(db, target, q["source"].ToString() is { Length: > 0 } src ? src : "git bundle", Me(c).Name, description, (bare, log) =>
            {
                log($"unbundling {new FileInfo(bundle).Length / 1024:N0} KB");
                try { Git(null, "clone", "--mirror", "-q", bundle, bare); }
                finally { File.Delete(bundle); }
            }, q["default"], q["remotes"] == "1");
        });

        v.MapPost("import/forgejo/browse", async (HttpContext c, ForgeReq b) =>
        {
            Admin(c);
            var url = ForgeUrl(b.Url);
            var forge = new ForgeApi(url, b.Token, b.TrustedCertificate);
            try
            {
                var version = (await forge.Get<FgVersion>("api/v1/version")).Version;
                var login = b.Token is { Length: > 0 } ? (await forge.Get<FgUser>("api/v1/user")).Login : "";
                var owners = login == "" ? new List<ForgejoOwner>() : [new(login, "user")];
                if (login != "") owners.AddRange((await forge.Get<List<FgOrg>>("api/v1/user/orgs")).Select(o => new ForgejoOwner(o.Username, "org")));
                var all = new List<FgRepo>();
                for (var page = 1; all.Count < ForgeListCap; page++)
                {
                    var got = (await forge.Get<FgSearch>($"api/v1/repos/search?limit=50&page={page}")).Data;
                    all.AddRange(got);
                    if (got.Count < 50) break;
                }
                if (login == "") owners.AddRange(all.Select(r => r.Owner.Login).Distinct().Select(o => new ForgejoOwner(o, "owner")));
                var repos = all.Take(ForgeListCap).Where(r => b.Owner is null or "" || r.Owner.Login.Equals(b.Owner, StringComparison.OrdinalIgnoreCase))
                    .Select(r => new ForgejoRepo(r.Owner.Login, r.Name, r.FullName, r.Description ?? "", r.DefaultBranch ?? "", r.Private, r.Empty,
                        r.Archived, r.Fork, r.Mirror, r.Size, r.UpdatedAt ?? "", r.HasWiki)).ToList();
                return new ForgejoListing(url, version, login, owners, repos, all.Count >= ForgeListCap);
            }
            catch (Fail) when (forge.Untrusted is { } cert)
            {
                // The certificate does not verify and is not the one confirmed: the caller shows it and asks.
                return new ForgejoListing(url, "", "", [], [], false, Convert.ToBase64String(cert));
            }
        });

        v.MapPost("import/forgejo", (HttpContext c, ForgeReq b) =>
        {
            Admin(c);
            var url = ForgeUrl(b.Url);
            if (b.Repos is not { Count: > 0 } items) throw new Fail("invalid", "No repositories to import");
            var targets = items.Select(i => ImportTarget(db, $"//{b.Depot}/{i.Repo}", b.DepotDescription)).ToList();
            return items.Zip(targets, (item, t) => Queue(db, t.Repo, $"{url}/{item.FullName}", Me(c).Name, t.Description, (bare, log) =>
            {
                log($"cloning {url}/{item.FullName}.git");
                // The confirmed certificate is the one authority git trusts for this clone.
                var pem = b.TrustedCertificate is { Length: > 0 } ? bare + ".pem" : null;
                if (pem is not null)
                    File.WriteAllText(pem, X509CertificateLoader.LoadCertificate(Convert.FromBase64String(b.TrustedCertificate!)).ExportCertificatePem() + "\n");
                List<string> config = ["-c", "credential.helper="];
                if (b.Token is { Length: > 0 }) config.AddRange(["-c", "http.extraHeader=Authorization: token " + b.Token]);
                Git(null, [.. config, "clone", "--mirror", "-q", $"{url}/{item.FullName}.git", bare], false, pem);
            }, item.DefaultBranch, false)).ToList();
        });

        v.MapGet("import/jobs/{id}", (ulong id) => db.Read(s => s.ImportJobs.FirstOrDefault(j => j.Id == id) is { } j
            ? j with { Log = [.. j.Log] } : throw new Fail("not_found", $"No import job {id}")));
    }

    static ImportJob FailJob(State s, ulong id, string error)
    {
        var i = s.ImportJobs.FindIndex(j => j.Id == id);
        return s.ImportJobs[i] = s.ImportJobs[i] with { State = "failed", Error = error, FinishedNs = State.Now() };
    }

    static string ForgeUrl(string? url)
    {
        url = (url ?? "").Trim().TrimEnd('/');
        if (url == "") throw new Fail("invalid", "The Forgejo server's address is empty");
        return url.Contains("://") ? url : "https://" + url;
    }

    /// <summary>Checks a target //depot/name before anything is queued: a repository that already has
    /// history is refused; the depot and the repository are made when the job runs.</summary>
    static ((string Depot, string Name) Repo, string Description) ImportTarget(Store db, string? repo, string? description)
    {
        if ((repo ?? "").Split('/') is not ["", "", var depot, var name]) throw new Fail("invalid", $"A repository is //depot/name, not '{repo}'");
        Name(depot); Name(name);
        db.Read(s => s.Changes.Any(c => c.Change.Repo == repo)
            ? throw new Fail("conflict", $"{repo} already has history; a git import goes only into a new or empty repository") : 0);
        return ((depot, name), description ?? "");
    }

    /// <summary>Queues a job: <paramref name="fetch"/> makes the bare repository to read (from a bundle or
    /// a forge) at the path it is given, which is then replayed into the target.</summary>
    static ImportJob Queue(Store db, (string Depot, string Name) target, string source, string by, string description,
        Action<string, Action<string>> fetch, string? defaultBranch, bool remotes)
    {
        var repo = $"//{target.Depot}/{target.Name}";
        var job = db.Write(s =>
        {
            var j = new ImportJob((ulong)s.NextId++, repo, source, by, "queued", [], State.Now(), null, null, 0, 0, 0, "");
            s.ImportJobs.Add(j);
            return j with { Log = [] };
        });
        void Update(Func<ImportJob, ImportJob> f) => db.Write(s =>
        {
            var i = s.ImportJobs.FindIndex(j => j.Id == job.Id);
            return s.ImportJobs[i] = f(s.ImportJobs[i]);
        });
        void Log(string line) => Update(j => { j.Log.Add(line); return j; });
        _ = Task.Run(async () =>
        {
            var work = Directory.CreateTempSubdirectory("evvilix-import").FullName;
            await ImportGate.WaitAsync();
            try
            {
                Update(j => j with { State = "running", StartedNs = State.Now() });
                var bare = Path.Combine(work, "repo.git");
                fetch(bare, Log);
                var (commits, changes, branches) = Replay(db, bare, target, description, defaultBranch, remotes, Log);
                Log($"done: {commits} commits, {changes} changes on {branches} branch{(branches == 1 ? "" : "es")}");
                Update(j => j with { State = "done", FinishedNs = State.Now(), Commits = commits, Changes = changes, Branches = branches });
            }
            catch (Exception e)
            {
                Log("failed: " + e.Message);
                db.Write(s => FailJob(s, job.Id, e.Message));
            }
            finally
            {
                ImportGate.Release();
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
        });
        return job;
    }

    /// <summary>Replays a git repository into //depot/name: the default branch becomes main, each other
    /// branch forks from the change of the last commit it shares with a branch replayed before it, and
    /// each first-parent commit becomes one change holding its diff against its first parent.</summary>
    static (ulong Commits, ulong Changes, ulong Branches) Replay(Store db, string bare, (string Depot, string Name) target,
        string description, string? defaultBranch, bool remotes, Action<string> log)
    {
        var repo = $"//{target.Depot}/{target.Name}";
        // Local branches, then (asked for) remote-tracking ones not also local; HEAD is no branch.
        var refs = new Dictionary<string, string>();
        foreach (var r in Lines(Git(bare, "for-each-ref", "--format=%(refname)", "refs/heads")))
            refs.TryAdd(r["refs/heads/".Length..], r);
        if (remotes)
            foreach (var r in Lines(Git(bare, "for-each-ref", "--format=%(refname)", "refs/remotes")))
                if (r.Split('/', 4) is [_, _, _, var b] && b != "HEAD") refs.TryAdd(b, r);
        if (refs.Count == 0) throw new Fail("invalid", "The repository has no branches: nothing to import");
        var head = Git(bare, ["symbolic-ref", "-q", "--short", "HEAD"], true).Trim();
        var main = new[] { defaultBranch ?? "", head, "main", "master" }.FirstOrDefault(refs.ContainsKey) ?? refs.Keys.Order().First();

        var chains = refs.ToDictionary(r => r.Key, r => Chain(bare, r.Value));
        var onMain = chains[main].Select(c => c.Sha).ToHashSet();
        var order = chains.Keys.Where(k => k != main).OrderBy(k => chains[k].Count(c => !onMain.Contains(c.Sha))).ThenBy(k => k, StringComparer.Ordinal).ToList();
        order.Insert(0, main);
        // What each git branch is called here, and which branch's chain a commit first appears on.
        var names = new Dictionary<string, string>();
        foreach (var g in order) names[g] = Unique(g == main ? "main" : BranchName(g), names.Values);
        var home = new Dictionary<string, string>();
        foreach (var g in order) foreach (var c in chains[g]) home.TryAdd(c.Sha, names[g]);

        db.Write(s =>
        {
            if (!s.Depots.Any(d => d.Name == target.Depot)) s.Depots.Add(new DepotRec(s.NextId++, target.Depot, description, State.Now()));
            if (s.Changes.Any(c => c.Change.Repo == repo)) throw new Fail("conflict", $"{repo} already has history");
            if (s.Repos.FirstOrDefault(r => r.Path == repo) is not { } rec)
            {
                s.Repos.Add(rec = new RepoRec(s.NextId++, target.Depot, target.Name, State.Now()));
                s.Branches.Add(new BranchRec(s.NextId++, rec.Id, "main", "main", null, null, null, rec.CreatedNs, null, 0));
            }
            // Branches left from an earlier empty repository would clash with the imported ones.
            s.Branches.RemoveAll(b => b.RepoId == rec.Id && b.Name != "main");
            return 0;
        });
        var replayed = new Dictionary<string, (string Branch, ulong Change)>();
        ulong changes = 0;
        using var blobs = new CatFile(bare);
        foreach (var g in order)
        {
            var name = names[g];
            var chain = chains[g];
            var shared = chain.TakeWhile(c => replayed.ContainsKey(c.Sha)).Count();
            if (g != main)
                db.Write(s =>
                {
                    var repoId = s.Repo(repo).Id;
                    var from = shared > 0 ? replayed[chain[shared - 1].Sha] : default;
                    var parent = shared > 0 ? s.Branch(repo, from.Branch) : null;
                    s.Branches.Add(new BranchRec(s.NextId++, repoId, name, "feature", parent?.Id, parent?.Name, parent is null ? null : from.Change, State.Now(), null, 0));
                    return 0;
                });
            foreach (var c in chain.Skip(shared))
            {
                var files = DiffTree(bare, c, blobs, db);
                var merged = c.Parents.Skip(1).Select(p => home.GetValueOrDefault(p)).OfType<string>().Where(b => b != name).Distinct().ToList();
                var n = db.Write(s =>
                {
                    // Dated as the commit was.
                    var rec = s.CommitFiles(repo, name, c.Author, c.Message, files, merged) with { TimeNs = c.Time * 1_000_000_000 };
                    s.Changes[^1] = s.Changes[^1] with { Change = rec };
                    return rec.Number;
                });
                replayed[c.Sha] = (name, n);
                changes++;
            }
            log($"{(remotes && refs[g].StartsWith("refs/remotes/") ? refs[g]["refs/".Length..] : g)} → {name}: "
                + $"{chain.Count - shared} commit{(chain.Count - shared == 1 ? "" : "s")}"
                + (shared > 0 ? $", forked from {replayed[chain[shared - 1].Sha].Branch} @{replayed[chain[shared - 1].Sha].Change}" : ""));
        }
        return ((ulong)replayed.Count, changes, (ulong)order.Count);
    }

    static IEnumerable<string> Lines(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>A git branch name under the stand-in's name rule, '/'-separated parts of letters, digits,
    /// '-', '_' and '.'; "main" is the default branch's, so another branch called main is renamed.</summary>
    static string BranchName(string git) => string.Join('/', git.Split('/').Select(p => Regex.Replace(p, @"[^A-Za-z0-9._-]+", "-").Trim('-', '.'))
        .Where(p => p.Length > 0)) is { Length: > 0 } n ? n == "main" ? "git-main" : n : "branch";

    static string Unique(string name, IEnumerable<string> taken)
    {
        var used = taken.ToHashSet();
        var unique = name;
        for (var i = 2; used.Contains(unique); i++) unique = $"{name}-{i}";
        return unique;
    }

    /// <summary>The first-parent chain of a ref, oldest first.</summary>
    static List<Commit> Chain(string bare, string r) => [.. Git(bare, "log", "--first-parent", "--reverse", "--format=%H%x00%P%x00%an%x00%at%x00%B%x1e", r)
        .Split('\x1e').Select(x => x.TrimStart('\n').Split('\0')).Where(p => p.Length == 5)
        .Select(p => new Commit(p[0], p[1].Split(' ', StringSplitOptions.RemoveEmptyEntries), p[2], long.Parse(p[3]), p[4].Trim()))];

    /// <summary>A commit's files against its first parent; contents go into the store.</summary>
    static List<(string Path, string? Blob, ulong Size)> DiffTree(string bare, Commit c, CatFile blobs, Store db)
    {
        var raw = c.Parents.Length == 0 ? Git(bare, "diff-tree", "-r", "-z", "--no-renames", "--no-commit-id", "--root", c.Sha)
            : Git(bare, "diff-tree", "-r", "-z", "--no-renames", "--no-commit-id", c.Parents[0], c.Sha);
        var parts = raw.Split('\0');
        var files = new List<(string, string?, ulong)>();
        for (var i = 0; i + 1 < parts.Length; i += 2)
        {
            // ":OLDMODE NEWMODE OLDSHA NEWSHA STATUS" then the path; a submodule (160000) has no content here.
            var m = parts[i].TrimStart(':').Split(' ');
            if (m[1] == "160000" || m[0] == "160000" && m[4] == "D") continue;
            if (m[4] == "D") { files.Add((parts[i + 1], null, 0)); continue; }
            var data = blobs.Read(m[3]);
            files.Add((parts[i + 1], db.Put(data), (ulong)data.Length));
        }
        return files;
    }

    static string Git(string? dir, params string[] args) => Git(dir, args, false);

    static string Git(string? dir, string[] args, bool allowFail, string? caFile = null)
    {
        var psi = new ProcessStartInfo("git") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        if (caFile is not null) psi.Environment["GIT_SSL_CAINFO"] = caFile;
        if (dir is not null) { psi.ArgumentList.Add("-C"); psi.ArgumentList.Add(dir); }
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new Fail("internal", "cannot run git");
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode == 0 || allowFail ? output
            : throw new Fail("invalid", $"git {args.First(a => !a.StartsWith('-') && !a.Contains('='))}: {err.Result.Trim()}");
    }

    /// <summary>`git cat-file --batch`: contents by object id, one process for a whole import.</summary>
    sealed class CatFile : IDisposable
    {
        readonly Process p;

        public CatFile(string bare)
        {
            var psi = new ProcessStartInfo("git") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var a in new[] { "-C", bare, "cat-file", "--batch" }) psi.ArgumentList.Add(a);
            p = Process.Start(psi)!;
        }

        public byte[] Read(string sha)
        {
            p.StandardInput.Write(sha + "\n");
            p.StandardInput.Flush();
            var s = p.StandardOutput.BaseStream;
            var header = new List<byte>();
            for (int b; (b = s.ReadByte()) != '\n';) header.Add(b >= 0 ? (byte)b : throw new Fail("internal", "git cat-file ended"));
            var h = Encoding.ASCII.GetString([.. header]).Split(' ');
            if (h.Length < 3) throw new Fail("invalid", $"git cat-file: {string.Join(' ', h)}");
            var data = new byte[long.Parse(h[2])];
            s.ReadExactly(data);
            s.ReadByte();
            return data;
        }

        public void Dispose()
        {
            p.StandardInput.Close();
            p.WaitForExit();
            p.Dispose();
        }
    }

    /// <summary>Forgejo's REST API as the server calls it: the token in the Authorization header, and a
    /// certificate that does not verify accepted only when it is the one the caller confirmed.</summary>
    sealed class ForgeApi
    {
        readonly HttpClient http;
        public byte[]? Untrusted { get; private set; }

        public ForgeApi(string url, string? token, string? trusted)
        {
            http = new HttpClient(new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, cert, _, errors) =>
                {
                    if (errors == SslPolicyErrors.None) return true;
                    if (cert is not null && trusted is { Length: > 0 } && Convert.ToBase64String(cert.RawData) == trusted) return true;
                    Untrusted = cert?.RawData;
                    return false;
                },
            }) { BaseAddress = new Uri(url + "/"), Timeout = TimeSpan.FromSeconds(30) };
            if (token is { Length: > 0 }) http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "token " + token);
        }

        public async Task<T> Get<T>(string path)
        {
            HttpResponseMessage r;
            try { r = await http.GetAsync(path); }
            catch (HttpRequestException e) { throw new Fail("unreachable", $"Cannot reach {http.BaseAddress}: {e.Message}", 502); }
            using (r)
            {
                if (r.IsSuccessStatusCode) return (await r.Content.ReadFromJsonAsync<T>(Json.Options))!;
                var body = await r.Content.ReadAsStringAsync();
                var message = body.Trim().StartsWith('{') && System.Text.Json.JsonDocument.Parse(body).RootElement.TryGetProperty("message", out var m) ? m.GetString() : body;
                throw new Fail(r.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden ? "denied" : "invalid",
                    $"The Forgejo server refused {path.Split('?')[0]} ({(int)r.StatusCode}): {message}");
            }
        }
    }
}
