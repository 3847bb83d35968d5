// Stand-in for what the EvviLix server and the `evvilix` executable do for coding-agent chats, written
// from the client's calls: `ws-call thread-checkout` (AgentClient.CheckoutThread: a thread branch
// threads/<id> off the workspace's branch at the change it has synced, checked out in
// <root>/.evvilix/threads/<id>), `evvilix mcp` (the MCP stdio server the agents are given: the tools the
// prompts name, show_item and item_attachment), and the server's file-summary queue
// (file-summaries/claim|finish: every submitted file change waits for an agent's one-line summary,
// leased for ten minutes, then shown with the change's diff).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvviLix.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace EvviLix.Stub;

sealed record ThreadReq(string? Root = null, string? Id = null);
sealed record SummaryDone(string? Lease = null, string? Agent = null, string? Summary = null);
sealed record FileSummaryRec(string Repo, ulong Change, string Path, string Agent, string Summary);
sealed record LeaseRec(string Lease, string Repo, ulong Change, string Path, long ExpiresNs);

sealed partial class State
{
    public List<FileSummaryRec> FileSummaries { get; set; } = [];
    public List<LeaseRec> SummaryLeases { get; set; } = [];

    /// <summary>The agent's summary of one file of a change, if it has one.</summary>
    public string? FileSummary(ulong change, string path) =>
        FileSummaries.FirstOrDefault(f => f.Change == change && f.Path == path)?.Summary;
}

static partial class Server
{
    const long LeaseNs = 10L * 60 * 1_000_000_000;

    static void MapAgents(RouteGroupBuilder v, Store db)
    {
        // The oldest file change of the repository with neither a summary nor a live lease, leased to the caller.
        v.MapPost("file-summaries/claim", (string repo) =>
        {
            var (lease, n, file) = db.Write(s =>
            {
                s.Repo(repo);
                s.SummaryLeases.RemoveAll(l => l.ExpiresNs < State.Now());
                var next = s.Changes.Where(c => c.Change.Repo == repo).SelectMany(c => c.Files.Select(f => (c.Change.Number, F: f)))
                    .FirstOrDefault(x => s.FileSummary(x.Number, x.F.Path) is null
                        && !s.SummaryLeases.Any(l => l.Change == x.Number && l.Path == x.F.Path));
                if (next.F is null) return ((string?)null, 0UL, (FileRev?)null);
                var id = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                s.SummaryLeases.Add(new LeaseRec(id, repo, next.Number, next.F.Path, State.Now() + LeaseNs));
                return (id, next.Number, next.F);
            });
            // Written here: Results.Json with the client's options fails, and a plain null is not written as JSON.
            if (lease is null) return Results.Content("null", "application/json");
            var before = db.Read(s =>
            {
                var c = s.Change(n);
                return s.Files(s.Branch(c.Change.Repo, c.Change.Branch), n - 1).GetValueOrDefault(file!.Path)?.Blob;
            });
            var now = file!.Action == "delete" ? null : file.Blob;
            var claimed = new SummaryLease(lease, n, Diff.File(file.Path, file.Action, before, db.Get(before), now, db.Get(now)));
            return Results.Content(JsonSerializer.Serialize(claimed, Json.Options), "application/json");
        });
        v.MapPost("file-summaries/finish", (string repo, SummaryDone b) => db.Write(s =>
        {
            var lease = s.SummaryLeases.FirstOrDefault(l => l.Lease == b.Lease && l.Repo == repo && l.ExpiresNs >= State.Now())
                ?? throw new Fail("not_found", "No such lease: it expired or was finished");
            if (string.IsNullOrWhiteSpace(b.Summary)) throw new Fail("invalid", "The summary is empty");
            s.SummaryLeases.Remove(lease);
            s.FileSummaries.Add(new FileSummaryRec(repo, lease.Change, lease.Path, b.Agent ?? "", b.Summary.Trim()));
            return true;
        }));
    }
}

static partial class WsCall
{
    /// <summary>The chat's thread: branch threads/ID from the workspace's branch at its synced change (made once),
    /// and a checkout of it of its own under the workspace's state folder (kept, so a chat's later turns reuse it).</summary>
    static async Task<ThreadCheckout> ThreadCheckout(string root, string? id)
    {
        if (id is not { Length: > 0 } || !id.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_' or '.') || id.StartsWith('.'))
            throw new Fail("invalid", $"Bad thread name '{id}'");
        var ws = Load(root);
        if (ws.Multi) throw new Fail("invalid", $"{ws.Name} maps several repositories: agent threads need a single-repository workspace");
        var m = ws.Maps[0];
        if (m.Pin is not null) throw new Fail("invalid", $"{ws.Name} is pinned at @{m.Pin}: read-only");
        var api = Api.Connect(ws.Server);
        var name = "threads/" + id;
        var branch = (await api.Client.Branches(m.Repo)).FirstOrDefault(b => b.Name == name)
            ?? await api.Client.BranchCreate(m.Repo, name, "thread", m.Branch, m.Synced ?? 0);
        var dir = Path.Combine(root, Brand.StateDirName, "threads", id);
        if (!File.Exists(DbPath(dir)))
        {
            var thread = new Ws { Server = ws.Server, Name = ws.Name + " · " + id };
            var t = AddMap(thread, new WsMapping(m.Repo, "", name), "");
            var to = await api.Client.Manifest(m.Repo, name);
            Directory.CreateDirectory(dir);
            await Apply(api, dir, t, to, Plan(dir, t, to));
            Save(dir, thread);
        }
        return new ThreadCheckout(dir, name, branch.ParentName ?? m.Branch, branch.BaseChange);
    }
}

static partial class WsCall
{
    /// <summary>What an agent runs in its shell in a thread checkout (the prompts name them): `status`, `merge BRANCH`,
    /// `resolve` (lists the conflicts) or `resolve --merged|--ours|--theirs PATH`, `submit -m TEXT`, in the workspace
    /// holding the current folder (a thread checkout holds its own). Exit 3 when a merge leaves conflicts.</summary>
    public static async Task<int> AgentCli(string[] a, bool json)
    {
        var root = Here();
        var (result, text, code) = a switch
        {
            ["status"] => Status(root) is var st
                ? ((object)st, $"{st.Repo} ▸ {st.Branch} @{st.SyncedChange}" + string.Concat(st.Files.Select(f => $"\n{f.State,-10} {f.Path}"))
                    + string.Concat(st.Conflicts.Select(c => $"\nconflict   {c.Path} ({c.Source})")), 0) : default,
            ["merge", var source] => await Merge(root, source) is var m && JsonSerializer.SerializeToElement(m, Json.Options) is var e
                ? (m, $"Merged {source}: " + string.Join(", ", new[] { "updated", "merged", "conflicts" }.Select(k =>
                    $"{k} {string.Join(" ", e.GetProperty(k).EnumerateArray().Select(x => x.GetString()))}".Trim())),
                    e.GetProperty("conflicts").GetArrayLength() > 0 ? 3 : 0) : default,
            ["resolve"] => Load(root).Conflicts is var cs ? ((object)cs, string.Join("\n", cs.Select(c => c.Path)), 0) : default,
            ["resolve", var mode, var path] when mode is "--merged" or "--ours" or "--theirs"
                => (await Resolve(root, Store.CleanPath(path), mode[2..]), $"Resolved {path} ({mode[2..]})", 0),
            ["submit", "-m", var description] => await Submit(root, description, null) is var c
                ? ((object)c, $"Submitted @{c.Number} on {c.Branch}: {c.Description}", 0) : default,
            _ => throw new Fail("invalid", "usage: evvilix status | merge BRANCH | resolve [--merged|--ours|--theirs PATH] | submit -m TEXT"),
        };
        Console.WriteLine(json ? JsonSerializer.Serialize(result, Json.Options) : text);
        return code;
    }
}

/// <summary>`evvilix mcp`: the Model Context Protocol over standard input and output (JSON-RPC 2.0, a message a
/// line), signed in from EVVILIX_SESSION_SERVER and EVVILIX_SESSION_TICKET_FILE as the operator.</summary>
static class Mcp
{
    static object Tool(string name, string description, params (string Name, string Type, string About)[] args) => new
    {
        name, description,
        inputSchema = new
        {
            type = "object",
            properties = args.ToDictionary(a => a.Name, a => (object)new { type = a.Type, description = a.About }),
            required = args.Select(a => a.Name).ToArray(),
        },
    };

    static readonly object[] Tools =
    [
        Tool("show_item", "An issue (work item) in full: fields, description, comments, linked changes and its attachments.",
            ("number", "integer", "The issue number, as in #12")),
        Tool("item_attachment", "One attachment of an issue: images come back as images, text as text, anything else described.",
            ("number", "integer", "The issue number"), ("id", "integer", "The attachment id, as in attachment:3")),
    ];

    public static async Task<int> Run()
    {
        Api? api = null;
        while (await Console.In.ReadLineAsync() is { } line)
        {
            if (line.Trim().Length == 0) continue;
            JsonNode? msg;
            try { msg = JsonNode.Parse(line); }
            catch (JsonException) { Send(new { jsonrpc = "2.0", id = (object?)null, error = new { code = -32700, message = "Parse error" } }); continue; }
            var id = msg?["id"]?.DeepClone();
            var method = msg?["method"]?.GetValue<string>();
            if (id is null || method is null) continue;   // notifications (initialized, cancelled) and stray responses
            object? result = null;
            object? error = null;
            try
            {
                result = method switch
                {
                    "initialize" => new
                    {
                        protocolVersion = msg!["params"]?["protocolVersion"]?.GetValue<string>() ?? "2025-06-18",
                        capabilities = new { tools = new { } },
                        serverInfo = new { name = "evvilix", version = "0.1.0-stand-in" },
                    },
                    "ping" => new { },
                    "tools/list" => new { tools = Tools },
                    "tools/call" => await Call(api ??= Api.Connect(null), msg!["params"]?["name"]?.GetValue<string>(), msg["params"]?["arguments"]),
                    _ => throw new MissingMethodException(method),
                };
            }
            catch (MissingMethodException) { error = new { code = -32601, message = "Method not found: " + method }; }
            catch (Exception e) when (e is Fail or EvviLixException)
            {
                // A tool that fails reports it as its result, so the agent can read why.
                result = new { content = new[] { new { type = "text", text = "evvilix: " + e.Message } }, isError = true };
            }
            Send(error is null ? new { jsonrpc = "2.0", id, result } : new { jsonrpc = "2.0", id, error });
        }
        return 0;
    }

    static void Send(object message)
    {
        // MCP's own names (protocolVersion, inputSchema, isError) as written, not the client's snake_case.
        Console.Out.WriteLine(JsonSerializer.Serialize(message));
        Console.Out.Flush();
    }

    static ulong Number(JsonNode? args, string name) =>
        args?[name] is JsonValue v && (v.TryGetValue<ulong>(out var n) || ulong.TryParse(v.ToString().TrimStart('#'), out n))
            ? n : throw new Fail("invalid", $"{name} is required: a number");

    static async Task<object> Call(Api api, string? tool, JsonNode? args)
    {
        switch (tool)
        {
            case "show_item":
            {
                var item = await api.Client.Item(Number(args, "number"));
                var text = new StringBuilder();
                text.Append($"#{item.Number} {item.Title}\nKind: {item.Kind} · State: {item.State}")
                    .Append(item.Severity.Length > 0 ? " · Severity: " + item.Severity : "")
                    .Append(item.Assignee.Length > 0 ? " · Assignee: " + item.Assignee : "")
                    .Append(item.Scope.Length > 0 ? " · Repository: " + item.Scope : "")
                    .Append(item.Labels.Count > 0 ? " · Labels: " + string.Join(", ", item.Labels) : "")
                    .Append($"\nFiled by {item.CreatedBy}\n\n")
                    .Append(item.Body.Trim().Length > 0 ? item.Body.Trim() : "(no description)").Append('\n');
                if (item.Changes.Count > 0) text.Append("\nLinked changes: ").Append(string.Join(", ", item.Changes.Select(c => "@" + c))).Append('\n');
                if (item.Attachments is { Count: > 0 } files)
                    text.Append("\nAttachments (read with item_attachment):\n")
                        .Append(string.Join("\n", files.Select(a => $"- attachment:{a.Id} {a.Name} ({a.Type}, {a.Size} bytes)"))).Append('\n');
                foreach (var c in item.Comments) text.Append($"\nComment by {c.User}: {c.Text.Trim()}\n");
                return new { content = new[] { new { type = "text", text = text.ToString() } } };
            }
            case "item_attachment":
            {
                var (n, at) = (Number(args, "number"), Number(args, "id"));
                var meta = (await api.Client.Item(n)).Attachments?.FirstOrDefault(a => a.Id == at)
                    ?? throw new Fail("not_found", $"Issue #{n} has no attachment {at}");
                var data = await api.Client.ItemAttachmentBytes(n, at);
                object part = meta.Type.StartsWith("image/", StringComparison.Ordinal)
                    ? new { type = "image", data = Convert.ToBase64String(data), mimeType = meta.Type }
                    : meta.Type.StartsWith("text/", StringComparison.Ordinal) || meta.Type is "application/json"
                        ? new { type = "text", text = Encoding.UTF8.GetString(data) }
                        : new { type = "text", text = $"{meta.Name}: {meta.Type}, {data.Length} bytes (not text or an image)" };
                return new { content = new[] { part } };
            }
            default:
                throw new Fail("not_found", $"No tool {tool}");
        }
    }
}
