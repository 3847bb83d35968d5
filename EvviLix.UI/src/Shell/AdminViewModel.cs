/*
 * Drives the administration screen for one server, reached through the shell's ServerClient. Tab
 * selects a section, and every change of it calls Load, which runs the one loader for that
 * section; each loader clears its observable collections and refills them from the server.
 * Commands run through Guard: they ask for input with shell.Ask, call the server, report with
 * shell.SayPublic and then reload the section they changed. LoadServer also refreshes discovery
 * and local-process info, relying on the ServerUp it has just set. The discovery config and backup
 * status from the last load are cached in fields and read by later commands.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using EvviLix.Client;
using EvviLix.UI.Views;

namespace EvviLix.UI.Shell;

/// <summary>Administration: server (status and control), users, repositories, check-outs, audit log
/// and backups, one section at a time as chosen by Tab.</summary>
public sealed partial class AdminViewModel : ObservableObject
{
    /// <summary>
    /// Source of the server client, the agent, form dialogs and status messages; every command in
    /// this class goes through it.
    /// </summary>
    readonly ShellViewModel shell;

    /// <summary>
    /// Seeds LocalRoot from saved local settings and LocalListen from the shell's server URL, so
    /// the Start form is pre-filled before any load. The Uri constructor throws if BaseUrl is not
    /// an absolute URI.
    /// </summary>
    public AdminViewModel(ShellViewModel shell)
    {
        this.shell = shell;
        var local = EvviLix.UI.Views.Settings.Load();
        // Missing saved root becomes an empty string, keeping LocalRoot non-null for the form and
        // the comparison in LoadServer.
        localRoot = local.ServerRoot ?? "";
        var uri = new Uri(shell.Server.BaseUrl);
        localListen = $"{uri.Host}:{uri.Port}";
    }

    /// <summary>
    /// Read from the shell on each use, so a server swapped on the shell is picked up here without
    /// rebuilding this view model.
    /// </summary>
    ServerClient Server => shell.Server;

    /// <summary>
    /// Every command body and section load is wrapped here, so errors follow whatever the shell's
    /// GuardPublic does with them.
    /// </summary>
    Task Guard(Func<Task> f) => shell.GuardPublic(f);

    /// <summary>Section changes load that section.</summary>
    partial void OnTabChanged(int value) => Load();

    /// <summary>
    /// ServerDown has no backing field, so its change notification has to be raised by hand
    /// whenever ServerUp changes.
    /// </summary>
    partial void OnServerUpChanged(bool value) => OnPropertyChanged(nameof(ServerDown));

    /// <summary>
    /// Section index: 0 server, 1 users, 2 repositories, 3 check-outs, 4 audit log, 5 backups; Load
    /// ignores any other value.
    /// </summary>
    [ObservableProperty]
    private int tab;

    [ObservableProperty]
    private bool serverUp;

    public bool ServerDown => !ServerUp;

    /// <summary>
    /// Filled by LoadServer: Facts with server details, Counts with object counts, Storage with one
    /// row per repository.
    /// </summary>
    public ObservableCollection<KeyValue> Facts { get; } = new();
    public ObservableCollection<KeyValue> Counts { get; } = new();
    public ObservableCollection<KeyValue> Storage { get; } = new();

    [ObservableProperty] private string serverState = "";
    [ObservableProperty] private Avalonia.Media.IBrush serverBrush = Native.Ink;
    [ObservableProperty] private string localRoot;
    [ObservableProperty] private string localListen;
    [ObservableProperty] private string localNote = "";
    [ObservableProperty] private string serverLog = "";

    public ObservableCollection<UserRowVm> Users { get; } = new();
    [ObservableProperty] private UserRowVm? selectedUser;
    [ObservableProperty] private string usersHeader = "";

    public ObservableCollection<RepoAdminRowVm> Repos { get; } = new();
    [ObservableProperty] private RepoAdminRowVm? selectedRepo;

    public ObservableCollection<LockRowVm> Locks { get; } = new();
    [ObservableProperty] private LockRowVm? selectedLock;

    public ObservableCollection<AuditRowVm> Audit { get; } = new();

    public ObservableCollection<KeyValue> DiscoveryFacts { get; } = new();
    [ObservableProperty] private bool discoveryKnown;
    [ObservableProperty] private string discoveryState = "";
    [ObservableProperty] private Avalonia.Media.IBrush discoveryBrush = Native.Ink;
    [ObservableProperty] private string discoveryDetail = "";
    [ObservableProperty] private string discoveryToggleText = "Turn off";
    /// <summary>
    /// Config from the last successful LoadDiscovery; null until then, and while null
    /// ToggleDiscovery and DiscoverySettings return without doing anything. A load made while the
    /// server is down leaves it unchanged.
    /// </summary>
    EvviLix.Client.DiscoveryConfig? discovery;

    /// <summary>
    /// Also exposed as LoadCommand, so the view can refresh the current section; the switch loads
    /// only the section Tab points at.
    /// </summary>
    [RelayCommand]
    public Task Load() => Guard(async () =>
    {
        switch (Tab)
        {
            case 0: await LoadServer(); break;
            case 1: await LoadUsers(); break;
            case 2: await LoadRepos(); break;
            case 3: await LoadLocks(); break;
            case 4: await LoadAudit(); break;
            case 5: await LoadBackup(); break;
        }
    });

    /// <summary>
    /// Loads status, then discovery, then local-process info; the last two depend on ServerUp and
    /// LocalRoot as set here.
    /// </summary>
    async Task LoadServer()
    {
        // Cleared before the request, so if the server is unreachable the lists hold only the
        // Address row added in the catch.
        Facts.Clear(); Counts.Clear(); Storage.Clear();
        try
        {
            var s = await Server.ServerStatus();
            ServerUp = true;
            // Uptime is the difference of two nanosecond timestamps taken from the server, so this
            // PC's clock plays no part.
            ServerState = "Running  ·  up " + Uptime(s.NowNs - s.StartedNs);
            ServerBrush = Native.Ok;
            // A root reported by the server wins over the saved one and is written back to
            // settings, so the Start form later offers the folder the server really uses.
            if (s.Root.Length > 0 && s.Root != LocalRoot)
            {
                LocalRoot = s.Root;
                // Copies the freshly loaded settings record with only ServerRoot replaced, leaving
                // other saved settings as they are.
                EvviLix.UI.Views.Settings.Save(EvviLix.UI.Views.Settings.Load() with { ServerRoot = s.Root });
            }
            Facts.Add(new KeyValue("Server", s.Name));
            Facts.Add(new KeyValue("Version", s.Version));
            // An empty listen address falls back to the URL this client is using.
            Facts.Add(new KeyValue("Address", s.Listen.Length > 0 ? s.Listen : Server.BaseUrl));
            Facts.Add(new KeyValue("Root", s.Root));
            Facts.Add(new KeyValue("Host", $"{s.Os}  ·  pid {s.Pid}"));
            // A zero start time is shown as unknown instead of being formatted as the epoch.
            Facts.Add(new KeyValue("Started", s.StartedNs > 0 ? Time.Utc(s.StartedNs) : "unknown (started by an older build)"));
            Facts.Add(new KeyValue("Database", Bytes((long)s.DbBytes)));
            // RAM and free-disk rows appear only when the server reports those values; host RAM
            // needs both total and available.
            if (s.ProcessRam is { } processRam) Facts.Add(new KeyValue("Server process RAM", Bytes(processRam)));
            if (s.HostRam is { } hostRam && s.AvailableRam is { } availableRam) Facts.Add(new KeyValue("Host RAM", Bytes(availableRam) + " available of " + Bytes(hostRam)));
            if (s.DiskAvailable is { } diskFree) Facts.Add(new KeyValue("Data volume free", Bytes(diskFree)));
            Facts.Add(new KeyValue("Signed-in users", s.UsersOnline.ToString()));
            // The third argument highlights the row with the Signal brush only while at least one
            // file is checked out.
            Facts.Add(new KeyValue("Check-outs", s.Locks.ToString(), s.Locks > 0 ? Native.Signal : null));
            Facts.Add(new KeyValue("Open reviews", s.OpenReviews.ToString()));
            // Each pair maps a server count key to its label; N0 adds thousands separators, e.g.
            // 12345 becomes "12,345" in an English culture.
            foreach (var (key, label) in new[] { ("users", "Users"), ("depots", "Depots"), ("repos", "Repositories"), ("branches", "Branches"), ("changes", "Changes"), ("revisions", "File revisions"), ("blobs", "Stored objects"), ("workspaces", "Workspaces") })
                Counts.Add(new KeyValue(label, s.Count(key).ToString("N0")));
            Counts.Add(new KeyValue("Content, logical", Bytes(s.Count("blob_bytes"))));
            Counts.Add(new KeyValue("Content, stored", Bytes(s.Count("blob_stored_bytes"))));
            // A null repository list adds no Storage rows instead of throwing.
            foreach (var r in s.Repositories ?? new List<EvviLix.Client.RepoUsage>())
                Storage.Add(new KeyValue(r.Path, $"{Bytes(r.StoredBytes)} stored / {Bytes(r.LogicalBytes)} logical · {r.Branches} branches · {r.Changes} changes"));
        }
        catch (EvviLixException e) when (e.Kind == "unreachable")
        {
            // Only the "unreachable" kind is treated as a stopped server; any other
            // EvviLixException leaves the try, so discovery and local info are not loaded either.
            ServerUp = false;
            ServerState = "Not running";
            ServerBrush = Native.Error;
            Facts.Add(new KeyValue("Address", Server.BaseUrl));
        }
        // Must follow the status request: LoadDiscovery checks ServerUp, and LoadLocal uses
        // ServerUp and the possibly updated LocalRoot.
        await LoadDiscovery();
        await LoadLocal();
    }

    async Task LoadLocal()
    {
        // In the browser there is no local process to inspect, so only the explanatory note is
        // shown and the log is blanked.
        if (OperatingSystem.IsBrowser())
        {
            LocalNote = "Web client: Stop and Restart work here through the server. Starting a stopped server needs the server's PC (the desktop app there, its tray icon, or the systemd service on Linux), because a stopped server cannot serve this page.";
            ServerLog = "";
            return;
        }
        // Asks for the state of a local server for this root and listen address; How tells how it
        // runs and Log feeds the log pane.
        var local = await LocalServerControl.State(LocalRoot, LocalListen);
        // "tray" and "systemd" name the mechanism; otherwise the note depends on whether the
        // server answered, then on the platform.
        LocalNote = local.How switch
        {
            "tray" => $"Runs in the background under the EvviLix server icon in the notification area (pid {local.Pid}). Right-click the icon to start, stop or restart it, open the web UI or the log.",
            "systemd" => "Runs as the systemd service `evvilix` on this computer. Log: journalctl -u evvilix.",
            _ when ServerUp => "Started outside this app. Stop and Restart work through the server.",
            _ => OperatingSystem.IsWindows()
                ? "Start runs the server for the folder below in the background, without a window, with an icon in the notification area to control it."
                : "Start runs `evvilix serve` for the folder below in the background.",
        };
        ServerLog = local.Log;
    }

    /// <summary>
    /// Converts nanoseconds to milliseconds and shows the two largest units: 26 h 3 min gives "1 d
    /// 2 h", 90 min gives "1 h 30 min", and 59 min gives "59 min".
    /// </summary>
    static string Uptime(long ns)
    {
        var t = TimeSpan.FromMilliseconds(ns / 1e6);
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays} d {t.Hours} h";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} h {t.Minutes} min";
        return $"{(int)t.TotalMinutes} min";
    }

    /// <summary>
    /// Binary units with one decimal up to MB and two for GB: 1536 gives "1.5 KB", 5368709120 gives
    /// "5 GB"; the decimal separator follows the current culture.
    /// </summary>
    static string Bytes(long b)
    {
        if (b < 1024) return $"{b} B";
        if (b < 1024 * 1024) return $"{b / 1024.0:0.#} KB";
        if (b < 1024L * 1024 * 1024) return $"{b / (1024.0 * 1024):0.#} MB";
        return $"{b / (1024.0 * 1024 * 1024):0.##} GB";
    }

    /// <summary>
    /// Starts a server process on this machine, not through the server, which is why the browser is
    /// refused.
    /// </summary>
    [RelayCommand] Task StartServer() => Guard(async () =>
    {
        if (OperatingSystem.IsBrowser()) { shell.SayPublic("A stopped server cannot be started from the browser: start it on the server's PC", true); return; }
        // The text shown in the form depends on the platform and, off Windows, on whether a
        // systemd service is installed.
        var how = OperatingSystem.IsWindows()
            ? "Starts the server on this PC in the background, with an icon in the notification area to stop, restart or watch it."
            : LocalServerControl.HasSystemdService
                ? "Starts the systemd service `evvilix` on this computer."
                : "Starts `evvilix serve` on this computer in the background.";
        // The returned array follows field order: index 0 is the folder and index 1 the listen
        // address; null means the form was cancelled.
        var f = await shell.Ask(new FormSpec("Start server", how + " The folder must already hold an EvviLix server (evvilix server init).", "Start",
        [
            new FormField("Server folder", LocalRoot, Folder: true),
            new FormField("Listen address", LocalListen),
        ]));
        if (f is null) return;
        LocalRoot = f[0].Trim();
        LocalListen = f[1].Trim();
        // The root is saved before the start attempt, so it is remembered even if the server fails
        // to come up.
        EvviLix.UI.Views.Settings.Save(EvviLix.UI.Views.Settings.Load() with { ServerRoot = LocalRoot });
        var local = await LocalServerControl.Start(LocalRoot, LocalListen);
        // On failure the process log goes both to the message and to the log pane, and no reload
        // happens.
        if (!local.Running)
        {
            shell.SayPublic("The server did not come up. Log:\n" + local.Log, true);
            ServerLog = local.Log;
            return;
        }
        // WaitFor ends after its attempts whether or not the server answered, so the reload that
        // follows is what shows the real state.
        await WaitFor(true);
        shell.SayPublic("Server started on " + LocalListen, false);
        await LoadServer();
    });

    /// <summary>
    /// Stops through the server's own shutdown call, so it works from the browser too.
    /// </summary>
    [RelayCommand] Task StopServer() => Guard(async () =>
    {
        var f = await shell.Ask(new FormSpec("Stop server", "Stops the EvviLix server. Everyone connected loses access until it is started again; work in progress in workspaces is not affected. Type STOP to confirm.", "Stop server",
        [
            new FormField("Confirm", "", Hint: "STOP"),
        ]));
        if (f is null) return;
        // The confirmation must be exactly STOP after trimming, in capitals; anything else cancels
        // with an error message.
        if (f[0].Trim() != "STOP") { shell.SayPublic("Not stopped: type STOP to confirm", true); return; }
        // The flag is false here and true in RestartServer; after it, WaitFor(false) polls until
        // the server stops answering.
        await Server.Shutdown(false);
        await WaitFor(false);
        shell.SayPublic("Server stopped. Start it again from Administration ▸ Server.", false);
        await LoadServer();
    });

    [RelayCommand] Task RestartServer() => Guard(async () =>
    {
        // No confirmation is asked for a restart, unlike stop.
        await Server.Shutdown(true);
        // Without this pause WaitFor(true) could succeed against the process that is still
        // shutting down and return at once.
        await Task.Delay(500);
        await WaitFor(true);
        shell.SayPublic("Server restarted", false);
        await LoadServer();
    });

    /// <summary>Waits up to ten seconds for the server to answer (up) or to stop answering (down).</summary>
    async Task WaitFor(bool up)
    {
        // 40 attempts 250 ms apart, about ten seconds; any EvviLixException from Hello counts as
        // not answering, while other exception types propagate to the caller's Guard.
        for (var i = 0; i < 40; i++)
        {
            bool answering;
            try { await Server.Hello(); answering = true; }
            catch (EvviLixException) { answering = false; }
            if (answering == up) return;
            await Task.Delay(250);
        }
    }

    /// <summary>
    /// Remembers the selected user by name, so the selection survives the rebuild; a user no longer
    /// listed leaves SelectedUser null.
    /// </summary>
    async Task LoadUsers()
    {
        var keep = SelectedUser?.Name;
        Users.Clear();
        foreach (var user in await Server.AdminUsers()) Users.Add(new UserRowVm(user));
        SelectedUser = Users.FirstOrDefault(u => u.Name == keep);
        // Counts come from the rows just loaded, e.g. "12 users · 2 administrators · 1 disabled ·
        // 5 signed in".
        UsersHeader = $"{Users.Count} users  ·  {Users.Count(u => u.U.IsAdmin)} administrators  ·  {Users.Count(u => u.U.Disabled)} disabled  ·  {Users.Count(u => u.U.Sessions != 0)} signed in";
    }

    /// <summary>
    /// Shows the error itself when nothing is selected, so callers only need to return on null.
    /// </summary>
    UserRowVm? NeedUser()
    {
        if (SelectedUser is null) shell.SayPublic("Select a user first", true);
        return SelectedUser;
    }

    /// <summary>
    /// Fields in order: user name, full name, e-mail, password, role; the answers are read by those
    /// indexes below.
    /// </summary>
    [RelayCommand] Task NewUser() => Guard(async () =>
    {
        var f = await shell.Ask(new FormSpec("New user", "Creates an account that can sign in to this server. Passwords need at least 8 characters.", "Create",
        [
            new FormField("User name", "", Hint: "e.g. jdoe"),
            new FormField("Full name", "", Hint: "e.g. Jane Doe"),
            new FormField("E-mail", ""),
            new FormField("Password", "", null, null, false, true),
            new FormField("Role", "User", ["User", "Administrator"]),
        ]));
        if (f is null) return;
        var name = f[0].Trim();
        // Creation takes only name, password and admin flag; full name and e-mail need a second
        // call, made only if either was filled in.
        await Server.UserCreate(name, f[3], f[4] == "Administrator");
        if (f[1].Trim().Length > 0 || f[2].Trim().Length > 0)
            await Server.UserUpdate(name, new EvviLix.Client.UserUpdate { FullName = f[1].Trim(), Email = f[2].Trim() });
        shell.SayPublic("Created user " + name, false);
        await LoadUsers();
        // Selects the new account after the reload, overriding the selection LoadUsers restored.
        SelectedUser = Users.FirstOrDefault(u => u.Name == name);
    });

    [RelayCommand] Task EditUser() => Guard(async () =>
    {
        var u = NeedUser();
        if (u is null) return;
        var f = await shell.Ask(new FormSpec("User " + u.Name, "Name and e-mail are shown in reviews and on the desk.", "Save",
        [
            new FormField("Full name", u.FullName),
            new FormField("E-mail", u.Email),
            new FormField("Role", u.U.IsAdmin ? "Administrator" : "User", ["User", "Administrator"]),
        ]));
        if (f is null) return;
        // Full name and e-mail are always sent as typed, untrimmed, while IsAdmin is set only when
        // the chosen role differs from the current one.
        var update = new EvviLix.Client.UserUpdate { FullName = f[0], Email = f[1] };
        var admin = f[2] == "Administrator";
        if (admin != u.U.IsAdmin) update.IsAdmin = admin;
        await Server.UserUpdate(u.Name, update);
        shell.SayPublic("Saved " + u.Name, false);
        await LoadUsers();
    });

    [RelayCommand] Task ResetPassword() => Guard(async () =>
    {
        var u = NeedUser();
        if (u is null) return;
        var f = await shell.Ask(new FormSpec("Reset password: " + u.Name, "Sets a new password and signs the user out everywhere. Tell them the new password through a separate channel.", "Reset",
        [
            new FormField("New password", "", null, null, false, true),
            new FormField("Repeat", "", null, null, false, true),
        ]));
        if (f is null) return;
        // The two entries are compared exactly before anything is sent; a mismatch sends nothing.
        if (f[0] != f[1]) { shell.SayPublic("The passwords do not match", true); return; }
        await Server.UserUpdate(u.Name, new EvviLix.Client.UserUpdate { Password = f[0] });
        shell.SayPublic("Password for " + u.Name + " reset", false);
        await LoadUsers();
    });

    [RelayCommand] Task ToggleAdmin() => Guard(async () =>
    {
        var u = NeedUser();
        if (u is null) return;
        await Server.UserUpdate(u.Name, new EvviLix.Client.UserUpdate { IsAdmin = !u.U.IsAdmin });
        // u still holds the state from before the update, so an administrator gets the "no longer"
        // message; LoadUsers only afterwards fetches the new state.
        shell.SayPublic(u.U.IsAdmin ? u.Name + " is no longer an administrator" : u.Name + " is now an administrator", false);
        await LoadUsers();
    });

    [RelayCommand] Task ToggleDisabled() => Guard(async () =>
    {
        var u = NeedUser();
        if (u is null) return;
        // Only disabling asks for confirmation; enabling a disabled user goes straight to the
        // update.
        if (!u.U.Disabled)
        {
            // The check-out sentence is added only when the user holds at least one check-out.
            var body = u.Name + " is signed out everywhere and cannot sign in until enabled again. History, reviews and check-outs keep their name"
                + (u.U.Locks > 0 ? $"; their {u.U.Locks} check-out(s) stay until released (Administration ▸ Check-outs)." : ".");
            if (await shell.Ask(new FormSpec("Disable " + u.Name, body, "Disable", [])) is null) return;
        }
        await Server.UserUpdate(u.Name, new EvviLix.Client.UserUpdate { Disabled = !u.U.Disabled });
        // As in ToggleAdmin, the message reads the pre-update Disabled flag: a disabled user
        // becomes "Enabled".
        shell.SayPublic(u.U.Disabled ? "Enabled " + u.Name : "Disabled " + u.Name, false);
        await LoadUsers();
    });

    [RelayCommand] Task EndSessions() => Guard(async () =>
    {
        var u = NeedUser();
        if (u is null) return;
        // Ends the user's sessions without changing anything else on the account.
        await Server.UserUpdate(u.Name, new EvviLix.Client.UserUpdate { RevokeSessions = true });
        shell.SayPublic("Signed " + u.Name + " out everywhere", false);
        await LoadUsers();
    });

    /// <summary>
    /// Path comes from the command parameter or the selected row; nothing happens without either.
    /// </summary>
    [RelayCommand] Task DeleteTarget(string? target = null) => Guard(async () =>
    {
        var path = target ?? SelectedRepo?.Path;
        if (path is null) return;
        // After trimming the leading slash, a remaining slash means a repository: "/games/alpha"
        // is a repository, "/games" a depot, and each gets its own warning.
        var what = path.TrimStart('/').Contains('/') ? "This permanently deletes the repository and its history." : "The depot must be empty.";
        var f = await shell.Ask(new FormSpec("Delete " + path + "?", what + " Type " + path + " to confirm.", "Delete",
        [
            new FormField("Path", ""),
        ]));
        if (f is null) return;
        // The typed path must match exactly, with no trimming, or nothing is deleted.
        if (f[0] != path) { shell.SayPublic("The path did not match.", true); return; }
        await Server.DeleteTarget(path);
        SelectedRepo = null;
        await LoadRepos();
        // After the deletion the shell is restarted and AdminOpen is set again before the success
        // message.
        await shell.Start();
        shell.AdminOpen = true;
        shell.SayPublic("Deleted " + path, false);
    });

    [RelayCommand] Task RenameRepo(string? target = null) => Guard(async () =>
    {
        var path = target ?? SelectedRepo?.Path;
        // Refuses depot paths (no slash after the leading one), since only repositories are
        // renamed here.
        if (path is null || !path.TrimStart('/').Contains('/')) { shell.SayPublic("Select a repository first", true); return; }
        // The last path segment is the current name: "/games/alpha" gives "alpha", used as the
        // form's default.
        var current = path[(path.LastIndexOf('/') + 1)..];
        var f = await shell.Ask(new FormSpec("Rename " + path, "History, branches and settings stay with the repository. Workspaces on this computer follow the new name, and other clients keep working under the old name until they sync.", "Rename",
        [
            new FormField("New name", current),
        ]));
        // An empty or unchanged name ends the command silently, with no server call.
        if (f is null || f[0].Trim().Length == 0 || f[0].Trim() == current) return;
        var renamed = await Server.RepoRename(path, f[0].Trim());
        var moved = new List<string>();
        // Local workspaces are updated only when the agent is online; moved stays empty otherwise.
        if (shell.AgentOnline)
        {
            // An agent failure is reported but not rethrown: the server rename already succeeded,
            // and moved stays empty.
            try { moved = await shell.Agent.RepoRenamed(Server.BaseUrl, path, renamed.Path); }
            catch (Exception e) { shell.SayPublic("Renamed on the server; local workspaces will follow at their next sync (" + e.Message + ")", true); }
        }
        SelectedRepo = null;
        await LoadRepos();
        await shell.Start();
        shell.AdminOpen = true;
        shell.SayPublic(moved.Count > 0 ? $"Renamed {path} to {renamed.Path} · {moved.Count} local workspace(s) updated" : "Renamed " + path + " to " + renamed.Path, false);
    });

    /// <summary>
    /// Builds one flat list: each depot row, sorted by name, followed by its repositories, sorted
    /// by name. A repository whose depot is not in the depot list gets no row.
    /// </summary>
    async Task LoadRepos()
    {
        Repos.Clear();
        var depots = await Server.Depots();
        var repos = await Server.Repos();
        foreach (var d in depots.OrderBy(x => x.Name, EvviLix.UI.Controls.GridSort.Text))
        {
            // Depot rows carry the description and an empty repository name; repository rows below
            // carry the name and an empty description.
            Repos.Add(new RepoAdminRowVm(d.Name, d.Description, "", Time.Utc(d.CreatedNs)));
            foreach (var r in repos.Where(x => x.Depot == d.Name).OrderBy(x => x.Name, EvviLix.UI.Controls.GridSort.Text))
                Repos.Add(new RepoAdminRowVm(d.Name, "", r.Name, Time.Utc(r.CreatedNs)));
        }
    }

    /// <summary>
    /// The shell's command runs outside Guard here; only the reload afterwards is guarded.
    /// </summary>
    [RelayCommand]
    async Task NewDepot()
    {
        await shell.NewDepotCommand.ExecuteAsync(null);
        await Guard(LoadRepos);
    }

    [RelayCommand]
    async Task NewRepo()
    {
        await shell.NewRepositoryCommand.ExecuteAsync(null);
        // Unlike NewDepot, this sets AdminOpen after the shell's command, before reloading.
        shell.AdminOpen = true;
        await Guard(LoadRepos);
    }

    async Task LoadLocks()
    {
        Locks.Clear();
        // Lists every check-out the server reports, one row each.
        foreach (var l in await Server.AllLocks()) Locks.Add(new LockRowVm(l));
    }

    /// <summary>
    /// Works on the selected check-out only; the confirmation text names the path and the user.
    /// </summary>
    [RelayCommand] Task BreakLock() => Guard(async () =>
    {
        var l = SelectedLock;
        if (l is null) { shell.SayPublic("Select a check-out first", true); return; }
        if (await shell.Ask(new FormSpec("Break check-out", $"Releases {l.Path} checked out by {l.User}. Their unsaved edits stay on their PC, but anyone may now change the file. The action is recorded in the audit log.", "Break check-out", [])) is null) return;
        // The release is built from the lock's own repo, branch and path rather than from the
        // displayed row.
        await Server.Release(new DocAction(l.L.Repo, l.L.Branch, l.L.Path, null, ""));
        shell.SayPublic($"Released {l.Path} (was checked out by {l.User})", false);
        await LoadLocks();
    });

    async Task LoadAudit()
    {
        Audit.Clear();
        // Rebuilds the audit list from a single request; the 500 is passed to the server as given.
        foreach (var entry in await Server.Audit(500)) Audit.Add(new AuditRowVm(entry));
    }

    /// <summary>
    /// Resets the section first, then returns early while the server is down, so ServerUp must
    /// already be current.
    /// </summary>
    async Task LoadDiscovery()
    {
        DiscoveryFacts.Clear();
        DiscoveryKnown = false;
        if (!ServerUp)
        {
            DiscoveryState = "";
            DiscoveryDetail = "Shown while the server runs.";
            return;
        }
        EvviLix.Client.DiscoveryStatus d;
        try { d = await Server.DiscoveryStatus(); }
        catch (EvviLixException e) when (e.Kind is "not_found" or "invalid")
        {
            DiscoveryState = "Not available";
            DiscoveryDetail = "This server build has no LAN discovery. Update the server.";
            return;
        }
        // Cached for the toggle and settings commands, which send a config built from it.
        discovery = d.Config;
        DiscoveryKnown = true;
        (string Text, Avalonia.Media.IBrush Brush) state = d.State switch
        {
            "answering" => ("On  ·  answering the local network", Native.Ok),
            "loopback" => ("On  ·  this computer only", Native.Signal),
            "failed" => ("On  ·  not working", Native.Error),
            "off" => d.Config.Enabled ? ("Starting…", Native.Ink) : ("Off", Native.Ink),
            _ => (d.State, Native.Ink),
        };
        // State mapping: "off" while enabled is shown as starting; any state not listed is shown
        // as the raw text in the default brush.
        DiscoveryState = state.Text;
        DiscoveryBrush = state.Brush;
        DiscoveryDetail = d.Detail;
        DiscoveryToggleText = d.Config.Enabled ? "Turn off" : "Turn on";
        DiscoveryFacts.Add(new KeyValue("Shown as", d.Config.Name.Length > 0 ? d.Config.Name : "(server name)"));
        // A stored port of 0 means the default, so the default port is displayed in its place.
        DiscoveryFacts.Add(new KeyValue("UDP port", (d.Config.Port != 0 ? d.Config.Port : Discovery.DefaultPort).ToString()));
        DiscoveryFacts.Add(new KeyValue("Answers", d.Config.AnySender ? "any sender" : "local-network senders only (private, link-local, loopback)"));
        if (d.Advertised.Length > 0) DiscoveryFacts.Add(new KeyValue("Clients connect to", d.Advertised));
        DiscoveryFacts.Add(new KeyValue("Queries", $"{d.Answered:N0} answered, {d.Refused:N0} refused since start"));
    }

    [RelayCommand] Task ToggleDiscovery() => Guard(async () =>
    {
        if (discovery is null) return;
        var on = !discovery.Enabled;
        // Sends the whole cached config with only Enabled flipped, keeping name, port and sender
        // rule.
        await Server.DiscoverySave(new EvviLix.Client.DiscoveryConfig { Enabled = on, Name = discovery.Name, Port = discovery.Port, AnySender = discovery.AnySender });
        shell.SayPublic(on ? "Network discovery on: clients on the local network can find this server" : "Network discovery off: clients must type the server address", false);
        // The reload runs 1100 ms after the save.
        await Task.Delay(1100);
        await LoadDiscovery();
    });

    [RelayCommand] Task DiscoverySettings() => Guard(async () =>
    {
        if (discovery is null) return;
        var f = await shell.Ask(new FormSpec("Network discovery", "Clients on the local network (the desktop app's Connect window, `evvilix discover`) send a small UDP query; the server answers with its name, version and address. Nothing else is revealed and signing in is still required.", "Save",
        [
            new FormField("Discovery on", discovery.Enabled ? "true" : "false", Check: true, Hint: "answer discovery queries; off = clients must type the address"),
            new FormField("Shown as", discovery.Name, Hint: "name in the clients' list; empty = the server's own name"),
            new FormField("UDP port", (discovery.Port != 0 ? discovery.Port : Discovery.DefaultPort).ToString(), Hint: "clients look on 7878; change only if 7878 is taken"),
            new FormField("Answer any sender", discovery.AnySender ? "true" : "false", Check: true, Hint: "for networks that use public addresses internally; off = private, link-local and loopback only"),
        ]));
        if (f is null) return;
        // Parsing as ushort rejects anything outside 0–65535 and non-numbers; 0 is then rejected
        // separately, e.g. "70000" and "0" both fail.
        if (!ushort.TryParse(f[2].Trim(), out var port) || port == 0) { shell.SayPublic("UDP port must be 1-65535", true); return; }
        // Typing the default port stores 0, the same value that means default when loading.
        await Server.DiscoverySave(new EvviLix.Client.DiscoveryConfig { Enabled = f[0] == "true", Name = f[1].Trim(), Port = port == Discovery.DefaultPort ? (ushort)0 : port, AnySender = f[3] == "true" });
        shell.SayPublic("Network discovery settings saved", false);
        await Task.Delay(1100);
        await LoadDiscovery();
    });

    /// <summary>The scheduled backup and the continuous mirror. Every copy is complete; the newest
    /// copies are kept; when a new copy completes, the oldest beyond that number is deleted. Copies
    /// are folders on the server's own disk (local drive, removable disk or network share).</summary>
    public ObservableCollection<KeyValue> BackupFacts { get; } = new();
    public ObservableCollection<KeyValue> MirrorFacts { get; } = new();
    public ObservableCollection<BackupSetRowVm> BackupSets { get; } = new();
    public ObservableCollection<BackupRunRowVm> BackupRuns { get; } = new();
    [ObservableProperty] private BackupSetRowVm? selectedSet;
    [ObservableProperty] private string backupState = "";
    [ObservableProperty] private Avalonia.Media.IBrush backupBrush = Native.Ink;
    [ObservableProperty] private string backupSetsHeader = "";
    /// <summary>
    /// Status from the last LoadBackup; null until then, and read by the settings, run, poll,
    /// verify and open-folder commands.
    /// </summary>
    EvviLix.Client.BackupStatus? backup;
    /// <summary>
    /// This PC's UTC offset in minutes at the current moment, e.g. 120 for UTC+02:00; it follows
    /// daylight-saving changes.
    /// </summary>
    static int LocalOffset => (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;


    /// <summary>
    /// Hours and minutes of the offset with a typographic minus: -330 gives "UTC−05:30", 120 gives
    /// "UTC+02:00".
    /// </summary>
    static string OffsetText(int o) => o == 0 ? "UTC" : $"UTC{(o < 0 ? "−" : "+")}{Math.Abs(o) / 60:00}:{Math.Abs(o) % 60:00}";

    /// <summary>
    /// Nanoseconds since the Unix epoch to this PC's local time, to the minute.
    /// </summary>
    public static string Local(long ns) => DateTimeOffset.FromUnixTimeMilliseconds(ns / 1_000_000).ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    public static string BytesText(long b) => Bytes(b);
    /// <summary>
    /// Index 0 is Monday, matching the day numbers in the schedule: 0–4 are weekdays, 5 and 6 the
    /// weekend.
    /// </summary>
    static readonly string[] DayNames = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];

    /// <summary>The server stores its schedule with the UTC offset it was saved with: shifted to this
    /// PC's zone, which may also move it to another day.</summary>
    static (List<uint> Times, List<byte> Days) ToLocal(EvviLix.Client.BackupSchedule s)
    {
        // Example: saved at offset 0, viewed at 120, shift is 120; 23:00 (1380) becomes 1500,
        // which is day shift 1 and 01:00, so Monday becomes Tuesday. 00:30 shifted by -60 gives
        // -30: floor gives day shift -1, the time wraps to 23:30, and Monday becomes Sunday.
        var shift = LocalOffset - s.UtcOffsetMinutes;
        if (shift == 0) return (s.Times.ToList(), s.Days.ToList());
        var times = new List<uint>(); var dayShifts = new HashSet<int>();
        foreach (var t in s.Times)
        {
            var m = (int)t + shift;
            dayShifts.Add((int)Math.Floor(m / 1440.0));
            times.Add((uint)(((m % 1440) + 1440) % 1440));
        }
        var days = s.Days.ToList();
        // Days are moved only when every time crosses the same day boundary; if some times cross
        // and others don't, no single day list fits and the days stay as stored.
        if (dayShifts.Count == 1 && dayShifts.First() != 0) days = days.Select(d => (byte)(((d + dayShifts.First()) % 7 + 7) % 7)).ToList();
        // Sorted after wrapping, since a shifted time can move from the end of the day to its
        // start.
        times.Sort();
        return (times, days);
    }

    /// <summary>The schedule as text, in local times and days.</summary>
    static string ScheduleText(EvviLix.Client.BackupSchedule s)
    {
        // Only "daily" and "interval" are recognised; any other mode reads as manual.
        switch (s.Mode)
        {
            case "daily":
            {
                var (times, days) = ToLocal(s);
                // An empty day list and a list of all seven both mean every day.
                var every = days.Count == 0 || days.Count == 7;
                return (every ? "Every day" : DaysText(days)) + " at " + string.Join(", ", times.Select(t => $"{t / 60:00}:{t % 60:00}"));
            }
            case "interval":
                // Whole hours are shown in hours, anything else in minutes: 360 gives "Every 6 h",
                // 90 gives "Every 90 min".
                return s.EveryMinutes % 60 == 0 ? $"Every {s.EveryMinutes / 60} h" : $"Every {s.EveryMinutes} min";
            default:
                return "Manual only (Back up now)";
        }
    }

    /// <summary>Day selection as the settings form's choices ("Every day", "Mon–Fri", "Sat, Sun").</summary>
    static string DaysText(List<byte> days)
    {
        // Order doesn't matter: [4,0,1,2,3] gives "Mon–Fri"; other sets are listed by name, e.g.
        // [0,2] gives "Mon, Wed", and values of 7 or more are dropped.
        var d = days.OrderBy(x => x).ToList();
        if (d.SequenceEqual<byte>([0, 1, 2, 3, 4])) return "Mon–Fri";
        if (d.SequenceEqual<byte>([5, 6])) return "Sat, Sun";
        return string.Join(", ", d.Where(x => x < 7).Select(x => DayNames[x]));
    }

    async Task LoadBackup()
    {
        var s = await Server.BackupStatus(); backup = s;
        var c = s.Config;
        BackupFacts.Clear(); MirrorFacts.Clear();

        // Precedence: a running job first, then a failed last backup, then whether scheduling is
        // on.
        if (s.Running.Length > 0) (BackupState, BackupBrush) = (s.Running == "mirror" ? "Updating the mirror…" : "Backing up…", Native.Signal);
        // The newest backup's failure: a clean run after it clears this, no click needed.
        else if (s.LastBackup is { Ok: false }) (BackupState, BackupBrush) = ("Last backup failed", Native.Error);
        else if (c.Enabled) (BackupState, BackupBrush) = ("Scheduled backups on", Native.Ok);
        else (BackupState, BackupBrush) = ("Scheduled backups off", Native.Ink);

        BackupFacts.Add(new KeyValue("Backup folder", c.Target.Length > 0 ? c.Target : "not set"));
        // When off, a saved non-manual schedule is still shown in parentheses, so it isn't lost
        // from view.
        BackupFacts.Add(new KeyValue("Schedule", c.Enabled ? ScheduleText(c.Schedule) : "Off" + (c.Schedule.Mode != "manual" ? " (saved: " + ScheduleText(c.Schedule) + ")" : "")));
        BackupFacts.Add(new KeyValue("Copies kept", $"{c.Keep}  ·  when a new copy completes, the oldest beyond {c.Keep} is deleted"));
        BackupFacts.Add(new KeyValue("Each copy", c.Link ? "Complete tree; unchanged files are hard links to the previous copy" : "Complete, independent full copy"));
        // The next run time is local and labelled with this PC's offset, matching the times in the
        // settings form.
        if (s.NextNs is { } next) BackupFacts.Add(new KeyValue("Next backup", Local(next) + "  (" + OffsetText(LocalOffset) + ")"));
        if (s.LastBackup is { } last) BackupFacts.Add(new KeyValue("Last backup", $"{Local(last.StartedNs)}  ·  {(last.Ok ? "OK" : "FAILED")}  ·  {last.Message}", last.Ok ? null : Native.Error));
        if (s.TargetError.Length > 0) BackupFacts.Add(new KeyValue("Problem", s.TargetError, Native.Error));

        MirrorFacts.Add(new KeyValue("Mirror", c.MirrorEnabled ? "On: every submitted change is written within about 15 seconds" : "Off"));
        MirrorFacts.Add(new KeyValue("Mirror folder", c.MirrorTarget.Length > 0 ? c.MirrorTarget : "not set"));
        if (c.MirrorTarget.Length > 0)
        {
            // The lag is taken as zero when the mirror reports a change at or beyond the server's,
            // so the subtraction is only done when the server is ahead.
            var lag = s.ServerChange > s.MirrorChange ? s.ServerChange - s.MirrorChange : 0;
            // The row is highlighted only when the mirror is behind and switched off, i.e. when it
            // will not catch up by itself.
            MirrorFacts.Add(new KeyValue("Up to", $"change @{s.MirrorChange} of @{s.ServerChange}" + (lag > 0 ? "  ·  catching up" : "  ·  current"), lag > 0 && !c.MirrorEnabled ? Native.Signal : null));
        }
        if (s.LastMirror is { } lastMirror) MirrorFacts.Add(new KeyValue("Last update", $"{Local(lastMirror.StartedNs)}  ·  {(lastMirror.Ok ? "OK" : "FAILED")}  ·  {lastMirror.Message}", lastMirror.Ok ? null : Native.Error));
        // Selection is kept by copy name across the rebuild, as in LoadUsers.
        var keep = SelectedSet?.Name;
        BackupSets.Clear();
        foreach (var set in s.Sets) BackupSets.Add(new BackupSetRowVm(set));
        SelectedSet = BackupSets.FirstOrDefault(x => x.Name == keep);
        // The header's disk figure sums each copy's NewBytes.
        var total = s.Sets.Sum(x => (long)x.NewBytes);
        BackupSetsHeader = s.Sets.Count == 0
            ? "No backup copies yet."
            : $"{s.Sets.Count} of {c.Keep} copies  ·  newest first  ·  about {Bytes(total)} on disk" + (c.Link ? " (hard links counted once)" : "");
        BackupRuns.Clear();
        foreach (var r in s.Runs) BackupRuns.Add(new BackupRunRowVm(r));
    }

    [RelayCommand] Task BackupSettings() => Guard(async () =>
    {
        // Uses the cached config, or fetches the status once if the backup section was never
        // loaded.
        var c = backup?.Config ?? (await Server.BackupStatus()).Config;
        var (times, days) = ToLocal(c.Schedule);
        List<string> modes = ["Manual only", "Daily", "Every few hours"];
        var mode = c.Schedule.Mode switch { "daily" => "Daily", "interval" => "Every few hours", _ => "Manual only" };
        List<string> daysChoices = ["Every day", "Mon–Fri", "Sat, Sun"];
        // Any label DaysText produces beyond the three standard ones, e.g. "Mon, Wed", is added as
        // an extra choice so the current days can be shown and kept.
        var daysLabel = days.Count == 0 || days.Count == 7 ? "Every day" : DaysText(days);
        if (!daysChoices.Contains(daysLabel)) daysChoices.Add(daysLabel);
        // Answer indexes: 0 on, 1 folder, 2 copies, 3 mode, 4 times, 5 days, 6 hours, 7 links, 8
        // mirror on, 9 mirror folder.
        var f = await shell.Ask(new FormSpec("Backup settings", "Each backup writes one complete copy of the server (every version of every file, the latest tree of every branch, and the database) into its own folder. The newest copies are kept; when a new copy completes, the oldest one beyond that number is deleted. Folders are on the server's PC. Times are in this PC's time zone (" + OffsetText(LocalOffset) + ").", "Save",
        [
            new FormField("Scheduled backups on", c.Enabled ? "true" : "false", Check: true, Hint: "run on the schedule below; Back up now always works"),
            new FormField("Backup folder", c.Target, Folder: true, Hint: "e.g. E:\\EvviLixBackup (another disk)"),
            new FormField("Copies to keep", c.Keep.ToString(), Hint: "e.g. 7"),
            new FormField("Schedule", mode, modes),
            new FormField("Times (daily)", times.Count > 0 ? string.Join(", ", times.Select(t => $"{t / 60:00}:{t % 60:00}")) : "02:00", Hint: "HH:MM, comma-separated"),
            new FormField("Days (daily)", daysLabel, daysChoices),
            new FormField("Every (hours)", c.Schedule.EveryMinutes > 0 ? (c.Schedule.EveryMinutes / 60.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "6"),
            new FormField("Share unchanged files", c.Link ? "true" : "false", Check: true, Hint: "hard links to the previous copy: much less disk; off = fully independent copies"),
            new FormField("Continuous mirror on", c.MirrorEnabled ? "true" : "false", Check: true, Hint: "a plain-file folder that grows with every submit"),
            new FormField("Mirror folder", c.MirrorTarget, Folder: true, Hint: "must differ from the backup folder"),
        ]));
        if (f is null) return;
        // The schedule is stamped with this PC's current offset, so the local times typed here are
        // what ToLocal later shifts from.
        var cfg = new EvviLix.Client.BackupConfig { Enabled = f[0] == "true", Target = f[1].Trim(), Link = f[7] == "true", MirrorEnabled = f[8] == "true", MirrorTarget = f[9].Trim(), Schedule = new EvviLix.Client.BackupSchedule { UtcOffsetMinutes = LocalOffset } };
        // Copies to keep must parse as a whole number of at least 1, or the command ends without
        // saving anything.
        if (!uint.TryParse(f[2].Trim(), out var keep) || keep < 1) { shell.SayPublic("Copies to keep must be a whole number, 1 or more", true); return; }
        cfg.Keep = keep;
        switch (f[3])
        {
            case "Daily":
                cfg.Schedule.Mode = "daily";
                // Each comma-separated part must be a time under 24 h: "25:00" fails to parse and
                // "1.02:00" (one day, two hours) is 1560 minutes, so both are rejected. Seconds
                // are dropped by the cast to whole minutes.
                foreach (var part in f[4].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (!TimeSpan.TryParse(part, out var t) || t.TotalMinutes >= 1440 || t < TimeSpan.Zero) { shell.SayPublic("Not a time of day: " + part + " (use HH:MM)", true); return; }
                    cfg.Schedule.Times.Add((uint)t.TotalMinutes);
                }
                // A custom label keeps the days ToLocal computed, which are already in local terms
                // and match the offset stamped above.
                cfg.Schedule.Days = f[5] switch { "Every day" => [], "Mon–Fri" => [0, 1, 2, 3, 4], "Sat, Sun" => [5, 6], _ => days };
                break;
            case "Every few hours":
                cfg.Schedule.Mode = "interval";
                if (!double.TryParse(f[6].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var h) || h <= 0) { shell.SayPublic("Every (hours) must be a number, e.g. 6 or 0.5", true); return; }
                // Hours become rounded minutes: 0.5 gives 30, 1.25 gives 75.
                cfg.Schedule.EveryMinutes = (uint)Math.Round(h * 60);
                break;
            default:
                cfg.Schedule.Mode = "manual"; break;
        }
        await Server.BackupConfigSave(cfg);
        shell.SayPublic(cfg.Enabled ? $"Backups scheduled: {ScheduleText(cfg.Schedule)}, keeping {cfg.Keep} copies" : "Backup settings saved", false);
        await LoadBackup();
    });

    [RelayCommand] Task BackupNow() => Guard(async () =>
    {
        // Needs the cached status; if the backup section has not loaded yet, this reports a
        // missing folder.
        if (string.IsNullOrEmpty(backup?.Config.Target)) { shell.SayPublic("Choose a backup folder first (Settings)", true); return; }
        await Server.BackupRun("backup");
        shell.SayPublic("Backup started on the server", false);
        await PollBackup();
    });

    [RelayCommand] Task MirrorNow() => Guard(async () =>
    {
        if (string.IsNullOrEmpty(backup?.Config.MirrorTarget)) { shell.SayPublic("Choose a mirror folder first (Settings)", true); return; }
        await Server.BackupRun("mirror");
        shell.SayPublic("Mirror update started on the server", false);
        await PollBackup();
    });

    /// <summary>Polls until no backup is running (a manual backup can take minutes) and says how
    /// the last one went.</summary>
    async Task PollBackup()
    {
        // Polls up to 600 times one second apart (about ten minutes), reloading the section each
        // time; leaving the backup tab stops polling without a final message.
        await Task.Delay(400);
        for (var i = 0; i < 600; i++)
        {
            await LoadBackup();
            // Done as soon as the status shows no running job, or no status at all.
            if (backup?.Running is not { Length: > 0 }) break;
            await Task.Delay(1000);
            if (Tab != 5) return;
        }
        // Reports the first entry in the run list, whether the loop ended early or ran out of
        // attempts.
        var last = backup?.Runs.FirstOrDefault();
        if (last is not null) shell.SayPublic(last.Ok ? last.Message : (last.Kind == "mirror" ? "Mirror" : "Backup") + " failed: " + last.Message, !last.Ok);
    }

    [RelayCommand] Task VerifyBackup() => Guard(async () =>
    {
        // With no copy selected, the mirror is verified instead if one is configured.
        var name = SelectedSet?.Name;
        if (name is null)
        {
            if (string.IsNullOrEmpty(backup?.Config.MirrorTarget)) { shell.SayPublic("Select a backup copy to verify", true); return; }
            name = "mirror";
        }
        shell.SayPublic("Verifying " + name + "…", false);
        var v = await Server.BackupVerify(name);
        var what = name == "mirror" ? "The mirror" : name;
        // Up to 30 problems are listed; e.g. 45 problems give 30 lines plus "… and 15 more".
        if (v.Problems.Count == 0) shell.SayPublic($"{what}: all {v.Files:N0} files match their SHA-256 ({Bytes((long)v.Bytes)} read)", false);
        else await shell.Ask(new FormSpec($"Verify {name}: {v.Problems.Count} problem(s)", string.Join("\n", v.Problems.Take(30)) + (v.Problems.Count > 30 ? $"\n… and {v.Problems.Count - 30} more" : ""), "Close", []));
    });

    [RelayCommand]
    void OpenBackupFolder()
    {
        // The selected copy's folder is preferred, then the backup target; nothing happens in the
        // browser or without a path.
        var dir = SelectedSet?.S.Path ?? backup?.Config.Target;
        if (string.IsNullOrEmpty(dir) || OperatingSystem.IsBrowser()) return;
        // The path is the server host's, so it can only be opened when the same folder exists on
        // this PC.
        if (!System.IO.Directory.Exists(dir)) { shell.SayPublic(dir + " is not on this PC (it is on the server's host)", true); return; }
        // Shell execution hands the folder to the operating system to open; a failure is reported
        // rather than thrown.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true }); }
        catch (Exception e) { shell.SayPublic("Cannot open " + dir + ": " + e.Message, true); }
    }
}
