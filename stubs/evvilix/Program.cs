// Stand-in for the `evvilix` executable (and, through `serve`, the EvviLix server), written from the
// client's calls. Commands:
//   evvilix server init --root R --user NAME --password PW   new server root (nothing in the app calls
//                                                            this; the UI only names it)
//   evvilix serve --root R [--listen HOST:PORT]               HTTPS api/v1 + LAN discovery on that port
//                                                            (default 127.0.0.1:7878)
//   evvilix ws-call METHOD PATH                               AgentClient: JSON body on stdin, JSON out
//   evvilix --json tool list | tool set diff|merge|both P      ExternalTools.Report, Set; tool diff, diff --tool,
//   evvilix --json resolve --tool -- PATH                     resolve --tool: the diff and merge programs (Tools.cs)
//   evvilix [--json] workspace list                           DevMode: [{what: "name · repo@branch,…", root}]
//   evvilix [--server URL] workspace create ROOT --repo R --branch B [--name N]
//   evvilix sync [@N]                                         the workspace holding the current folder
//   evvilix mcp                                               MCP stdio server for coding agents (Agents.cs)
//   evvilix status | merge B | resolve [--merged P] | submit -m T   an agent's shell in a thread checkout (Agents.cs)
using EvviLix.Stub;

var a = args.Where(x => x != "--json").ToArray();
var json = args.Contains("--json");
string Opt(string name, string? fallback = null) => Array.IndexOf(a, name) is var i and >= 0 && i + 1 < a.Length ? a[i + 1]
    : fallback ?? throw new Fail("invalid", $"{name} is required");
try
{
    var server = Opt("--server", "");
    return (server.Length > 0 ? [.. a[..Array.IndexOf(a, "--server")], .. a[(Array.IndexOf(a, "--server") + 2)..]] : a) switch
    {
        ["workspace", "list"] => WsCall.ListCli(json),
        ["workspace", "create", var root, ..] => await WsCall.CreateCli(root, server, Opt("--repo"), Opt("--branch", "main"), Opt("--name", "")),
        ["sync", ..] => await WsCall.SyncCli(a.Skip(1).FirstOrDefault(), json),
        ["server", "init", ..] => Server.Init(Opt("--root"), Opt("--user"), Opt("--password")),
        ["serve", ..] => await Server.Serve(Opt("--root"), Opt("--listen", "127.0.0.1:7878")),
        ["ws-call", var method, var path] => await WsCall.Run(method, path),
        ["tool", "list"] => Tools.List(),
        ["tool", "set", var kind, var preset, ..] => Tools.Set(kind, preset, Opt("--path", ""), a.FirstOrDefault(x => x.StartsWith("--args="))?[7..]),
        ["tool", "diff", var left, var right, ..] => await Tools.DiffFiles(left, right, Opt("--left-title", left), Opt("--right-title", right)),
        ["diff", "--tool", "--", var path] => await WsCall.DiffTool(path),
        ["resolve", "--tool", "--", var path] => await WsCall.ResolveTool(path, json),
        ["mcp"] => await Mcp.Run(),
        ["status"] or ["merge", _] or ["resolve", ..] or ["submit", "-m", _] => await WsCall.AgentCli(a, json),
        _ => throw new Fail("invalid", "usage: evvilix server init --root R --user NAME --password PW | serve --root R --listen HOST:PORT"
            + " | ws-call METHOD PATH | --json tool list | workspace list | workspace create ROOT --repo R --branch B | sync @N"),
    };
}
catch (Exception e)
{
    Console.Error.WriteLine("evvilix: " + e.Message);
    return e is Fail { Kind: "conflict" } ? 3 : 1;
}
