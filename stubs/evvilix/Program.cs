// Stand-in for the `evvilix` executable (and, through `serve`, the EvviLix server), written from the
// client's calls. Commands:
//   evvilix server init --root R --user NAME --password PW   new server root (nothing in the app calls
//                                                            this; the UI only names it)
//   evvilix serve --root R [--listen HOST:PORT]               HTTPS api/v1 + LAN discovery on that port
//                                                            (default 127.0.0.1:7878)
//   evvilix ws-call METHOD PATH                               AgentClient: JSON body on stdin, JSON out
//   evvilix --json tool list                                  ExternalTools.Report
using EvviLix.Stub;

var a = args.Where(x => x != "--json").ToArray();
string Opt(string name, string? fallback = null) => Array.IndexOf(a, name) is var i and >= 0 && i + 1 < a.Length ? a[i + 1]
    : fallback ?? throw new Fail("invalid", $"{name} is required");
try
{
    return a switch
    {
        ["server", "init", ..] => Server.Init(Opt("--root"), Opt("--user"), Opt("--password")),
        ["serve", ..] => await Server.Serve(Opt("--root"), Opt("--listen", "127.0.0.1:7878")),
        ["ws-call", var method, var path] => await WsCall.Run(method, path),
        ["tool", "list"] => Tools.List(),
        _ => throw new Fail("invalid", "usage: evvilix server init --root R --user NAME --password PW | serve --root R --listen HOST:PORT"
            + " | ws-call METHOD PATH | --json tool list"),
    };
}
catch (Exception e)
{
    Console.Error.WriteLine("evvilix: " + e.Message);
    return e is Fail { Kind: "conflict" } ? 3 : 1;
}
