using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace EvviLix.Client;

/// <summary>Whether the operator's own machine runs an EvviLix server, and how.</summary>
public sealed record LocalServer(bool Running, string How, int? Pid, string Root, string Listen, string Log);

/// <summary>Supervises a local <c>evvilix serve</c> for the desktop tray.</summary>
public static class LocalServerControl
{
    public const string PipeName = "evvilix-server-tray";
    public const string SystemdUnit = "/etc/systemd/system/evvilix.service";
    public const string PackagedUnit = "/usr/lib/systemd/system/evvilix.service";
    public const string DbFile = "evvilix.db";

    /// <summary>Did the desktop installer set up <c>systemctl start evvilix</c>?</summary>
    public static bool HasSystemdService =>
        OperatingSystem.IsLinux() && (File.Exists(SystemdUnit) || File.Exists(PackagedUnit));

    /// <summary>Can we open the configured listen address on this machine?</summary>
    public static bool Listening(string listen)
    {
        var (host, port) = Split(listen);
        // Wildcard bind addresses cannot be dialled, so a server bound to all interfaces is probed
        // on loopback instead.
        if (host is "0.0.0.0" or "" or "[::]" or "::") host = "127.0.0.1";
        try
        {
            using var c = new TcpClient();
            // The probe gives up after 400 ms. A refused connection throws out of Wait and is
            // caught below as not listening.
            return c.ConnectAsync(host, port).Wait(400) && c.Connected;
        }
        catch
        {
            return false;
        }
    }

    public static (string Host, int Port) Split(string listen)
    {
        // The last colon is used so a bracketed IPv6 address keeps its inner colons. "[::1]:9000"
        // gives ("::1", 9000). A missing or non-numeric port falls back to 7878.
        var at = listen.LastIndexOf(':');
        return at < 0
            ? (listen, 7878)
            : (listen[..at].Trim('[', ']'), int.TryParse(listen[(at + 1)..], out var p) ? p : 7878);
    }

    // Only the end of the log is read, so a burst of chatter must not balloon the response.
    private const int TailCap = 64 * 1024;

    /// <summary>The last <c>lines</c> of the server's own log, pure file io.</summary>
    public static string LogTail(string root, int lines = 20)
    {
        try
        {
            var path = Path.Combine(root, "serve.log");
            if (!File.Exists(path)) return "";
            // Sharing read, write and delete keeps this reader from blocking the server's own
            // writer.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the last 64 KB is read. A 100 KB log is read from byte 36864, so its first line
            // may be partial.
            if (file.Length > TailCap) file.Seek(-TailCap, SeekOrigin.End);
            var text = new StreamReader(file).ReadToEnd();
            return string.Join("\n", text.Replace("\r\n", "\n").TrimEnd().Split('\n').TakeLast(lines));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Ask the tray for its server, or null when no tray is running.</summary>
    public static async Task<LocalServer?> AskTray(string command, int timeoutMs = 400)
    {
        // The tray pipe is only tried on Windows and macOS. Elsewhere this always returns null.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS()) return null;
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await pipe.ConnectAsync(timeoutMs);
            // UTF-8 without a BOM, so the first line the tray reads starts with the command
            // itself.
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            var reader = new StreamReader(pipe, Encoding.UTF8);
            await writer.WriteLineAsync(command);
            // Connecting is bounded by timeoutMs. The reply gets up to 30 s, because a start
            // command waits on the server.
            var reply = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));
            if (reply is null) return null;
            // A reply of "error" plus a tab carries a message. reply[6..] is the text after that
            // tab.
            if (reply.StartsWith("error\t")) throw new EvviLixException("conflict", reply[6..]);
            return JsonSerializer.Deserialize<LocalServer>(reply, Json.Options);
        }
        catch (EvviLixException)
        {
            throw; // the pipe is there and the tray gave a verdict
        }
        catch
        {
            return null; // no tray (or a stale pipe): fall through
        }
    }

    /// <summary>What is running for this client.</summary>
    public static async Task<LocalServer> State(string root, string listen)
    {
        var viaTray = await AskTray("state");
        // A stopped tray answer is kept only if it describes this root. Otherwise the port probe
        // decides.
        if (viaTray is not null && (viaTray.Running || SameRoot(viaTray.Root, root))) return viaTray;
        var running = !string.IsNullOrEmpty(listen) && Listening(listen);
        // Under systemd the service manager holds the output, so the log comes from the journal
        // rather than serve.log.
        return HasSystemdService
            ? new LocalServer(running, "systemd", null, root, listen, Journal())
            : new LocalServer(running, "", null, root, listen, LogTail(root));
    }

    /// <summary>
    /// Windows paths compare case-insensitively. Trailing separators are ignored, so "/srv/x/"
    /// matches "/srv/x".
    /// </summary>
    private static bool SameRoot(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    private static string Journal()
    {
        try
        {
            using var c = Process.Start(EvviLixExe.Psi("journalctl", ["-u", "evvilix", "-n", "20",
                "--no-pager", "-o", "short-iso"])!)!;
            // Closing stdin keeps the child from waiting for input. Stdout is drained before
            // waiting for exit.
            c.StandardInput.Close();
            var text = c.StandardOutput.ReadToEnd();
            c.WaitForExit(3000);
            return text.TrimEnd();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// One lock for every pump, so stdout and stderr lines are written whole and never interleave.
    /// </summary>
    private static readonly object LogLock = new();

    /// <summary>Copy a child's output into serve.log line by line.</summary>
    public static void Pump(StreamReader from, Stream log)
    {
        // Runs in the background until the reader reaches end of stream. Read or write errors end
        // the copy silently.
        _ = Task.Run(async () =>
        {
            try
            {
                while (await from.ReadLineAsync() is { } line)
                {
                    var bytes = Encoding.UTF8.GetBytes(line + Environment.NewLine);
                    lock (LogLock)
                    {
                        log.Write(bytes);
                        log.Flush();
                    }
                }
            }
            catch { }
        });
    }

    public static async Task WaitListening(string listen, int ms)
    {
        // Polls every 150 ms. Each probe can itself take up to 400 ms, so the real wait can exceed
        // ms. It returns without error on timeout, and callers check state afterwards.
        for (var t = 0; t < ms; t += 150)
        {
            if (Listening(listen)) return;
            await Task.Delay(150);
        }
    }

    /// <summary>
    /// Start EvviLix's own server if nothing is serving the database. Prefers, in order: asking
    /// the tray; the installer's systemd unit (nothing for us to supervise); the app-bundled tray
    /// binary run headless; and finally the CLI.
    /// </summary>
    public static async Task<LocalServer> Start(string root, string listen)
    {
        if (string.IsNullOrWhiteSpace(root)) throw new EvviLixException("invalid", "Choose the server folder");
        listen = string.IsNullOrWhiteSpace(listen) ? "127.0.0.1:7878" : listen.Trim();
        if (Listening(listen))
            throw new EvviLixException("conflict", $"Something is already listening on {listen}");
        // Never mint a fresh database just because the folder is empty.
        if (!File.Exists(Path.Combine(root, DbFile)))
            throw new EvviLixException("not_found",
                $"No EvviLix server in {root} (create one with `evvilix server init`)");

        // Non-null only when a tray answered. A tray error reply throws instead of falling
        // through.
        if (await AskTray($"start\t{root}\t{listen}") is { } viaTray) return viaTray;

        // The desktop installer registered the data service; the manager owns the process and the
        // log, so the app only asks it to start and watches the port come up.
        if (HasSystemdService)
        {
            // Run returns output text, not an exit code. Success is judged only by the port coming
            // up.
            var startError = Run("systemctl", ["start", "evvilix"]);
            await WaitListening(listen, 10000);
            var state = await State(root, listen);
            if (!state.Running)
                throw new EvviLixException("forbidden", "systemctl start evvilix did not start it"
                    + (startError.Length > 0 ? $": {startError}" : "") + ". Run: sudo systemctl start evvilix");
            return state;
        }

        // Windows and macOS both ship a tray that can run headless.
        if ((OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()) && TrayExe() is { } tray)
        {
            var startInfo = new ProcessStartInfo(tray) { UseShellExecute = false };
            foreach (var a in new[] { "--server-tray", "--root", root, "--listen", listen, "--start" })
                startInfo.ArgumentList.Add(a);
            Process.Start(startInfo);
            await WaitListening(listen, 15000);
            // The freshly launched tray gets a longer pipe timeout before the plain port-based
            // state is used.
            return await AskTray("state", 2000) ?? await State(root, listen);
        }

        // Finally the CLI serving EvviLix's own database, output to the file.
        var cli = EvviLixExe.Find()
            ?? throw new EvviLixException("not_found", "evvilix executable not found beside the app");
        // This stream is left open for the pumps to write into for the life of the child.
        var log = new FileStream(Path.Combine(root, "serve.log"), FileMode.Append, FileAccess.Write,
            FileShare.ReadWrite | FileShare.Delete);
        var p = Process.Start(EvviLixExe.Psi(cli, ["serve", "--root", root, "--listen", listen]))!;
        p.StandardInput.Close();
        Pump(p.StandardOutput, log);
        Pump(p.StandardError, log);
        await WaitListening(listen, 10000);
        // Pid stays null if the CLI has already exited.
        return (await State(root, listen)) with { How = "process", Pid = p.HasExited ? null : p.Id };
    }

    public static string? TrayExe()
    {
        var name = OperatingSystem.IsWindows() ? "EvviLixDesktop.exe" : "EvviLixDesktop";
        var self = Environment.ProcessPath;
        // When this process is itself the tray binary, it relaunches itself headless.
        if (self is not null && Path.GetFileName(self).Equals(name, StringComparison.OrdinalIgnoreCase)) return self;
        var beside = Path.Combine(AppContext.BaseDirectory, name);
        if (File.Exists(beside)) return beside;
        var cli = EvviLixExe.Find();
        var sibling = cli is null ? null : Path.Combine(Path.GetDirectoryName(cli)!, name);
        return sibling is not null && File.Exists(sibling) ? sibling : null;
    }

    private static string Run(string exe, string[] args)
    {
        try
        {
            using var p = Process.Start(EvviLixExe.Psi(exe, args))!;
            p.StandardInput.Close();
            var both = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(15000);
            return both.Trim();
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}

/// <summary>
/// Runs a local server process for the tray and relaunches it when it exits asking for a restart.
/// </summary>
public sealed class ServerSupervisor(string root, string listen)
{
    /// <summary>Exit code the server process uses to ask its supervisor for a restart.</summary>
    public const int RestartExit = 75;

    /// <summary>Guards the child process, its phase, and the retarget pair.</summary>
    private readonly object gate = new();
    private Process? child;
    private bool stopping;
    private FileStream? log;

    public string Phase { get; private set; } = "stopped";
    public string Root { get; private set; } = root;
    public string Listen { get; private set; } = string.IsNullOrWhiteSpace(listen) ? "127.0.0.1:7878" : listen;
    public string LastError { get; private set; } = "";
    public DateTime? Since { get; private set; }
    public int? Pid => child is { HasExited: false } c ? c.Id : null;
    public event Action? Changed;

    public bool Owns => child is { HasExited: false };

    /// <summary>
    /// Running if the owned child reached "running", or if nothing is owned but the port answers.
    /// </summary>
    public LocalServer Snapshot() => new(Phase == "running" || (!Owns && LocalServerControl.Listening(Listen)),
        Owns ? "tray" : "", Pid, Root, Listen, LocalServerControl.LogTail(Root));

    /// <summary>Point at another server to start next time. Refused while one is running.</summary>
    public void Retarget(string root, string listen)
    {
        lock (gate)
        {
            if (Owns) throw new EvviLixException("conflict", $"The tray already runs the server in {Root}; stop it first");
            // The open log belongs to the old root. Dropping it makes the next Start open
            // serve.log in the new folder.
            if (root != Root)
            {
                log?.Dispose();
                log = null;
            }
            Root = root;
            // A blank listen keeps the previous address.
            Listen = string.IsNullOrWhiteSpace(listen) ? Listen : listen;
        }
    }

    public async Task Start(bool restarted = false)
    {
        Process p;
        lock (gate)
        {
            // Starting while a child is alive does nothing.
            if (Owns) return;
            // Starting a server that is already up would mean two writers on one database.
            if (!restarted && LocalServerControl.Listening(Listen))
                throw new EvviLixException("conflict", $"Something is already listening on {Listen}");
            // On a relaunch the port check above is skipped, so the exiting process's socket does
            // not block it.
            if (!File.Exists(Path.Combine(Root, "evvilix.db")))
                throw new EvviLixException("not_found", $"No EvviLix server in {Root}");
            var exe = EvviLixExe.Find()
                ?? throw new EvviLixException("not_found", "evvilix executable not found beside the app");
            log ??= new FileStream(Path.Combine(Root, "serve.log"), FileMode.Append, FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete);
            var startInfo = EvviLixExe.Psi(exe, ["serve", "--root", Root, "--listen", Listen]);
            // Tells the server a supervisor is there to relaunch it.
            startInfo.Environment["EVVILIX_SUPERVISOR"] = "tray";
            if (restarted) startInfo.Environment["EVVILIX_RESTARTED"] = "1";
            // EnableRaisingEvents is required for Exited to fire.
            p = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            p.Exited += (_, _) => OnExit(p);
            p.Start();
            LocalServerControl.Pump(p.StandardOutput, log);
            LocalServerControl.Pump(p.StandardError, log);
            // OnExit takes the same lock. An exit that fires right after Start waits here until
            // child is assigned, so it is not dropped as stale.
            child = p;
            stopping = false;
            LastError = "";
            Phase = "starting";
        }
        // Handlers run outside the lock, so they may call back into this object.
        Changed?.Invoke();
        await LocalServerControl.WaitListening(Listen, 15000);
        lock (gate)
        {
            // If the child died during the wait, OnExit has already set the phase, so it is left
            // alone.
            if (child is { HasExited: false } c)
            {
                // After 15 s without the port, the phase stays "starting".
                Phase = LocalServerControl.Listening(Listen) ? "running" : "starting";
                Since = DateTime.Now;
            }
        }
        Changed?.Invoke();
    }

    private void OnExit(Process p)
    {
        int code;
        // An unreadable exit code counts as -1, which maps to "failed".
        try { code = p.ExitCode; } catch { code = -1; }
        bool relaunch;
        lock (gate)
        {
            // An exit from a child that has since been replaced is ignored.
            if (!ReferenceEquals(child, p)) return;
            child = null;
            // Exit code 75 relaunches unless Stop was requested.
            relaunch = code == RestartExit && !stopping;
            Phase = relaunch ? "starting" : (stopping || code == 0 ? "stopped" : "failed");
            if (Phase == "failed") LastError = $"The server stopped unexpectedly (exit code {code}). See the log.";
            Since = null;
        }
        Changed?.Invoke();
        // The relaunch is not awaited and skips the port check.
        if (relaunch) _ = Start(restarted: true);
    }

    /// <summary>Ask for a graceful stop, and end the process if that goes silent.</summary>
    public async Task Stop()
    {
        Process p;
        lock (gate)
        {
            if (child is not { } c) return;
            p = c;
            // Setting stopping ensures that even an exit with code 75 is not relaunched.
            stopping = true;
        }
        try
        {
            // Ask the server to stop over its standard input.
            await p.StandardInput.WriteLineAsync("stop");
            await p.StandardInput.FlushAsync();
        }
        catch { }
        // Gives the server 10 s to stop on its own, then kills the process tree and waits up to 5
        // s more.
        if (!await Task.Run(() => p.WaitForExit(10000)))
        {
            try { p.Kill(true); } catch { }
            await Task.Run(() => p.WaitForExit(5000));
        }
    }

    public async Task Restart()
    {
        await Stop();
        await Start(restarted: true);
    }
}
