// Stand-in for the EvviLix server, written from the client's calls (ServerClient, Discovery,
// LocalServerControl/ServerSupervisor): `evvilix server init` and `evvilix serve`, HTTPS on Kestrel
// with the minimal API under api/v1/, and the LAN discovery responder.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using EvviLix.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EvviLix.Stub;

static partial class Server
{
    const string Version = "0.1.0-stand-in";

    /// <summary>`server init --root R --user NAME --password PW`: the state, a self-signed certificate
    /// (R/evvilix.pfx, and R/evvilix.crt to trust it) and the first user, an administrator.</summary>
    public static int Init(string root, string user, string password)
    {
        if (File.Exists(Path.Combine(root, Store.DbFile))) throw new Fail("conflict", $"{root} already holds an EvviLix server");
        if (user.Length == 0 || password.Length == 0) throw new Fail("invalid", "A user name and a password are needed");
        Directory.CreateDirectory(root);
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllBytes(Path.Combine(root, Store.CertFile), cert.Export(X509ContentType.Pfx));
        File.WriteAllText(Path.Combine(root, "evvilix.crt"), cert.ExportCertificatePem() + "\n");
        var state = new State();
        state.Users.Add(new User(state.NextId++, user, true, Store.Hash(password)));
        File.WriteAllText(Path.Combine(root, Store.DbFile), JsonSerializer.Serialize(state, Json.Options));
        if (!OperatingSystem.IsWindows())
            foreach (var secret in new[] { Store.DbFile, Store.CertFile })
                File.SetUnixFileMode(Path.Combine(root, secret), UnixFileMode.UserRead | UnixFileMode.UserWrite);
        Console.WriteLine($"EvviLix server created in {root}; administrator {user}");
        return 0;
    }

    static User Me(HttpContext c) => (User)c.Items["user"]!;

    static void Admin(HttpContext c)
    {
        if (!Me(c).IsAdmin) throw new Fail("denied", "Only an administrator can do that");
    }

    static string Name(string? name) => name is { Length: > 0 } && name.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' or '.')
        ? name : throw new Fail("invalid", $"Bad name '{name}': letters, digits, '-', '_' and '.' only");

    /// <summary>`serve --root R --listen HOST:PORT`: stops on a line "stop" on stdin; exits 75 when an
    /// administrator asks for a restart.</summary>
    public static async Task<int> Serve(string root, string listen)
    {
        if (!File.Exists(Path.Combine(root, Store.DbFile)))
        {
            Console.Error.WriteLine($"evvilix: no EvviLix server in {root} (create one with `evvilix server init`)");
            return 2;
        }
        var db = Store.Open(root);
        var (host, port) = LocalServerControl.Split(listen);
        var ip = host is "localhost" ? IPAddress.Loopback : host is "" or "*" ? IPAddress.Any : IPAddress.Parse(host);
        var cert = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(root, Store.CertFile), null);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(ip, port, l => l.UseHttps(cert)));
        // The client's Json.Options: snake_case out, any case in.
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = Json.Options.PropertyNamingPolicy;
            o.SerializerOptions.PropertyNameCaseInsensitive = true;
        });
        builder.Services.Configure<RouteHandlerOptions>(o => o.ThrowOnBadRequest = true);
        var app = builder.Build();
        app.Use(async (c, next) =>
        {
            try
            {
                if (c.Request.Path.Value is not ("/api/v1/hello" or "/api/v1/login"))
                {
                    var auth = c.Request.Headers.Authorization.ToString();
                    c.Items["user"] = (auth.StartsWith("Bearer ") ? db.Read(s => s.ByTicket(auth[7..].Trim())) : null)
                        ?? throw new Fail("unauthorized", "Sign in first: no valid session ticket");
                }
                await next();
            }
            catch (Exception e) when (!c.Response.HasStarted)
            {
                var fail = e as Fail ?? (e is BadHttpRequestException or JsonException ? new Fail("invalid", e.Message) : new Fail("internal", e.Message));
                c.Response.StatusCode = fail.Status;
                await c.Response.WriteAsJsonAsync(new ErrorBody(fail.Kind, fail.Message), Json.Options);
            }
            // A server's log: one line per request on standard output.
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {c.Request.Method} {c.Request.Path}{c.Request.QueryString} {c.Response.StatusCode}");
        });
        var exit = 0;
        Map(app.MapGroup("/api/v1"), db, restart =>
        {
            exit = restart ? ServerSupervisor.RestartExit : 0;
            _ = Task.Delay(200).ContinueWith(_ => app.Lifetime.StopApplication());
        });
        app.MapFallback(() => { throw new Fail("not_found", "No such endpoint"); });

        new Thread(() =>
        {
            while (Console.ReadLine() is { } line)
                if (line.Trim() == "stop") { app.Lifetime.StopApplication(); return; }
        }) { IsBackground = true }.Start();
        UdpClient? udp = null;
        try { _ = Discovery(udp = new UdpClient(new IPEndPoint(ip, port)), db, ip, port, app.Lifetime.ApplicationStopping); }
        catch (SocketException e) { Console.Error.WriteLine($"evvilix: no LAN discovery on UDP {port}: {e.Message}"); }
        app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"evvilix {Version}: serving {root} on https://{listen}"));
        await app.RunAsync();
        udp?.Dispose();
        // No supervisor (the tray sets EVVILIX_SUPERVISOR) watches this server: it starts its successor itself.
        if (exit == ServerSupervisor.RestartExit && Environment.GetEnvironmentVariable("EVVILIX_SUPERVISOR") is null)
        {
            var next = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
            foreach (var a in Environment.GetCommandLineArgs()[1..]) next.ArgumentList.Add(a);
            next.Environment["EVVILIX_RESTARTED"] = "1";
            System.Diagnostics.Process.Start(next);
        }
        return exit;
    }

    /// <summary>Answers "STRATUM-DISCOVER 1" with "STRATUM-SERVER 1" and {id,name,version,scheme,host,port},
    /// to loopback senders only unless the stored discovery config says any_sender.</summary>
    static async Task Discovery(UdpClient udp, Store db, IPAddress ip, int port, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var r = await udp.ReceiveAsync(stop);
                var (cfg, id) = db.Read(s => (s.Discovery, s.Id));
                if (Encoding.UTF8.GetString(r.Buffer).Trim() != "STRATUM-DISCOVER 1") continue;
                if (!cfg.Enabled || (!cfg.AnySender && !IPAddress.IsLoopback(r.RemoteEndPoint.Address))) { Interlocked.Increment(ref refused); continue; }
                var answer = new
                {
                    id, name = cfg.Name is { Length: > 0 } n ? n : Environment.MachineName, version = Version, scheme = "https",
                    host = ip.Equals(IPAddress.Any) ? null : ip.ToString(), port,
                };
                await udp.SendAsync(Encoding.UTF8.GetBytes("STRATUM-SERVER 1\n" + JsonSerializer.Serialize(answer, Json.Options)), r.RemoteEndPoint, stop);
                Interlocked.Increment(ref answered);
            }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { }
        }
    }

    static void Map(RouteGroupBuilder v, Store db, Action<bool> shutdown)
    {
        v.MapGet("hello", () => new Hello("evvilix", 1, 1, Version, [],
            db.Read(s => s.Discovery.Name is { Length: > 0 } n ? n : Environment.MachineName)));
        v.MapPost("login", (Req b) => db.Write(s =>
        {
            var u = s.Users.FirstOrDefault(u => u.Name == b.User);
            if (u is null || !Store.Verify(b.Password ?? "", u.Hash)) throw new Fail("denied", "Wrong user name or password", 401);
            return s.Issue(u);
        }));
        v.MapPost("ticket/renew", (HttpContext c) => db.Write(s => s.Issue(Me(c))));
        v.MapPost("password", (HttpContext c, Req b) => db.Write(s =>
        {
            var i = s.Users.FindIndex(u => u.Id == Me(c).Id);
            if (!Store.Verify(b.Old ?? "", s.Users[i].Hash)) throw new Fail("denied", "The current password is wrong");
            if (string.IsNullOrEmpty(b.New)) throw new Fail("invalid", "The new password is empty");
            s.Users[i] = s.Users[i] with { Hash = Store.Hash(b.New) };
            return new { changed = true };
        }));
        v.MapGet("users", () => db.Read(s => s.Users.Select(State.Rec).ToList()));
        v.MapPost("users", (HttpContext c, Req b) =>
        {
            Admin(c);
            return db.Write(s =>
            {
                var name = Name(b.Name);
                if (s.Users.Any(u => u.Name == name)) throw new Fail("conflict", $"User {name} exists");
                if (string.IsNullOrEmpty(b.Password)) throw new Fail("invalid", "The password is empty");
                var u = new User(s.NextId++, name, b.Admin, Store.Hash(b.Password));
                s.Users.Add(u);
                return State.Rec(u);
            });
        });
        v.MapPost("admin/shutdown", (HttpContext c, Req b) =>
        {
            Admin(c);
            shutdown(b.Restart);
            return new { restart = b.Restart };
        });

        v.MapGet("depots", () => db.Read(s => s.Depots.ToList()));
        v.MapPost("depots", (Req b) => db.Write(s =>
        {
            var name = Name(b.Name);
            if (s.Depots.Any(d => d.Name == name)) throw new Fail("conflict", $"Depot {name} exists");
            var d = new DepotRec(s.NextId++, name, b.Description ?? "", State.Now());
            s.Depots.Add(d);
            return d;
        }));
        v.MapGet("repos", () => db.Read(s => s.Repos.ToList()));
        v.MapPost("repos", (Req b) => db.Write(s =>
        {
            var parts = (b.Repo ?? "").Split('/');
            if (parts is not ["", "", var depot, var name]) throw new Fail("invalid", $"A repository is //depot/name, not '{b.Repo}'");
            if (!s.Depots.Any(d => d.Name == depot)) throw new Fail("not_found", $"No depot {depot}");
            if (s.Repos.Any(r => r.Depot == depot && r.Name == name)) throw new Fail("conflict", $"{b.Repo} exists");
            var repo = new RepoRec(s.NextId++, depot, Name(name), State.Now());
            s.Repos.Add(repo);
            s.Branches.Add(new BranchRec(s.NextId++, repo.Id, "main", "main", null, null, null, repo.CreatedNs, null, 0));
            return repo;
        }));
        v.MapGet("branches", (string repo) => db.Read(s =>
        {
            var r = s.Repo(repo);
            return s.Branches.Where(b => b.RepoId == r.Id).Select(s.Out).ToList();
        }));
        v.MapPost("branches", (Req b) => db.Write(s =>
        {
            var repo = s.Repo(b.Repo);
            var name = string.Join('/', (b.Name ?? "").Split('/').Select(Name));
            if (s.Branches.Any(x => x.RepoId == repo.Id && x.Name == name)) throw new Fail("conflict", $"Branch {name} exists in {b.Repo}");
            var parent = s.Branch(b.Repo, b.Parent ?? "main");
            var at = b.At ?? s.Head(parent);
            if (at > s.Head(parent)) throw new Fail("invalid", $"{parent.Name} has no change {at}");
            var branch = new BranchRec(s.NextId++, repo.Id, name, b.Btype ?? "feature", parent.Id, parent.Name, at, State.Now(), null, 0);
            s.Branches.Add(branch);
            return s.Out(branch);
        }));

        v.MapGet("manifest", (string repo, string branch, ulong? at) => db.Read(s =>
        {
            var b = s.Branch(repo, branch);
            var head = at is { } a ? Math.Min(a, s.Head(b) ?? 0) : s.Head(b);
            return new Manifest(repo, branch, head, [.. s.Files(b, head ?? 0).Values]);
        }));
        v.MapGet("tree", (string repo, string branch, string? dir) => db.Read(s => s.Tree(s.Branch(repo, branch), dir)));
        v.MapGet("blob/{id}", (string id) => Results.Bytes(db.Get(id), "application/octet-stream"));
        v.MapPost("blob", async (HttpContext c) =>
        {
            using var body = new MemoryStream();
            await c.Request.Body.CopyToAsync(body);
            return Results.Json(db.Put(body.ToArray()));
        });
        v.MapGet("changes", (int? limit, string? repo, string? branch) => db.Read(s => s.Changes
            .Where(c => (repo is null || c.Change.Repo == repo) && (branch is null || c.Change.Branch == branch))
            .Reverse().Take(limit ?? 200).Select(c => c.Change).ToList()));
        v.MapGet("changes/{n}", (ulong n) => db.Read(s => s.Change(n)));
        v.MapGet("changes/{n}/diff", (ulong n) => db.Read(s =>
        {
            var c = s.Change(n);
            var before = s.Files(s.Branch(c.Change.Repo, c.Change.Branch), n - 1);
            return c.Files.Select(f =>
            {
                var old = before.GetValueOrDefault(f.Path)?.Blob;
                var now = f.Action == "delete" ? null : f.Blob;
                return Diff.File(f.Path, f.Action, old, db.Get(old), now, db.Get(now)) with { Summary = s.FileSummary(n, f.Path) };
            }).ToList();
        }));
        v.MapGet("filelog", (string repo, string branch, string path) => db.Read(s => s.Lineage(s.Branch(repo, branch), ulong.MaxValue)
            .Reverse().SelectMany(c => c.Files.Where(f => f.Path == path)
                .Select(f => new FileLogEntry(f, c.Change.Branch, c.Change.Author, c.Change.TimeNs, c.Change.Description))).ToList()));

        // Private to the stand-in's own ws-call: a change from a workspace (contents uploaded
        // first to POST blob), and the registries of workspaces and of lockstep branches.
        v.MapPost("submit", (HttpContext c, Req b) => db.Write(s =>
        {
            var branch = s.Branch(b.Repo, b.Branch);
            var head = s.Files(branch);
            // A merge with nothing to change still lands, to record what was merged.
            if (b.Files is not { } files || files.Count == 0 && b.MergedFrom is not { Count: > 0 }) throw new Fail("invalid", "Nothing to submit");
            if (files.DistinctBy(f => f.Path).Count() != files.Count) throw new Fail("invalid", "A path is listed twice");
            foreach (var f in files)
            {
                var current = head.GetValueOrDefault(Store.CleanPath(f.Path));
                if (current?.Change != f.Base)
                    throw new Fail("conflict", $"{f.Path} changed on {b.Branch} since your last sync; sync first");
                if (f.Action == "delete" ? current is null : !File.Exists(db.BlobPath(f.Blob)))
                    throw new Fail("invalid", f.Action == "delete" ? $"{f.Path} is not there to delete" : $"The content of {f.Path} was not uploaded");
            }
            var n = (s.Changes.LastOrDefault()?.Change.Number ?? 0) + 1;
            var parent = s.Lineage(branch, ulong.MaxValue).LastOrDefault()?.Change.ChangeId ?? "";
            var revs = files.Select(f => f.Action == "delete" ? new FileRev(f.Path, n, "delete", "", 0)
                : new FileRev(f.Path, n, head.ContainsKey(f.Path) ? "edit" : "add", f.Blob, (ulong)new FileInfo(db.BlobPath(f.Blob)).Length)).ToList();
            var id = "ch:" + Store.Sha(Encoding.UTF8.GetBytes(string.Join("\n",
                [$"{n}", b.Repo!, b.Branch!, parent, Me(c).Name, b.Description ?? "", .. revs.Select(r => r.Path + " " + r.Blob)])))[..40];
            var rec = new ChangeRec(n, id, b.Repo!, b.Branch!, parent, Me(c).Name, State.Now(), b.Description ?? "", (ulong)revs.Count, b.MergedFrom ?? []);
            s.Changes.Add(new ChangeDetail(rec, revs, []));
            return rec;
        }));
        v.MapGet("lockstep", (string? repo) => db.Read(s => s.Linked.Where(l => repo is null || l.Members.Any(m => m.Repo == repo)).ToList()));
        v.MapPost("lockstep", (HttpContext c, LinkedBranchInfo l) => db.Write(s =>
        {
            var rec = l with { CreatedBy = Me(c).Name, CreatedNs = State.Now() };
            s.Linked.Add(rec);
            return rec;
        }));
        v.MapGet("workspaces", () => db.Read(s => s.Workspaces.ToList()));
        v.MapPost("workspaces", (HttpContext c, Req b) => db.Write(s =>
        {
            var host = b.Host ?? "";
            s.Workspaces.RemoveAll(w => w.Root == b.Root && w.Host == host && w.Owner == Me(c).Name);
            if (!b.Forget)
                s.Workspaces.Add(new WorkspaceRec(b.Name ?? "", Me(c).Name, host, b.Root ?? "", b.Repo, b.Branch, b.At, State.Now()));
            return true;
        }));
        MapWiki(v, db);
        MapAdmin(v, db);
        MapDocs(v, db);
        MapArtifacts(v, db);
        MapReviews(v, db);
        MapAgents(v, db);
        MapItems(v, db);
        MapImport(v, db);
        MapCompositions(v, db);
    }
}
