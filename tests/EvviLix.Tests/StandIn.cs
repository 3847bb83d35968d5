using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using EvviLix.Client;

namespace EvviLix.Tests;

/// <summary>The stand-in server (stubs/evvilix) on a free loopback port with a fresh root; "stop" on dispose.</summary>
public sealed class StandIn : IDisposable
{
    public static string Exe => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "evvilix.exe" : "evvilix");
    public const string User = "ann", Password = "s3cret";
    readonly Process serve;
    public string Root { get; }
    public int Port { get; }
    public string Url => $"https://127.0.0.1:{Port}";

    public StandIn(int port = 0, string? root = null)
    {
        Root = root ?? Directory.CreateTempSubdirectory("evvilix-srv").FullName;
        if (!File.Exists(Path.Combine(Root, "evvilix.db")))
            Run("server", "init", "--root", Root, "--user", User, "--password", Password).WaitForExit();
        Port = port > 0 ? port : FreePort();
        serve = Run("serve", "--root", Root, "--listen", $"127.0.0.1:{Port}");
        for (var i = 0; i < 100; i++)
        {
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, Port); return; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("the stand-in did not start: " + serve.StandardError.ReadToEnd());
    }

    /// <summary>Signs in as the Connect window does: trust on first use, then hello and login; <paramref name="through"/>
    /// may wrap the connection.</summary>
    public async Task<(ServerClient Server, Hello Hello)> SignIn(string user = User, string password = Password,
        Func<HttpMessageHandler, HttpMessageHandler>? through = null)
    {
        var trust = new ServerTrust(new Uri(Url));
        var server = new ServerClient(Url, through is null ? trust.Handler() : through(trust.Handler()));
        Hello hello;
        using (await HoldPins())
        {
            // A first contact, or a pin left by an earlier server on this port: trusted, as the Connect window asks.
            try { hello = await server.Hello(); }
            catch (EvviLixException) when (trust.Presented is not null)
            {
                trust.Remember(trust.Presented);
                hello = await server.Hello();
            }
        }
        await server.Login(user, password);
        return (server, hello);
    }

    static readonly SemaphoreSlim pins = new(1, 1);

    /// <summary>The run's one profile has one trusted-servers.json. A test holds this while it reads or rewrites the
    /// pins there, so that two rewrites do not lose a pin and no read finds the file half written.</summary>
    public static async Task<IDisposable> HoldPins()
    {
        await pins.WaitAsync();
        return new Held();
    }

    sealed class Held : IDisposable { public void Dispose() => pins.Release(); }

    static readonly HashSet<int> given = [];

    /// <summary>A free port, never one given before in this run: the profile's workspaces, pins and tabs name a server
    /// by its address, and an earlier test's would show in this one's.</summary>
    internal static int FreePort()
    {
        while (true)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            lock (given) if (given.Add(port)) return port;
        }
    }

    static Process Run(params string[] args)
    {
        var psi = new ProcessStartInfo(Exe) { RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    public void Dispose()
    {
        try { serve.StandardInput.WriteLine("stop"); serve.StandardInput.Flush(); } catch (IOException) { }
        if (!serve.WaitForExit(10_000)) serve.Kill(true);
    }
}
