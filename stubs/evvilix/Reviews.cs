// Stand-in for the EvviLix server's shelves, reviews, pull requests, review policy and desk, written from
// the client's calls (ServerClient.Shelves … PrStatus, Desk), and for `evvilix ws-call shelve|unshelve`
// (AgentClient.Shelve/Unshelve). A pull request's status is a three-way merge test of its branch into
// the target, against the latest point both hold.
using System.Text;
using System.Text.RegularExpressions;
using EvviLix.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace EvviLix.Stub;

sealed partial class State
{
    public List<Shelf> Shelves { get; set; } = [];
    public List<Review> Reviews { get; set; } = [];
    public List<ReviewPolicy> Policies { get; set; } = [];

    public Shelf Shelf(ulong n) => Shelves.FirstOrDefault(x => x.Number == n) ?? throw new Fail("not_found", $"No shelf S{n}");
    public Review Review(ulong n) => Reviews.FirstOrDefault(x => x.Number == n) ?? throw new Fail("not_found", $"No review R{n}");

    /// <summary>A change on a branch from (path, blob, size) writes; a null blob deletes the path.</summary>
    public ChangeRec CommitFiles(string repo, string branch, string author, string description,
        IEnumerable<(string Path, string? Blob, ulong Size)> files, List<string> mergedFrom)
    {
        var b = Branch(repo, branch);
        var head = Files(b);
        var n = (Changes.LastOrDefault()?.Change.Number ?? 0) + 1;
        var parent = Lineage(b, ulong.MaxValue).LastOrDefault()?.Change.ChangeId ?? "";
        var revs = files.Select(f => f.Blob is null ? new FileRev(f.Path, n, "delete", "", 0)
            : new FileRev(f.Path, n, head.ContainsKey(f.Path) ? "edit" : "add", f.Blob, f.Size)).ToList();
        var id = "ch:" + Store.Sha(Encoding.UTF8.GetBytes(string.Join("\n",
            [$"{n}", repo, branch, parent, author, description, .. revs.Select(r => r.Path + " " + r.Blob)])))[..40];
        var rec = new ChangeRec(n, id, repo, branch, parent, author, Now(), description, (ulong)revs.Count, mergedFrom);
        Changes.Add(new ChangeDetail(rec, revs, []));
        return rec;
    }
}

/// <summary>POST reviews; POST shelves/{n}/apply-suggestion; ws-call shelve and unshelve.</summary>
sealed record ReviewReq(string? Title, string? Description, ReviewTarget? Target, List<string>? Reviewers, bool Draft);
sealed record SuggestionReq(uint Comment, string? Message);
sealed record ShelveReq(string? Root, string? Description, bool Revert, ulong Number);

/// <summary>What merging a pull request's branch into its target would write, and where it cannot.</summary>
sealed record PrPlan(SortedDictionary<string, FileRev> Base, SortedDictionary<string, FileRev> Theirs,
    List<(string Path, string? Blob, ulong Size)> Writes, List<string> Conflicts, List<ChangeRec> Changes);

static partial class Server
{
    static void MapReviews(RouteGroupBuilder v, Store db)
    {
        // Private to the stand-in's own ws-call shelve: the pending files, uploaded first to POST blob.
        v.MapPost("shelves", (HttpContext c, Req b) => db.Write(s =>
        {
            var branch = s.Branch(b.Repo, b.Branch);
            if (b.Files is not { Count: > 0 } files) throw new Fail("invalid", "Nothing to shelve");
            if (string.IsNullOrWhiteSpace(b.Description)) throw new Fail("invalid", "A shelf needs a description");
            foreach (var f in files)
                if (f.Action != "delete" && !File.Exists(db.BlobPath(f.Blob))) throw new Fail("invalid", $"The content of {Store.CleanPath(f.Path)} was not uploaded");
            var shelf = new Shelf((s.Shelves.LastOrDefault()?.Number ?? 0) + 1, b.Repo!, branch.Name, Me(c).Name, b.Description.Trim(), State.Now(), files, null);
            s.Shelves.Add(shelf);
            return shelf;
        }));
        v.MapGet("shelves", (string? repo, string? owner) => db.Read(s =>
            s.Shelves.Where(x => (repo is null || x.Repo == repo) && (owner is null || x.Owner == owner)).ToList()));
        v.MapGet("shelves/{n}/diff", (ulong n) => db.Read(s => ShelfFiles(s, s.Shelf(n))
            .Select(f => Diff.File(f.Path, f.Action, f.Old, db.Get(f.Old), f.New, db.Get(f.New))).ToList()));
        v.MapPost("shelves/{n}/submit", (HttpContext c, ulong n) => db.Write(s =>
        {
            var shelf = s.Shelf(n);
            if (shelf.Submitted is { } done) throw new Fail("conflict", $"S{n} was submitted as @{done}");
            if (shelf.Owner != Me(c).Name && !Me(c).IsAdmin) throw new Fail("denied", $"S{n} is {shelf.Owner}'s: only they or an administrator submit it");
            var live = s.Reviews.Where(r => r.Target is { Kind: "shelf" } t && t.Shelf == n && r.IsLive).ToList();
            var policy = s.Policies.FirstOrDefault(p => p.Repo == shelf.Repo && Covers(p, shelf.Branch));
            if (policy is { MinApprovals: > 0 } && !live.Any(r => r.State == "approved"))
                throw new Fail("denied", $"The review policy of {shelf.Repo} needs an approved review of S{n} before it is submitted");
            // Files changed on the branch since the shelf was made are merged three ways.
            var head = s.Files(s.Branch(shelf.Repo, shelf.Branch));
            var writes = new List<(string, string?, ulong)>();
            var conflicts = new List<string>();
            foreach (var f in ShelfFiles(s, shelf))
            {
                var now = head.GetValueOrDefault(f.Path)?.Blob;
                if (now == f.Old) writes.Add((f.Path, f.New, f.Size));
                else if (MergeText(db, f.Old, now, f.New) is { } merged) writes.Add((f.Path, db.Put(merged), (ulong)merged.Length));
                else conflicts.Add(f.Path);
            }
            if (conflicts.Count > 0)
                throw new Fail("conflict", $"{shelf.Branch} changed the same lines as S{n} in {string.Join(", ", conflicts)}: unshelve it, resolve and submit from a workspace");
            var change = s.CommitFiles(shelf.Repo, shelf.Branch, shelf.Owner, shelf.Description, writes, []);
            s.Shelves[s.Shelves.IndexOf(shelf)] = shelf with { Submitted = change.Number };
            foreach (var r in live)
            {
                Event(r, Me(c).Name, $"submitted S{n} as @{change.Number}");
                s.Reviews[s.Reviews.IndexOf(r)] = r with { State = "merged", Merged = change.Number, UpdatedNs = State.Now() };
            }
            return change;
        }));
        v.MapPost("shelves/{n}/delete", (HttpContext c, ulong n) => db.Write(s =>
        {
            var shelf = s.Shelf(n);
            if (shelf.Owner != Me(c).Name && !Me(c).IsAdmin) throw new Fail("denied", $"S{n} is {shelf.Owner}'s: only they or an administrator delete it");
            s.Shelves.Remove(shelf);
            foreach (var r in s.Reviews.Where(r => r.Target is { Kind: "shelf" } t && t.Shelf == n && r.IsLive).ToList())
                s.Reviews[s.Reviews.IndexOf(r)] = r with { State = "closed", UpdatedNs = State.Now() };
            return new { deleted = n };
        }));
        v.MapPost("shelves/{n}/apply-suggestion", (HttpContext c, ulong n, SuggestionReq b) => db.Write(s =>
        {
            var shelf = s.Shelf(n);
            if (shelf.Submitted is not null) throw new Fail("conflict", $"S{n} is already submitted");
            var r = s.Reviews.LastOrDefault(r => r.Target is { Kind: "shelf" } t && t.Shelf == n && r.IsLive && r.Comments.Any(x => x.Id == b.Comment))
                ?? throw new Fail("not_found", $"No open review of S{n} has comment {b.Comment}");
            if (shelf.Owner != Me(c).Name && !Me(c).IsAdmin) throw new Fail("denied", $"S{n} is {shelf.Owner}'s: only they apply suggestions to it");
            var cm = r.Comments.First(x => x.Id == b.Comment);
            var file = shelf.Files.FirstOrDefault(f => f.Path == cm.Path && f.Action != "delete")
                ?? throw new Fail("invalid", $"S{n} has no file {cm.Path}");
            var text = Apply(cm, Encoding.UTF8.GetString(db.Get(file.Blob)));
            var blob = db.Put(Encoding.UTF8.GetBytes(text));
            var files = shelf.Files.Select(f => f == file ? f with { Blob = blob, Size = (ulong)Encoding.UTF8.GetByteCount(text) } : f).ToList();
            s.Shelves[s.Shelves.IndexOf(shelf)] = shelf with { Files = files };
            r.Comments[r.Comments.IndexOf(cm)] = cm with { Resolved = true, ResolvedBy = Me(c).Name };
            NewIteration(s, r, 0);
            Event(r, Me(c).Name, $"applied {cm.User}'s suggestion to {cm.Path}" + (b.Message is { Length: > 0 } m ? ": " + m.Trim() : ""));
            Touch(s, r);
            return new UpdateShelf($"Applied {cm.User}'s suggestion to {cm.Path}:{cm.StartLine ?? cm.Line}-{cm.Line} on S{n}; reviewers are asked again");
        }));

        v.MapGet("reviews", (string? state, string? user, string? repo) => db.Write(s => s.Reviews.ToList()
            .Where(r => (repo is null || r.Target.Repo == repo) && (user is null || r.Author == user || r.Reviewers.Any(x => x.User == user)))
            .Select(r => Out(s, db, r)).Where(r => string.IsNullOrEmpty(state) || r.State == state || (state == "open" && r.State is "approved" or "rejected"))
            .ToList()));
        v.MapGet("reviews/{n}", (ulong n) => db.Write(s => Out(s, db, s.Review(n))));
        v.MapPost("reviews", (HttpContext c, ReviewReq b) => db.Write(s =>
        {
            var me = Me(c).Name;
            if (string.IsNullOrWhiteSpace(b.Title)) throw new Fail("invalid", "A review needs a title");
            var t = b.Target ?? throw new Fail("invalid", "A review needs a target");
            s.Repo(t.Repo);
            var paths = new List<string>();
            var head = 0UL;
            switch (t.Kind)
            {
                case "shelf":
                    var shelf = s.Shelf(t.Shelf ?? 0);
                    if (shelf.Repo != t.Repo) throw new Fail("invalid", $"S{shelf.Number} is in {shelf.Repo}, not {t.Repo}");
                    t = t with { Branch = shelf.Branch };
                    paths = [.. shelf.Files.Select(f => f.Path)];
                    break;
                case "change":
                    var change = s.Change(t.Change ?? 0);
                    t = t with { Branch = change.Change.Branch };
                    paths = [.. change.Files.Select(f => f.Path)];
                    break;
                case "document":
                    var doc = s.Files(s.Branch(t.Repo, t.Branch)).GetValueOrDefault(t.Path ?? "") ?? throw new Fail("not_found", $"No document {t.Path} on {t.Branch}");
                    t = t with { Blob = doc.Blob };
                    paths = [doc.Path];
                    break;
                case "branch":
                    var (src, into) = (s.Branch(t.Repo, t.Branch), s.Branch(t.Repo, t.Into ?? "main"));
                    if (src.Name == into.Name) throw new Fail("invalid", "A pull request merges one branch into another");
                    if (s.Reviews.Any(r => r.IsLive && r.Target is { Kind: "branch" } o && o.Repo == t.Repo && o.Branch == t.Branch && o.Into == into.Name))
                        throw new Fail("conflict", $"{t.Branch} → {into.Name} already has an open pull request");
                    t = t with { Into = into.Name };
                    head = s.Head(src) ?? 0;
                    break;
                default: throw new Fail("invalid", $"Nothing to review in a {t.Kind}");
            }
            var votes = new List<ReviewVote>();
            foreach (var name in (b.Reviewers ?? []).Distinct().Where(x => x != me))
            {
                if (!s.Users.Any(u => u.Name == name)) throw new Fail("invalid", $"No user {name}");
                votes.Add(new ReviewVote(name, "pending", "", 0, 1));
            }
            var r = new Review((s.Reviews.LastOrDefault()?.Number ?? 0) + 1, b.Title.Trim(), b.Description ?? "", me, State.Now(),
                b.Draft ? "draft" : "open", t, votes, [], null, 1, [new ReviewIteration(1, head, State.Now())], null, [], State.Now());
            if (t.Kind == "branch") paths = [.. Plan(s, db, r).Writes.Select(w => w.Path)];
            // The owners of the files under review are asked too.
            foreach (var rule in s.Policies.FirstOrDefault(p => p.Repo == t.Repo)?.Owners ?? [])
                if (paths.Any(p => Owns(rule.Pattern, p)))
                    foreach (var u in rule.Users.Where(u => u != me && s.Users.Any(x => x.Name == u) && votes.All(x => x.User != u)))
                        votes.Add(new ReviewVote(u, "pending", "", 0, 1, false, "owner"));
            s.Reviews.Add(r);
            return Out(s, db, r);
        }));
        v.MapPost("reviews/{n}", (HttpContext c, ulong n, ReviewActionBody a) => db.Write(s => Act(s, db, Me(c), s.Review(n), a)));
        v.MapGet("reviews/{n}/diff", (ulong n, uint from, uint to) => db.Write(s =>
        {
            var r = Out(s, db, s.Review(n));
            if (!r.IsPr) throw new Fail("invalid", $"R{n} is not a pull request: it has no iterations to compare");
            ulong Head(uint i) => r.Iterations!.FirstOrDefault(x => x.N == i)?.Head ?? throw new Fail("not_found", $"R{n} has no iteration {i}");
            var src = s.Branch(r.Target.Repo, r.Target.Branch);
            var (a, b) = (s.Files(src, Head(from)), s.Files(src, Head(to)));
            return a.Keys.Union(b.Keys).Order(StringComparer.Ordinal)
                .Select(p => (p, o: a.GetValueOrDefault(p)?.Blob, t: b.GetValueOrDefault(p)?.Blob)).Where(x => x.o != x.t)
                .Select(x => Diff.File(x.p, x.o is null ? "add" : x.t is null ? "delete" : "edit", x.o, db.Get(x.o), x.t, db.Get(x.t))).ToList();
        }));
        v.MapGet("reviews/{n}/pr", (ulong n) => db.Write(s =>
        {
            var r = Out(s, db, s.Review(n));
            if (!r.IsPr) throw new Fail("invalid", $"R{n} is not a pull request");
            var plan = Plan(s, db, r);
            var diffs = plan.Base.Keys.Union(plan.Theirs.Keys).Order(StringComparer.Ordinal)
                .Select(p => (p, o: plan.Base.GetValueOrDefault(p)?.Blob, t: plan.Theirs.GetValueOrDefault(p)?.Blob)).Where(x => x.o != x.t)
                .Select(x => Diff.File(x.p, x.o is null ? "add" : x.t is null ? "delete" : "edit", x.o, db.Get(x.o), x.t, db.Get(x.t))).ToList();
            var mergeable = r.Merged is null && plan.Conflicts.Count == 0 && plan.Writes.Count > 0;
            return new PrStatus(r.Number, r.Target.Repo, r.Target.Branch, r.Target.Into!, plan.Changes, diffs, mergeable,
                plan.Conflicts, r.Merged, r.Checks, mergeable && r.Checks!.All(x => x.Ok || !x.Required));
        }));
        v.MapGet("review-policy", (string repo) => db.Read(s => s.Policies.FirstOrDefault(p => p.Repo == s.Repo(repo).Path) ?? new ReviewPolicy(repo)));
        v.MapPost("review-policy", (HttpContext c, ReviewPolicy p) =>
        {
            Admin(c);
            return db.Write(s =>
            {
                s.Repo(p.Repo);
                var set = p with { SetBy = Me(c).Name, SetNs = State.Now() };
                s.Policies.RemoveAll(x => x.Repo == p.Repo);
                s.Policies.Add(set);
                return set;
            });
        });
        v.MapGet("desk", (HttpContext c) => db.Write(s =>
        {
            var me = Me(c).Name;
            var live = s.Reviews.ToList().Select(r => Out(s, db, r)).Where(r => r.IsLive).ToList();
            return new Desk(me, [.. s.Locks.Where(l => l.User == me)], [.. s.Shelves.Where(x => x.Owner == me && x.Submitted is null)],
                [.. live.Where(r => !r.IsDraft && r.Author != me && r.Reviewers.Any(x => x.User == me && (x.Vote == "pending" || x.Stale)))],
                [.. live.Where(r => r.Author == me)],
                [.. s.Changes.Where(x => x.Change.Author == me).Reverse().Take(20).Select(x => x.Change)],
                [.. s.Issues.Select(i => i.Item).Where(i => i.Assignee == me && !Closed.Contains(i.State))]);
        }));
    }

    /// <summary>A shelf's files against the revisions they were shelved on (Old null = added there).</summary>
    static List<(string Path, string Action, string? Old, string? New, ulong Size)> ShelfFiles(State s, Shelf shelf)
    {
        var b = s.Branch(shelf.Repo, shelf.Branch);
        return [.. shelf.Files.Select(f => (f.Path, f.Action, f.Base is { } at ? s.Files(b, at).GetValueOrDefault(f.Path)?.Blob : null,
            f.Action == "delete" ? null : f.Blob, f.Size))];
    }

    /// <summary>Three-way merge of two edits of a text; null when they clash, or a side is binary or deleted.</summary>
    static byte[]? MergeText(Store db, string? baseBlob, string? ours, string? theirs)
    {
        if (ours == theirs) return ours is null ? null : db.Get(ours);
        if (ours is null || theirs is null) return null;
        var (o, a, t) = (db.Get(baseBlob), db.Get(ours), db.Get(theirs));
        if (Diff.Binary(o) || Diff.Binary(a) || Diff.Binary(t)) return null;
        var (text, conflict) = Diff.Merge(Encoding.UTF8.GetString(o), Encoding.UTF8.GetString(a), Encoding.UTF8.GetString(t), "theirs");
        return conflict ? null : Encoding.UTF8.GetBytes(text);
    }

    /// <summary>Every branch a branch holds up to which change: itself up to `at`, its parent up to where it
    /// branched off, and every branch merged into it up to before that merge.</summary>
    static Dictionary<string, ulong> Holds(State s, RepoRec repo, string branch, ulong at)
    {
        var seen = new Dictionary<string, ulong>();
        void Walk(string b, ulong n)
        {
            if (seen.TryGetValue(b, out var had) && had >= n) return;
            seen[b] = n;
            if (s.Branches.FirstOrDefault(x => x.RepoId == repo.Id && x.Name == b) is { ParentName: { } parent } rec) Walk(parent, Math.Min(rec.BaseChange ?? 0, n));
            foreach (var c in s.Changes.Where(c => c.Change.Repo == repo.Path && c.Change.Branch == b && c.Change.Number <= n))
                foreach (var from in c.Change.MergedFrom) Walk(from, c.Change.Number - 1);
        }
        Walk(branch, at);
        return seen;
    }

    /// <summary>Merging a pull request's branch (theirs) into its target (ours) three ways against the
    /// latest point both hold: files changed on one side only are taken, text changed on both is merged.</summary>
    /// <summary>Three-way merge of two sides' files over their base: what to write into ours, and the conflicts.</summary>
    static (List<(string Path, string? Blob, ulong Size)> Writes, List<string> Conflicts) Merge3(Store db,
        SortedDictionary<string, FileRev> o, SortedDictionary<string, FileRev> ours, SortedDictionary<string, FileRev> theirs)
    {
        var (writes, conflicts) = (new List<(string, string?, ulong)>(), new List<string>());
        foreach (var p in o.Keys.Union(ours.Keys).Union(theirs.Keys).Order(StringComparer.Ordinal))
        {
            var (ob, ab, tb) = (o.GetValueOrDefault(p)?.Blob, ours.GetValueOrDefault(p)?.Blob, theirs.GetValueOrDefault(p)?.Blob);
            if (ab == tb || ob == tb) continue;
            if (ob == ab) writes.Add((p, tb, theirs.GetValueOrDefault(p)?.Size ?? 0));
            else if (MergeText(db, ob, ab, tb) is { } merged) writes.Add((p, db.Put(merged), (ulong)merged.Length));
            else conflicts.Add(p);
        }
        return (writes, conflicts);
    }

    static PrPlan Plan(State s, Store db, Review r)
    {
        var t = r.Target;
        var repo = s.Repo(t.Repo);
        var (src, dst) = (s.Branch(t.Repo, t.Branch), s.Branch(t.Repo, t.Into));
        var (hs, hd) = (Holds(s, repo, src.Name, s.Head(src) ?? 0), Holds(s, repo, dst.Name, s.Head(dst) ?? 0));
        var common = hs.Keys.Intersect(hd.Keys).Select(b => (B: b, At: Math.Min(hs[b], hd[b]))).MaxBy(x => x.At);
        var o = s.Files(s.Branch(t.Repo, common.B ?? dst.Name), common.At);
        var (ours, theirs) = (s.Files(dst), s.Files(src));
        var (writes, conflicts) = Merge3(db, o, ours, theirs);
        bool In(Dictionary<string, ulong> h, ChangeRec c) => h.TryGetValue(c.Branch, out var at) && c.Number <= at;
        var changes = s.Changes.Select(c => c.Change).Where(c => c.Repo == t.Repo && In(hs, c) && !In(hd, c)).Reverse().ToList();
        return new PrPlan(o, theirs, writes, conflicts, changes);
    }

    static Regex Glob(string pattern) => new("^" + Regex.Escape(pattern.Trim()).Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*") + "$");

    static bool Covers(ReviewPolicy p, string branch) => p.Branches is not { Count: > 0 } bs || bs.Any(b => Glob(b).IsMatch(branch));

    /// <summary>An owner rule: "dir/" owns everything under it, otherwise a glob on the whole path.</summary>
    static bool Owns(string pattern, string path) =>
        pattern.EndsWith('/') ? path.StartsWith(pattern.TrimStart('/'), StringComparison.Ordinal) : Glob(pattern.TrimStart('/')).IsMatch(path);

    static ReviewPolicy PolicyOf(State s, Review r) =>
        s.Policies.FirstOrDefault(p => p.Repo == r.Target.Repo && Covers(p, r.Target.Into ?? r.Target.Branch)) ?? new ReviewPolicy(r.Target.Repo);

    static int Approvals(Review r, ReviewPolicy p) =>
        r.Reviewers.Count(x => x.Vote == "approve" && !x.Stale && !(p.NoSelfApproval && x.User == r.Author));

    static uint Unresolved(Review r) => (uint)r.Comments.Count(x => x.IsThread && !x.Resolved);

    /// <summary>The review as it goes out: a pull request takes a new iteration when its branch moved, and
    /// the open threads and the policy's checks are counted.</summary>
    static Review Out(State s, Store db, Review r)
    {
        if (r.IsPr && r.IsLive && s.Head(s.Branch(r.Target.Repo, r.Target.Branch)) is { } head && r.Iterations?.LastOrDefault()?.Head != head)
            r = NewIteration(s, r, head);
        var p = PolicyOf(s, r);
        var paths = r.Target.Kind switch
        {
            "branch" => Plan(s, db, r).Writes.Select(w => w.Path).ToList(),
            "shelf" => s.Shelves.FirstOrDefault(x => x.Number == r.Target.Shelf)?.Files.Select(f => f.Path).ToList() ?? [],
            "change" => s.Changes.FirstOrDefault(x => x.Change.Number == r.Target.Change)?.Files.Select(f => f.Path).ToList() ?? [],
            _ => [r.Target.Path ?? ""],
        };
        var (need, have, open) = (Math.Max(1u, p.MinApprovals), Approvals(r, p), Unresolved(r));
        List<ReviewCheck> checks =
        [
            new("approvals", have >= need, p.MinApprovals > 0, $"{have} of {need} approvals"),
            new("changes-requested", !r.Reviewers.Any(x => x.Vote == "reject" && !x.Stale), p.MinApprovals > 0, "No reviewer requests changes"),
            new("threads", open == 0, p.RequireResolved, open == 0 ? "Every thread is resolved" : $"{open} unresolved threads"),
        ];
        foreach (var rule in (p.Owners ?? []).Where(o => paths.Any(x => Owns(o.Pattern, x))))
            checks.Add(new("owners", r.Reviewers.Any(x => rule.Users.Contains(x.User) && x.Vote == "approve" && !x.Stale), p.RequireOwners,
                $"An owner of {rule.Pattern} approves ({string.Join(", ", rule.Users)})"));
        return r with { Unresolved = open, Checks = checks };
    }

    /// <summary>A new version under review: votes turn stale unless the policy keeps them.</summary>
    static Review NewIteration(State s, Review r, ulong head)
    {
        var n = r.Iteration + 1;
        var keep = PolicyOf(s, r).KeepStaleApprovals;
        var votes = r.Reviewers.Select(x => x.Vote == "pending" || keep ? x : x with { Stale = true }).ToList();
        var updated = r with
        {
            Iteration = n, Reviewers = votes, Iterations = [.. r.Iterations ?? [], new ReviewIteration(n, head, State.Now())],
        };
        updated = updated with { State = Settle(s, updated) };
        s.Reviews[s.Reviews.FindIndex(x => x.Number == r.Number)] = updated;
        return updated;
    }

    /// <summary>A decided review's state follows its votes: a current rejection, else enough approvals.</summary>
    static string Settle(State s, Review r) => r.State is not ("open" or "approved" or "rejected") ? r.State
        : r.Reviewers.Any(x => x.Vote == "reject" && !x.Stale) ? "rejected"
        : Approvals(r, PolicyOf(s, r)) >= Math.Max(1, PolicyOf(s, r).MinApprovals) ? "approved" : "open";

    static void Event(Review r, string user, string text) =>
        r.Comments.Add(new ReviewComment(user, text, State.Now(), null!, null, NextComment(r), Kind: "event", Iteration: r.Iteration));

    static uint NextComment(Review r) => r.Comments.Count == 0 ? 1 : r.Comments.Max(x => x.Id) + 1;

    static void Touch(State s, Review r)
    {
        var i = s.Reviews.FindIndex(x => x.Number == r.Number);
        s.Reviews[i] = s.Reviews[i] with { UpdatedNs = State.Now() };
    }

    /// <summary>A suggestion put in place of the lines it was made on, if they still read as they did.</summary>
    static string Apply(ReviewComment cm, string text)
    {
        if (cm.Suggestion is null || cm.Line is not { } last || cm.Side == "old") throw new Fail("invalid", "That comment suggests no change");
        var lines = Diff.Lines(text);
        var first = (int)(cm.StartLine ?? last);
        if (first < 1 || last > lines.Length) throw new Fail("conflict", $"{cm.Path} no longer has lines {first}-{last}");
        if (cm.Context is { } ctx && string.Concat(lines[(first - 1)..(int)last]) != ctx)
            throw new Fail("conflict", $"Lines {first}-{last} of {cm.Path} changed since the suggestion was made");
        var nl = lines[(int)last - 1].EndsWith('\n') || cm.Suggestion.EndsWith('\n') ? "\n" : "";
        return string.Concat(lines[..(first - 1)]) + cm.Suggestion.TrimEnd('\n') + nl + string.Concat(lines[(int)last..]);
    }

    /// <summary>The new side of a file under review, for a suggestion's context.</summary>
    static string? NewBlob(State s, Review r, string path) => r.Target.Kind switch
    {
        "shelf" => s.Shelves.FirstOrDefault(x => x.Number == r.Target.Shelf)?.Files.FirstOrDefault(f => f.Path == path && f.Action != "delete")?.Blob,
        "change" => s.Changes.FirstOrDefault(x => x.Change.Number == r.Target.Change)?.Files.FirstOrDefault(f => f.Path == path && f.Action != "delete")?.Blob,
        "branch" => s.Files(s.Branch(r.Target.Repo, r.Target.Branch)).GetValueOrDefault(path)?.Blob,
        _ => null,
    };

    /// <summary>The review actions of POST reviews/{n}; each checks who may do it and what state allows it.</summary>
    static Review Act(State s, Store db, User who, Review r, ReviewActionBody a)
    {
        var me = who.Name;
        r = Out(s, db, r);
        var i = s.Reviews.FindIndex(x => x.Number == r.Number);
        var p = PolicyOf(s, r);
        void Live() { if (!r.IsLive) throw new Fail("invalid", $"R{r.Number} is {r.State}"); }
        void Author() { if (r.Author != me && !who.IsAdmin) throw new Fail("denied", $"Only {r.Author} (the author) or an administrator can do that"); }
        ReviewComment Comment() => r.Comments.FirstOrDefault(x => x.Id == a.Comment) ?? throw new Fail("not_found", $"R{r.Number} has no comment {a.Comment}");
        var votes = r.Reviewers;
        var comments = r.Comments;
        string? state = null;
        ulong? merged = null;
        switch (a.Action)
        {
            case "approve" or "reject":
                Live();
                if (r.IsDraft) throw new Fail("invalid", $"R{r.Number} is a draft: mark it ready first");
                if (a.Action == "approve" && p.NoSelfApproval && me == r.Author) throw new Fail("denied", "The review policy does not let authors approve their own work");
                var vi = votes.FindIndex(x => x.User == me);
                var vote = new ReviewVote(me, a.Action, a.Text, State.Now(), r.Iteration, false, vi >= 0 ? votes[vi].Role : "");
                if (vi >= 0) votes[vi] = vote; else votes.Add(vote);
                comments.Add(new ReviewComment(me, a.Text, State.Now(), null!, null, NextComment(r), Kind: a.Action, Iteration: r.Iteration));
                break;
            case "comment":
                Live();
                if (a.Text.Trim().Length == 0 && a.Suggestion is null) throw new Fail("invalid", "Write a comment");
                if (a.ReplyTo is { } to)
                {
                    var root = comments.FirstOrDefault(x => x.Id == to) ?? throw new Fail("not_found", $"R{r.Number} has no comment {to}");
                    comments.Add(new ReviewComment(me, a.Text, State.Now(), null!, null, NextComment(r), root.ReplyTo ?? root.Id, Iteration: r.Iteration));
                    break;
                }
                string? context = null;
                if (a.Suggestion is not null)
                {
                    if (a.Path is null || a.Line is not { } last || a.Side == "old") throw new Fail("invalid", "A suggestion replaces lines of the new file");
                    var lines = Diff.Lines(Encoding.UTF8.GetString(db.Get(NewBlob(s, r, a.Path) ?? throw new Fail("not_found", $"No {a.Path} under review"))));
                    var first = a.StartLine ?? last;
                    if (first < 1 || last > lines.Length || first > last) throw new Fail("invalid", $"{a.Path} has no lines {first}-{last}");
                    context = string.Concat(lines[(int)(first - 1)..(int)last]);
                }
                comments.Add(new ReviewComment(me, a.Text, State.Now(), a.Path!, a.Line, NextComment(r), null, a.StartLine, a.Side,
                    r.Iteration, Suggestion: a.Suggestion, Context: context));
                break;
            case "edit-comment" or "delete-comment":
                Live();
                var cm = Comment();
                if (cm.Kind.Length > 0) throw new Fail("invalid", "Only comments are edited or deleted");
                if (cm.User != me && !(a.Action == "delete-comment" && who.IsAdmin)) throw new Fail("denied", $"That comment is {cm.User}'s");
                if (a.Action == "edit-comment")
                {
                    if (a.Text.Trim().Length == 0) throw new Fail("invalid", "The comment is empty");
                    comments[comments.IndexOf(cm)] = cm with { Text = a.Text, EditedNs = State.Now() };
                }
                else if (comments.Any(x => x.ReplyTo == cm.Id)) throw new Fail("conflict", "That comment has replies");
                else comments.Remove(cm);
                break;
            case "resolve" or "unresolve":
                Live();
                var th = Comment();
                if (!th.IsThread) throw new Fail("invalid", "Only a thread on a line is resolved");
                comments[comments.IndexOf(th)] = th with { Resolved = a.Action == "resolve", ResolvedBy = a.Action == "resolve" ? me : "" };
                break;
            case "close":
                Live(); Author();
                state = "closed";
                Event(r, me, "closed the review");
                break;
            case "reopen":
                Author();
                if (r.State != "closed") throw new Fail("invalid", $"R{r.Number} is {r.State}, not closed");
                state = "open";
                Event(r, me, "reopened the review");
                break;
            case "ready" or "draft":
                Live(); Author();
                if (a.Action == "ready" ? !r.IsDraft : r.IsDraft) throw new Fail("invalid", $"R{r.Number} is {r.State}");
                state = a.Action == "ready" ? "open" : "draft";
                Event(r, me, a.Action == "ready" ? "marked it ready for review" : "moved it back to draft");
                break;
            case "rerequest":
                Live(); Author();
                var again = votes.Where(x => x.Vote != "pending" && (a.Text.Length == 0 || x.User == a.Text)).ToList();
                if (again.Count == 0) throw new Fail("invalid", a.Text.Length == 0 ? "Nobody has voted yet" : $"{a.Text} has not voted");
                foreach (var x in again) votes[votes.IndexOf(x)] = x with { Vote = "pending", Stale = false, TimeNs = State.Now() };
                Event(r, me, "asked " + string.Join(", ", again.Select(x => x.User)) + " to review again");
                break;
            case "add-reviewer":
                Live();
                if (!s.Users.Any(u => u.Name == a.Text)) throw new Fail("invalid", $"No user {a.Text}");
                if (a.Text == r.Author || votes.Any(x => x.User == a.Text)) throw new Fail("conflict", $"{a.Text} is already on R{r.Number}");
                votes.Add(new ReviewVote(a.Text, "pending", "", 0, r.Iteration));
                Event(r, me, $"asked {a.Text} to review");
                break;
            case "viewed" or "unviewed":
                var viewed = r.Viewed ?? [];
                viewed.RemoveAll(x => x.User == me && x.Path == a.Path);
                if (a.Action == "viewed") viewed.Add(new ReviewViewed(me, a.Path ?? "", a.Text));
                r = r with { Viewed = viewed };
                break;
            case "apply-suggestion":
                Live(); Author();
                if (!r.IsPr) throw new Fail("invalid", "A shelf's suggestion is applied to the shelf");
                var sg = Comment();
                if (sg.Applied is not null) throw new Fail("conflict", $"Applied already as @{sg.Applied}");
                var cur = s.Files(s.Branch(r.Target.Repo, r.Target.Branch)).GetValueOrDefault(sg.Path ?? "") ?? throw new Fail("not_found", $"{r.Target.Branch} has no {sg.Path}");
                var text = Apply(sg, Encoding.UTF8.GetString(db.Get(cur.Blob)));
                var data = Encoding.UTF8.GetBytes(text);
                var change = s.CommitFiles(r.Target.Repo, r.Target.Branch, me, $"Apply {sg.User}'s suggestion on {sg.Path} (R{r.Number})",
                    [(cur.Path, db.Put(data), (ulong)data.Length)], []);
                comments[comments.IndexOf(sg)] = sg with { Applied = change.Number, Resolved = true, ResolvedBy = me };
                s.Reviews[i] = r;
                r = Out(s, db, r);
                break;
            case "merge":
                Live();
                if (!r.IsPr) throw new Fail("invalid", $"R{r.Number} is not a pull request");
                if (r.IsDraft) throw new Fail("invalid", $"R{r.Number} is a draft: mark it ready first");
                var plan = Plan(s, db, r);
                if (plan.Conflicts.Count > 0) throw new Fail("conflict", $"{r.Target.Into} changed the same lines in {string.Join(", ", plan.Conflicts)}: merge it into {r.Target.Branch} first");
                if (plan.Writes.Count == 0) throw new Fail("invalid", $"Nothing of {r.Target.Branch} is left to merge into {r.Target.Into}");
                var blocking = r.Checks!.Where(x => x.Required && !x.Ok).ToList();
                if (blocking.Count > 0 && !(a.Force && who.IsAdmin))
                    throw new Fail("denied", "The review policy blocks the merge: " + string.Join("; ", blocking.Select(x => x.Text))
                        + (a.Force ? " (only an administrator can merge anyway)" : ""));
                var title = a.Title.Trim().Length > 0 ? a.Title.Trim() : a.Text.Trim().Length > 0 ? a.Text.Trim() : $"Merge {r.Target.Branch} into {r.Target.Into} (R{r.Number})";
                merged = s.CommitFiles(r.Target.Repo, r.Target.Into!, me, title, plan.Writes, [r.Target.Branch]).Number;
                state = "merged";
                Event(r, me, $"merged {r.Target.Branch} into {r.Target.Into} as @{merged}" + (blocking.Count > 0 ? " past the review policy (administrator)" : "")
                    + (r.State != "approved" ? " without approval" : ""));
                break;
            default:
                throw new Fail("invalid", $"No review action '{a.Action}'");
        }
        r = r with { State = state ?? r.State, Merged = merged ?? r.Merged, UpdatedNs = State.Now() };
        r = r with { State = Settle(s, r) };
        s.Reviews[i] = r with { Checks = null, Unresolved = 0 };
        return Out(s, db, s.Reviews[i]);
    }
}

static partial class WsCall
{
    /// <summary>Stores the pending files of a single workspace on the server as a shelf, each with the
    /// revision it was edited from; with revert, the workspace goes back to what it synced.</summary>
    static async Task<Shelf> Shelve(string root, string? description, bool revert)
    {
        var ws = Load(root);
        if (ws.Multi) throw new Fail("invalid", $"{ws.Name} maps several repositories: shelve from a single-repository workspace");
        if (ws.Conflicts.Count > 0) throw new Fail("conflict", $"Resolve {ws.Conflicts[0].Path} first");
        var pending = Pending(root, ws);
        if (pending.Count == 0) throw new Fail("invalid", "Nothing to shelve");
        var api = Api.Connect(ws.Server);
        var files = new List<SubmitFileRec>();
        foreach (var e in pending)
        {
            var data = e.State == "deleted" ? null : File.ReadAllBytes(Local(root, e.Path));
            files.Add(new SubmitFileRec(e.Path, e.State switch { "deleted" => "delete", "added" => "add", _ => "edit" },
                data is null ? "" : await api.Upload(data), (ulong)(data?.Length ?? 0), e.Rev));
        }
        var shelf = await api.Send<Shelf>("api/v1/shelves", new Req(Repo: ws.Maps[0].Repo, Branch: ws.Maps[0].Branch, Description: description, Files: files));
        if (revert) await Revert(root, [.. pending.Select(e => e.Path)]);
        return shelf;
    }

    /// <summary>Writes a shelf's files into a single workspace of its repository. A file the workspace has at
    /// a newer revision than the shelf was made on is merged three ways; what clashes is left as a conflict.</summary>
    static async Task<List<string>> Unshelve(string root, ulong number)
    {
        var ws = Load(root);
        if (ws.Multi) throw new Fail("invalid", $"{ws.Name} maps several repositories: unshelve into a single-repository workspace");
        var m = ws.Maps[0];
        var api = Api.Connect(ws.Server);
        var shelf = (await api.Client.Shelves(m.Repo, null)).FirstOrDefault(x => x.Number == number)
            ?? throw new Fail("not_found", $"No shelf S{number} in {m.Repo}");
        var pending = Pending(root, ws).Select(e => e.Path).ToHashSet();
        if (shelf.Files.FirstOrDefault(f => pending.Contains(f.Path)) is { } busy)
            throw new Fail("conflict", $"{busy.Path} has pending edits in {ws.Name}: submit or revert it first");
        var tracked = Tracked(ws);
        var written = new List<string>();
        foreach (var f in shelf.Files)
        {
            var theirs = f.Action == "delete" ? null : await api.Client.Blob(f.Blob);
            if (tracked.TryGetValue(f.Path, out var t) && f.Base is { } at && t.F.Change != at && theirs is not null && !Diff.Binary(theirs))
            {
                var was = (await api.Client.Manifest(shelf.Repo, shelf.Branch, at)).Files.FirstOrDefault(x => x.Path == f.Path);
                var ours = File.ReadAllBytes(Local(root, f.Path));
                var (text, conflict) = Diff.Merge(was is null ? "" : Encoding.UTF8.GetString(await api.Client.Blob(was.Blob)),
                    Encoding.UTF8.GetString(ours), Encoding.UTF8.GetString(theirs), $"S{number}");
                theirs = Encoding.UTF8.GetBytes(text);
                if (conflict)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Keep(root, f.Path))!);
                    File.WriteAllBytes(Keep(root, f.Path), ours);
                    ws.Conflicts.Add(new ConflictInfo(f.Path, "content", $"S{number}"));
                }
            }
            WriteFile(root, f.Path, theirs);
            if (theirs is not null && !tracked.ContainsKey(f.Path) && !ws.Added.Contains(f.Path)) ws.Added.Add(f.Path);
            written.Add(f.Path);
        }
        Save(root, ws);
        return written;
    }
}
