// Stand-in for the EvviLix server's issues (work items), written from the client's calls (ServerClient.Items
// … Trace): items with their versioned history, comments, linked changes ("Fixes: #n" / "Refs: #n" in a
// change description links too), bound documents, not-needed marks and attachments; the case file; the
// where-fixed matrix, worked out from the branches' lineage and merge records; baselines, releases and the
// notes between two baselines; and the trace of a requirements document to code and tests.
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using EvviLix.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace EvviLix.Stub;

/// <summary>An issue as stored: its current state, the versions before it (oldest first), the branches
/// marked "repo@branch" where its fix is not needed, and each attachment's content id.</summary>
sealed record Issue(WorkItem Item, List<WorkItem> Versions, List<string> NotNeeded, Dictionary<ulong, string> Blobs);

sealed partial class State
{
    public List<Issue> Issues { get; set; } = [];
    public List<Baseline> Baselines { get; set; } = [];

    public Issue IssueOf(ulong n) => Issues.FirstOrDefault(i => i.Item.Number == n) ?? throw new Fail("not_found", $"No issue #{n}");
}

static partial class Server
{
    static readonly string[] Closed = ["resolved", "verified", "closed", "rejected"];

    /// <summary>An item as it goes out: its own links plus the changes whose description names it.</summary>
    static WorkItem Out(State s, WorkItem i) => i with
    {
        Changes = [.. i.Changes.Union(s.Changes.Where(c => Regex.IsMatch(c.Change.Description,
            $@"(?i)\b(fixes|refs|closes):?\s*#{i.Number}\b")).Select(c => c.Change.Number)).Order()],
    };

    static ChangeRec[] Linked(State s, WorkItem i) => [.. Out(s, i).Changes.Select(n => s.Change(n).Change)];

    /// <summary>Where an item's changes in one repository stand at a column (a branch or baseline): all held
    /// ("contains"), some ("partial"), none ("missing", or "not-needed" when so marked), "" without changes there.</summary>
    static string Cell(State s, Issue i, MatrixColumn col)
    {
        var mine = Linked(s, i.Item).Where(c => c.Repo == col.Repo).ToList();
        if (mine.Count == 0) return "";
        var holds = Holds(s, s.Repo(col.Repo), col.Branch, col.Change);
        var held = mine.Count(c => holds.TryGetValue(c.Branch, out var at) && at >= c.Number);
        return held == mine.Count ? "contains" : held > 0 ? "partial"
            : i.NotNeeded.Contains(col.Repo + "@" + col.Branch) ? "not-needed" : "missing";
    }

    static List<MatrixColumn> Columns(State s, string repo)
    {
        var r = s.Repo(repo);
        return [.. s.Branches.Where(b => b.RepoId == r.Id).Select(b => new MatrixColumn("branch", b.Name, repo, b.Name, s.Head(b) ?? 0)),
            .. s.Baselines.Where(b => b.Repo == repo).OrderBy(b => b.CreatedNs).Select(b => new MatrixColumn(b.Kind, b.Name, repo, b.Branch, b.Change))];
    }

    static Matrix Matrix(State s, List<MatrixColumn> cols, IEnumerable<Issue> items) =>
        new(cols, [.. items.Select(i => new MatrixRow(i.Item.Number, i.Item.Title, i.Item.Kind, i.Item.State, [.. cols.Select(c => Cell(s, i, c))]))]);

    /// <summary>An edit or a new item: checks everything first, then applies only the fields sent.</summary>
    static WorkItem Apply(State s, WorkItem it, ItemEdit e, string user, long now)
    {
        if (e.Title is { } t && t.Trim().Length == 0) throw new Fail("invalid", "An issue needs a title");
        if (e.Kind is { } k && k.Trim().Length == 0) throw new Fail("invalid", "An issue needs a kind");
        if (e.State is { } st && st.Trim().Length == 0) throw new Fail("invalid", "An issue needs a state");
        if (e.Scope is { Length: > 0 } scope && !s.Repos.Any(r => r.Path == scope) && !s.Depots.Any(d => "//" + d.Name == scope))
            throw new Fail("not_found", $"No repository or depot {scope}");
        foreach (var n in e.AddChanges) s.Change(n);
        if (e.Assignee is { Length: > 0 } a && !s.Users.Any(u => u.Name == a)) throw new Fail("not_found", $"No user {a}");
        var comments = e.Comment is { Length: > 0 } text
            ? [.. it.Comments, new ReviewComment(user, text, now, null!, null, (uint)it.Comments.Count + 1)] : it.Comments;
        return it with
        {
            Kind = e.Kind?.Trim() ?? it.Kind, Title = e.Title?.Trim() ?? it.Title, Body = e.Body ?? it.Body, State = e.State ?? it.State,
            Severity = e.Severity ?? it.Severity, Assignee = e.Assignee ?? it.Assignee, FoundIn = e.FoundIn ?? it.FoundIn,
            Scope = e.Scope ?? it.Scope, Labels = e.Labels ?? it.Labels, UpdatedNs = now, Comments = comments,
            Changes = [.. it.Changes.Union(e.AddChanges)], Docs = [.. it.Docs.Union(e.AddDocs.Where(d => d.Trim().Length > 0).Select(d => d.Trim()))],
        };
    }

    /// <summary>Replaces an issue's item by a new version, keeping the one before in its history.</summary>
    static WorkItem Save(State s, Issue i, WorkItem next, params string[] notNeeded)
    {
        s.Issues[s.Issues.IndexOf(i)] = i with { Item = next, Versions = [.. i.Versions, i.Item], NotNeeded = [.. i.NotNeeded.Union(notNeeded)] };
        return Out(s, next);
    }

    /// <summary>"//depot/repo/path" → the repository and the path in it, the longest repository that matches.</summary>
    static (RepoRec Repo, string Path)? DocOf(State s, string doc) => s.Repos.Where(r => doc.StartsWith(r.Path + "/"))
        .OrderByDescending(r => r.Path.Length).Select(r => ((RepoRec, string)?)(r, doc[(r.Path.Length + 1)..])).FirstOrDefault();

    static CaseDoc CaseDoc(State s, string doc)
    {
        if (DocOf(s, doc) is not var (repo, path)) return new(doc, "", "missing", null!, null!);
        // As docs/list gives the document on main: its version, the last published one, its lock and its ID.
        var versions = Versions(s, repo.Path, "main", path);
        return versions.Count == 0 || versions[^1].Blob is null ? new(doc, "", "missing", null!, null!)
            : new(doc, MetaOf(s, repo.Path, path).DocId ?? "", versions[^1].Version, versions.LastOrDefault(v => v.Published)?.Version!,
                LockOf(s, repo.Path, "main", path)?.User!);
    }

    static void MapItems(RouteGroupBuilder v, Store db)
    {
        v.MapGet("items", (string? kind, string? state, string? assignee, string? scope, string? q) => db.Read(s => s.Issues.Select(i => i.Item)
            .Where(i => kind is null || i.Kind == kind)
            .Where(i => state switch
            {
                null => true, "unresolved" => !Closed.Contains(i.State), "done" => Closed.Contains(i.State),
                _ => string.Equals(i.State, state, StringComparison.OrdinalIgnoreCase),
            })
            .Where(i => assignee is null || i.Assignee == assignee)
            .Where(i => scope is null || i.Scope.Length == 0 || i.Scope == scope || scope.StartsWith(i.Scope + "/"))
            .Where(i => q is null || $"#{i.Number} {i.Title}\n{i.Body}\n{string.Join(" ", i.Labels)}".Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(i => i.Number).Select(i => Out(s, i)).ToList()));
        v.MapGet("items/{n}", (ulong n) => db.Read(s => Out(s, s.IssueOf(n).Item)));
        v.MapPost("items", (HttpContext c, ItemEdit e) => db.Write(s =>
        {
            if (e.Title is null) throw new Fail("invalid", "An issue needs a title");
            var now = State.Now();
            var n = (s.Issues.Count == 0 ? 0 : s.Issues.Max(i => i.Item.Number)) + 1;
            var blank = new WorkItem(n, "bug", "", "", "open", "", "", "", "", Me(c).Name, now, now, null, [], [], [], [], []);
            var it = Apply(s, blank, e, Me(c).Name, now);
            s.Issues.Add(new Issue(it, [], [.. e.AddNotNeeded], []));
            return Out(s, it);
        }));
        v.MapPost("items/{n}", (HttpContext c, ulong n, ItemEdit e) => db.Write(s =>
        {
            var i = s.IssueOf(n);
            return Save(s, i, Apply(s, i.Item, e, Me(c).Name, State.Now()), [.. e.AddNotNeeded]);
        }));
        v.MapPost("items/{n}/attachments", async (HttpContext c, ulong n, string name, string? type) =>
        {
            using var body = new MemoryStream();
            await c.Request.Body.CopyToAsync(body);
            if (name.Trim().Length == 0) throw new Fail("invalid", "An attachment needs a name");
            var blob = db.Put(body.ToArray());
            return db.Write(s =>
            {
                var i = s.IssueOf(n);
                var now = State.Now();
                var a = new ItemAttachment((ulong)i.Blobs.Count + 1, name.Trim(), type is { Length: > 0 } ? type : "application/octet-stream",
                    (ulong)body.Length, Me(c).Name, now);
                i.Blobs[a.Id] = blob;
                Save(s, i, i.Item with { Attachments = [.. i.Item.Attachments ?? [], a], UpdatedNs = now });
                return a;
            });
        });
        v.MapGet("items/{n}/attachments/{id}", (ulong n, ulong id) => Results.Bytes(db.Get(db.Read(s =>
            s.IssueOf(n).Blobs.GetValueOrDefault(id) ?? throw new Fail("not_found", $"#{n} has no attachment {id}")))));
        v.MapGet("items/{n}/case", (ulong n) => db.Read(s =>
        {
            var i = s.IssueOf(n);
            var changes = Linked(s, i.Item);
            var repos = changes.Select(c => c.Repo).Prepend(i.Item.Scope).Where(r => s.Repos.Any(x => x.Path == r)).Distinct();
            var reviews = s.Reviews.Where(r => r.Target.Change is { } ch && changes.Any(c => c.Number == ch)
                || Regex.IsMatch(r.Title + "\n" + r.Description, $@"#{n}\b")).ToList();
            return new CaseFile(Out(s, i.Item), changes.ToList(), reviews, [.. s.Issues.Where(x => x.Item.Parent == n).Select(x => Out(s, x.Item))],
                Matrix(s, [.. repos.SelectMany(r => Columns(s, r))], [i]), [.. i.Item.Docs.Select(d => CaseDoc(s, d))],
                [.. i.Versions.Select(x => Out(s, x))]);
        }));
        v.MapGet("matrix", (string repo, string? items) => db.Read(s =>
        {
            var only = items?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(ulong.Parse).ToHashSet();
            var cols = Columns(s, repo);
            return Matrix(s, cols, s.Issues.Where(i => only?.Contains(i.Item.Number) ?? Linked(s, i.Item).Any(c => c.Repo == repo)).OrderByDescending(i => i.Item.Number));
        }));

        v.MapGet("baselines", (string? repo) => db.Read(s => s.Baselines.Where(b => repo is null || b.Repo == repo).OrderByDescending(b => b.CreatedNs).ToList()));
        v.MapPost("baselines", (HttpContext c, BaselineReq b) => db.Write(s =>
        {
            var name = Name(b.Name);
            var branch = s.Branch(b.Repo, b.Branch);
            if (s.Baselines.Any(x => x.Repo == b.Repo && x.Name == name)) throw new Fail("conflict", $"{b.Repo} already has a baseline {name}");
            if (b.Kind is not ("baseline" or "release")) throw new Fail("invalid", $"A baseline is a baseline or a release, not '{b.Kind}'");
            var at = b.Change ?? s.Head(branch) ?? throw new Fail("invalid", $"{b.Branch} has no changes to pin yet");
            if (!s.Lineage(branch, at).Any(x => x.Change.Number == at)) throw new Fail("invalid", $"{b.Branch} has no change @{at}");
            ulong? item = null;
            if (b.Kind == "release")
            {
                var now = State.Now();
                var n = (s.Issues.Count == 0 ? 0 : s.Issues.Max(i => i.Item.Number)) + 1;
                s.Issues.Add(new Issue(new WorkItem(n, "release", "Release " + name, b.Description ?? "", "open", "", "", "", b.Repo!,
                    Me(c).Name, now, now, null, [], [], [], [], []), [], [], []));
                item = n;
            }
            var rec = new Baseline(name, b.Repo!, branch.Name, b.Kind, b.Description ?? "", Me(c).Name, at, State.Now(), item);
            s.Baselines.Add(rec);
            return rec;
        }));
        v.MapGet("baselines/notes", (string repo, string? from, string to) => db.Read(s =>
        {
            MatrixColumn? Col(string? name) => name is null or "" ? null
                : Columns(s, repo).FirstOrDefault(c => c.Kind != "branch" && c.Name == name) ?? throw new Fail("not_found", $"No baseline {name} in {repo}");
            var (a, b) = (Col(from), Col(to)!);
            HashSet<ulong> Held(MatrixColumn? col)
            {
                if (col is null) return [];
                var holds = Holds(s, s.Repo(repo), col.Branch, col.Change);
                return [.. s.Changes.Select(x => x.Change).Where(x => x.Repo == repo && holds.TryGetValue(x.Branch, out var h) && h >= x.Number).Select(x => x.Number)];
            }
            var between = Held(b).Except(Held(a)).Order().Select(n => s.Change(n).Change).ToList();
            var items = s.Issues.Where(i => Cell(s, i, b) == "contains" && (a is null || Cell(s, i, a) != "contains")).Select(i => Out(s, i.Item)).ToList();
            var text = new StringBuilder($"# Release notes {(a is null ? "" : a.Name + " → ")}{b.Name}\n\n## Issues\n");
            foreach (var i in items) text.Append($"- #{i.Number} {i.Kind}: {i.Title} ({i.State})\n");
            text.Append("\n## Changes\n");
            foreach (var ch in between) text.Append($"- @{ch.Number} {ch.Title} ({ch.Author}, {ch.Branch})\n");
            return new ReleaseNotes(from ?? "", to, items, between, text.ToString());
        }));

        v.MapGet("trace", (string repo, string branch, string path, string? code) => db.Read(s => Trace(s, db, repo, branch, path, code)));
    }

    static readonly Regex ReqId = new(@"^\s*(?:[-*]\s*)?\**([A-Z][A-Z0-9]*-\d+)\b[\s:.)*\]-]*(.*)$");

    /// <summary>The requirements of a document: each paragraph that starts with an id like SRS-004, under its
    /// latest heading. A .docx is read from its word/document.xml; anything else as text.</summary>
    static List<(string Id, string Section, string Text)> Requirements(string path, byte[] data)
    {
        var lines = new List<(string Text, bool Heading)>();
        if (path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
        {
            using var zip = new ZipArchive(new MemoryStream(data));
            XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            foreach (var p in XDocument.Load(zip.GetEntry("word/document.xml")!.Open()).Descendants(w + "p"))
                lines.Add((string.Concat(p.Descendants(w + "t").Select(t => t.Value)),
                    p.Descendants(w + "pStyle").Any(st => ((string?)st.Attribute(w + "val"))?.StartsWith("Heading") == true)));
        }
        else
            foreach (var l in Encoding.UTF8.GetString(data).Split('\n')) lines.Add((l.TrimEnd('\r'), l.StartsWith('#')));
        var rows = new List<(string, string, string)>();
        var section = "";
        foreach (var (text, heading) in lines)
            if (heading) section = text.TrimStart('#').Trim();
            else if (ReqId.Match(text) is { Success: true } m && rows.All(r => r.Item1 != m.Groups[1].Value))
                rows.Add((m.Groups[1].Value, section, m.Groups[2].Value.Trim()));
        return rows;
    }

    static readonly Regex Symbol = new(@"\b(?:def|class|func|fn|function|void|sub|struct|interface|test)\s+([A-Za-z_]\w*)");

    static Trace Trace(State s, Store db, string repo, string branch, string path, string? code)
    {
        var b = s.Branch(repo, branch);
        var file = s.Files(b).GetValueOrDefault(path) ?? throw new Fail("not_found", $"No document {path} on {repo} ▸ {branch}");
        var reqs = Requirements(path, db.Get(file.Blob));
        // The body each requirement had in the document's previous revision, to mark what changed.
        var before = s.Lineage(b, file.Change - 1).SelectMany(c => c.Files.Where(f => f.Path == path)).LastOrDefault() is { Action: not "delete" } prev
            ? Requirements(path, db.Get(prev.Blob)).ToDictionary(r => r.Id, r => r.Text) : [];
        var depot = s.Repo(repo).Depot;
        var searched = code?.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() ?? [.. s.Repos.Where(r => r.Depot == depot).Select(r => r.Path)];
        var sources = searched.SelectMany(r =>
        {
            var rb = r == repo ? b : s.Branches.FirstOrDefault(x => x.RepoId == s.Repo(r).Id && x.Name == branch)
                ?? s.Branches.First(x => x.RepoId == s.Repo(r).Id && x.Name == "main");
            return s.Files(rb).Values.Where(f => !(r == repo && f.Path == path) && f.Size < 4 << 20)
                .Select(f => (Repo: r, f.Path, Data: db.Get(f.Blob))).Where(f => !Diff.Binary(f.Data))
                .Select(f => (f.Repo, f.Path, Lines: Encoding.UTF8.GetString(f.Data).Split('\n')));
        }).ToList();
        var rows = reqs.Select(q =>
        {
            var word = new Regex($@"(?<![\w-]){Regex.Escape(q.Id)}(?![\w-]|-\d)");
            var hits = sources.SelectMany(f => f.Lines.Select((l, k) => (l, k)).Where(x => word.IsMatch(x.l)).Select(x =>
                new TraceHit(f.Repo, f.Path, (uint)x.k + 1, x.l.Trim(),
                    f.Lines.Take(x.k + 1).Reverse().Select(l => Symbol.Match(l)).FirstOrDefault(m => m.Success)?.Groups[1].Value ?? ""))).ToList();
            bool IsTest(TraceHit h) => h.Path.Split('/').Any(p => p.Contains("test", StringComparison.OrdinalIgnoreCase));
            var (impl, tests) = (hits.Where(h => !IsTest(h)).ToList(), hits.Where(IsTest).ToList());
            var items = s.Issues.Where(i => word.IsMatch(i.Item.Title + "\n" + i.Item.Body)).Select(i => i.Item.Number).ToList();
            var changes = s.Changes.Where(c => searched.Contains(c.Change.Repo) && word.IsMatch(c.Change.Description)).Select(c => c.Change.Number).ToList();
            var status = impl.Count > 0 ? tests.Count > 0 ? "covered" : "untested" : tests.Count > 0 ? "unimplemented" : "gap";
            return new TraceRow(q.Id, q.Section, q.Text, before.TryGetValue(q.Id, out var old) && old != q.Text, impl, tests, items, changes, status);
        }).ToList();
        return new Trace(repo + "/" + path, "@" + file.Change, searched, rows, (ulong)rows.Count,
            (ulong)rows.Count(r => r.Code.Count > 0), (ulong)rows.Count(r => r.Tests.Count > 0), (ulong)rows.Count(r => r.Status != "covered"));
    }
}

/// <summary>POST baselines: {name, repo, branch, change, kind, description}.</summary>
sealed record BaselineReq(string? Name, string? Repo, string? Branch, ulong? Change, string? Kind, string? Description);
