/*
 * Tracks agent activity per work item and manages locally mounted document libraries.
 * ItemAgentWork folds chats from each workspace on this server into one AgentWork per item number.
 * RefreshItemAgents, run every five seconds by a dispatcher timer, pushes that map into the row
 * view models, and ShowAgentRows splices it into the case field list. Mounts are created by
 * ActivateMount and remembered in a preferences file kept per server and user, which StartMounts
 * uses to remount them. MonitorMounts polls every two seconds, and CheckMounts snapshots changed
 * documents into drafts, syncs mounts with no document changes, or prompts for a commit. The
 * checkingMounts, mountsClosed and PromptOpen flags keep these polls and prompts from overlapping.
 */
using System.Collections.ObjectModel; using System.Collections.Specialized; using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel; using CommunityToolkit.Mvvm.Input; using Avalonia.Data;
using Avalonia.Media; using Avalonia.Interactivity; using Avalonia.Threading; using Avalonia.Platform;
using EvviLix.Client;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
namespace EvviLix.UI.Shell;
public sealed partial class ShellViewModel
{
    /// <summary>
    /// Collects every chat linked to an item across this server's workspaces into a list per item
    /// number, then lets AgentWork.Pick reduce each list to one entry.
    /// </summary>
    internal Dictionary<ulong, AgentWork> ItemAgentWork()
    {
        var live = new Dictionary<ulong, List<AgentWork>>();
        // A browser build has no local sessions, so the map is empty and every row's work is
        // cleared to null.
        if (OperatingSystem.IsBrowser())
            return new Dictionary<ulong, AgentWork>();
        foreach (var vetted in Workspaces.Where(OnThisServer))
        {
            WorkspaceChats session;
            // Only these read and parse failures are skipped; any other exception propagates to
            // the caller.
            try { session = Views.AgentNavigator.Session(this, vetted); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
            {
                continue; // one unreadable session mustn't blank the badges of everyone else
            }
            foreach (var chat in session.Chats)
                if (chat.Item is { } n)
                    (live.TryGetValue(n, out var chats) ? chats : live[n] = new()).Add(AgentWork.Of(chat, session.IsRunning(chat)));
        }
        return live.ToDictionary(p => p.Key, p => AgentWork.Pick(p.Value));
    }

    internal void RefreshItemAgents()
    {
        // The sessions are scanned once here and the result is shared by all rows and the open
        // case.
        var work = ItemAgentWork();
        // Every row receives the same timestamp for this pass.
        var at = DateTime.UtcNow;
        foreach (var row in WorkItems.Concat(DeskItems).Concat(CaseChildren))
            row.SetWork(work.GetValueOrDefault(row.I.Number), at);
        RefreshCaseAgent(work);
    }

    void RefreshCaseAgent(Dictionary<ulong, AgentWork>? work = null)
    {
        if (CurrentCase?.Item.Number is not { } n)
            return;
        // While an older version is viewed, live is null, so the agent rows are removed. A map
        // passed in is reused so the sessions are not scanned a second time.
        var live = ViewingVersion ? null : (work ?? ItemAgentWork()).GetValueOrDefault(n);
        // Passing the field count means that, when no agent rows are shown yet, they are appended
        // at the end.
        ShowAgentRows(CaseFields, caseAgentRows, live, CaseFields.Count);
    }

    // Shows the Agent and Auto-merge rows of `shown` as `work` says, wherever they were moved,
    // leaving the others alone.
    static void ShowAgentRows(ObservableCollection<KeyValue> rows, List<KeyValue> shown, AgentWork? work, int at)
    {
        var now = DateTime.UtcNow;
        // The Agent row gets AgentInk, and the Auto-merge row gets Native.Signal only while
        // auto-merge is on and nothing is merged yet. Other rows have no ink. Null work gives an
        // empty list, which removes every shown row.
        var done = work?.Details(now).Select(d => new KeyValue(d.Key, d.Value,
            d.Key switch { "Agent" => ItemRowVm.AgentInk(work!), "Auto-merge" when work!.AutoMerge && work.Merged is null => Native.Signal, _ => null })).ToList()
            ?? new();
        // Only rows still in the collection count. If they already match the new details, the
        // collection is not touched.
        var present = shown.Where(rows.Contains).ToList();
        if (present.SequenceEqual(done))
            return;
        // Rebuilding starts where the first present row sits, so rows the user moved stay there.
        // For example, rows at 3 and 4 are removed and the new ones go back in at 3 and 4. With
        // none present, `at` is used, clamped to the count.
        int slot = present.Count > 0 ? rows.IndexOf(present[0]) : Math.Min(at, rows.Count);
        foreach (var r in present)
            rows.Remove(r);
        shown.Clear();
        foreach (var r in done)
        {
            // The clamp keeps the slot valid once earlier removals have shortened the collection.
            rows.Insert(Math.Min(slot++, rows.Count), r);
            shown.Add(r);
        }
    }

    void EnsureItemAgentTimer()
    {
        // The timer is created only once, and never in the browser.
        if (itemAgentTimer is not null || OperatingSystem.IsBrowser())
            return;
        itemAgentTimer = new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Background, (_, _) => RefreshItemAgents());
        itemAgentTimer.Start();
    }
    /// <summary>
    /// Keeps the first 20 hex characters (80 bits) of the SHA-256 of the UTF-8 text, giving a
    /// stable name for folders and ids.
    /// </summary>
    static string Digest(string value)
        => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)))[..20];
    /// <summary>
    /// Each server and user pair gets its own folder beside the UI state file. The newline
    /// separator keeps "a"+"bc" distinct from "ab"+"c".
    /// </summary>
    string MountHome => Path.Combine(Path.GetDirectoryName(UiStateFile)!, "libraries", Digest(Server.BaseUrl + "\n" + User.Name));
    string MountPreferencesFile => Path.Combine(MountHome, "mounts.json");
    /// <summary>
    /// A missing file, or a file holding JSON null, yields an empty list.
    /// </summary>
    List<MountPreference> Preferences()
        => File.Exists(MountPreferencesFile)
            ? JsonSerializer.Deserialize<List<MountPreference>>(File.ReadAllText(MountPreferencesFile)) ?? new()
            : new();
    void SavePreferences(List<MountPreference> items)
    {
        Directory.CreateDirectory(MountHome);
        // The data goes to a uniquely named temporary file first and is then moved over the
        // target, so an interrupted write never leaves a half-written preferences file.
        var temporary = MountPreferencesFile + "." + Guid.NewGuid().ToString("N");
        File.WriteAllText(temporary, JsonSerializer.Serialize(items));
        File.Move(temporary, MountPreferencesFile, true);
    }
    async Task StartMounts()
    {
        // This refresh runs on every call, while the rest runs at most once and only when the
        // agent is online outside the browser.
        RefreshMountActions(SelectedNode);
        if (mountsStarted || !AgentOnline || OperatingSystem.IsBrowser()) return;
        mountsStarted = true;
        // The monitor runs without being awaited and stops when mountLifetime is cancelled.
        _ = MonitorMounts(mountLifetime.Token);
        foreach (var preference in Preferences().Where(p => p.Automatic))
        {
            // A known library is preferred. Otherwise one is built if the binder has a library
            // node with that repo and dir, named after the last path segment: dir "docs/specs"
            // gives "specs", and an empty dir with repo "team/handbook" gives "handbook".
            var library = libraries.FirstOrDefault(l => l.Repo == preference.Repo && l.Dir == preference.Dir)
                ?? (binderDef.Sections.SelectMany(s => s.Nodes).Any(n => n.Lens == "library" && RepoOf(n.Path) == preference.Repo && SubOf(n.Path) == preference.Dir)
                    ? new DocumentLibrary((preference.Dir.Length > 0 ? preference.Dir : preference.Repo).Split('/')[^1], preference.Repo, preference.Dir) : null);
            if (library is not null)
                await Guard(() => ActivateMount(library, preference.Branch));
        }
    }
    async Task MonitorMounts(CancellationToken cancellation)
    {
        // Each CheckMounts is awaited before the next tick is taken, so checks never overlap here.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellation))
                await CheckMounts();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
    }
    DocumentLibrary? SelectedLibrary()
    {
        // Matches the current repo where the library dir is empty, equal to Dir, or a
        // whole-segment ancestor of it. "docs" matches "docs/a" but not "docs2".
        var guided = libraries.FirstOrDefault(l => l.Repo == Repo?.Path && (l.Dir.Length == 0 || Dir == l.Dir || Dir.StartsWith(l.Dir + "/", StringComparison.Ordinal)));
        // The navigator node's library is used only as a fallback, and only on an exact repo and
        // dir match.
        if (guided is null && SelectedNode?.MountLibrary is { } navigator
            && navigator.Repo == Repo?.Path && navigator.Dir == Dir)
            guided = navigator;
        return guided;
    }
    [RelayCommand]
    Task MountLibrary() => Guard(async () =>
    {
        if (SelectedLibrary() is not { } library || Branch?.Name is not { } branch)
        {
            Say("Select a document library and branch first", true);
            return;
        }
        await MountAndOpen(library, branch);
    });
    void RefreshMountActions(BinderNodeVm? node)
    {
        if (node is null) return;
        // Mount buttons appear only outside the browser and on nodes that carry both a library and
        // a branch.
        node.ShowMountActions = !OperatingSystem.IsBrowser()
            && node.MountLibrary is not null
            && node.Branch is not null;
        RefreshMountStatus(node);
    }
    internal void RefreshMountStatus(BinderNodeVm node)
        => node.Mounted = mounts.Any(m => m.Library == node.MountLibrary && m.Branch == node.Branch);
    [RelayCommand]
    Task MountNavigatorLibrary(BinderNodeVm node) => Guard(async () =>
    {
        if (!AgentOnline)
        {
            Say("Mounting needs the desktop evvilix executable. Place it beside EvviLixDesktop and refresh.", true);
            return;
        }
        if (node.MountLibrary is not { } library || node.Branch is not { } branch)
            return;
        // An existing mount is opened directly, without asking again.
        var mount = mounts.Find(m => m.Library == library && m.Branch == branch);
        if (mount is not null)
            OpenMount(mount);
        else
            await MountAndOpen(library, branch);
    });
    async Task MountAndOpen(DocumentLibrary lib, string branch)
    {
        // The auto-mount checkbox is prefilled from any saved preference for the same repo, dir
        // and branch. Cancelling the form returns before anything is mounted.
        var preferences = Preferences();
        var previous = preferences.Find(p => p.Repo == lib.Repo && p.Dir == lib.Dir && p.Branch == branch);
        var a = await Ask(new FormSpec("Mount " + lib.Name, lib.Repo + " · " + branch, "Mount", [
            new FormField("Mount automatically after sign-in", previous?.Automatic == true ? "true" : "false", null, null, false, false, true, false)]));
        if (a is null) return;
        var mount = await ActivateMount(lib, branch);
        // The old entry is replaced so each library and branch keeps one preference, saved only
        // after activation succeeds.
        if (previous is not null) preferences.Remove(previous);
        preferences.Add(new MountPreference(lib.Repo, lib.Dir, branch, a[0] == "true"));
        SavePreferences(preferences);
        Say($"Mounted {lib.Name} on {branch}.");
        OpenMount(mount);
    }
    void OpenMount(LibraryMount mount)
        => OpenLibraryFolder(mount.ExplorerId is null ? mount.Folder : "shell:::" + mount.ExplorerId);
    public Action<string> OpenLibraryFolder { get; set; } = OS.Open;
    async Task<LibraryMount> ActivateMount(DocumentLibrary lib, string branch)
    {
        if (mounts.Find(m => m.Library == lib && m.Branch == branch) is { } existing)
            return existing;
        // The id hashes server, user, repo, dir and branch, so each combination gets its own root,
        // image and lock.
        var id = Digest(Server.BaseUrl + "\n" + User.Name + "\n" + lib.Repo + "\n" + lib.Dir + "\n" + branch);
        var root = Path.Combine(MountHome, lib.Name + "-" + id);
        string? volume = null;
        if (OperatingSystem.IsMacOS())
        {
            Directory.CreateDirectory(MountHome);
            // On macOS the working copy lives inside a sparse bundle disk image, under .working on
            // the mounted volume.
            volume = await MountImage(id, root + ".sparsebundle", lib.Name);
            root = Path.Combine(volume, ".working");
        }
        var mount = new LibraryMount(lib, branch, root) { MacVolume = volume };
        // Without workspace.db the agent creates a fresh mount. Otherwise the saved workspace must
        // match server, branch and repo before it is reused.
        if (!File.Exists(Path.Combine(Brand.StateDir(root), "workspace.db")))
            await Agent.LibraryMount(root, Server.BaseUrl, lib, branch, "lib-" + id);
        else
        {
            var status = await Agent.Status(root);
            if (status.Server != Server.BaseUrl || status.Branch != branch || status.Repo != lib.Repo)
                throw new IOException("The saved mount belongs to a different branch or server.");
        }
        Directory.CreateDirectory(mount.Folder);
        // Plain mounts lock inside their state directory, while image mounts lock beside the image
        // in MountHome. FileShare.None makes a second open of the same lock fail, and the stream
        // is held as the mount's lease.
        var lockPath = volume is null ? Path.Combine(Brand.StateDir(root), "mount.lock") : Path.Combine(MountHome, id + ".lock");
        mount.Lease = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            // A symbolic link named after the library at the volume root points to the working
            // folder.
            if (volume is not null && !Directory.Exists(Path.Combine(volume, lib.Name)))
                Directory.CreateSymbolicLink(Path.Combine(volume, lib.Name), mount.Folder);
            if (OperatingSystem.IsWindows())
                mount.ExplorerId = ExplorerLibrary.Register(mount.Folder, lib.Name + "-" + branch);
            // A saved snooze time is restored; text that does not parse is ignored.
            if (File.Exists(mount.ReminderFile)
                && DateTime.TryParseExact(File.ReadAllText(mount.ReminderFile), "O", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var reminder))
                mount.RemindAfter = reminder;
            // Only plain mounts are watched. Image mounts are rechecked on CheckMounts'
            // five-second schedule instead.
            if (volume is null)
                WatchMount(mount);
            mounts.Add(mount);
            RefreshMountActions(SelectedNode);
            return mount;
        }
        catch
        {
            // A failed activation releases the watcher, the lock and the Explorer registration
            // before rethrowing, and the mount is never added.
            mount.Watcher?.Dispose();
            mount.Lease?.Dispose();
            if (mount.ExplorerId is not null && OperatingSystem.IsWindows())
                ExplorerLibrary.Remove(mount.ExplorerId);
            throw;
        }
    }
    static void WatchMount(LibraryMount mount)
    {
        var watcher = new FileSystemWatcher(mount.Folder)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        // Every file event, and also watcher errors such as buffer overflow, marks the mount dirty
        // so the next CheckMounts queries its status.
        watcher.Created += (_, _) => mount.Dirty = true;
        watcher.Changed += (_, _) => mount.Dirty = true;
        watcher.Deleted += (_, _) => mount.Dirty = true;
        watcher.Renamed += (_, _) => mount.Dirty = true;
        watcher.Error += (_, _) => mount.Dirty = true;
        watcher.EnableRaisingEvents = true;
        mount.Watcher = watcher;
    }
    static async Task<string> DiskImage(params string[] args)
    {
        // Arguments go in as separate entries, so no shell quoting is involved.
        var start = new ProcessStartInfo("/usr/bin/hdiutil")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in args) start.ArgumentList.Add(argument);
        using var proc = Process.Start(start)!;
        // Both streams are read at the same time before the wait, so a full pipe cannot stall the
        // process.
        var output = proc.StandardOutput.ReadToEndAsync();
        var error = proc.StandardError.ReadToEndAsync();
        await proc.WaitForExitAsync();
        // A non-zero exit raises the trimmed error output as an IOException.
        if (proc.ExitCode != 0) throw new IOException((await error).Trim());
        return await output;
    }
    static bool DocumentPath(LibraryMount mount, string path)
    {
        var name = Path.GetFileName(path);
        // A document must sit under the library dir, and Office lock files ("~$") and .tmp files
        // are excluded.
        return (mount.Library.Dir.Length == 0 || path.StartsWith(mount.Library.Dir + "/", StringComparison.Ordinal))
            && !name.StartsWith("~$", StringComparison.Ordinal) && !name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
    }
    static async Task Snapshot(LibraryMount mount, StatusEntry entry)
    {
        // Deleted or conflicted entries have no content to keep.
        if (entry.State is "deleted" or "conflict") return;
        var path = Path.Combine(mount.Root, entry.Path);
        if (!File.Exists(path)) return;
        // Drafts are content-addressed under drafts/<path>/<hash><ext>, so identical content is
        // stored once.
        var draftDir = Path.Combine(Brand.StateDir(mount.Root), "drafts", entry.Path);
        Directory.CreateDirectory(draftDir);
        // Read, Write and Delete sharing lets the editing application keep working while the file is
        // hashed.
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(source));
        var destination = Path.Combine(draftDir, hash + Path.GetExtension(path));
        if (File.Exists(destination)) return;
        // The stream is rewound after hashing so the copy starts at the beginning.
        source.Position = 0;
        var temporary = destination + "." + Guid.NewGuid().ToString("N");
        try
        {
            await using (var output = File.Create(temporary))
                await source.CopyToAsync(output);
            File.Move(temporary, destination);
        }
        finally
        {
            // A temporary file left by a failed copy or move is removed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
    async Task CheckMounts()
    {
        // A tick that arrives while a check is still running, or after shutdown, does nothing.
        if (checkingMounts || mountsClosed) return;
        checkingMounts = true;
        try
        {
            // The loop iterates a copy because ReleaseMount can change the list.
            var live = mounts.ToArray();
            foreach (var mount in live)
            {
                if (mountsClosed) return;
                if (mount.Releasing) continue;
                try
                {
                    // An ejected volume or an Explorer unmount request releases the mount, but not
                    // while a prompt is open or the UI is busy; later ticks retry.
                    var volumeRemoved = mount.MacVolume is not null && !Directory.Exists(mount.Root);
                    var unmountRequested = OperatingSystem.IsWindows() && mount.ExplorerId is not null
                        && ExplorerLibrary.UnmountRequested(mount.ExplorerId);
                    if (volumeRemoved || unmountRequested)
                    {
                        if (!mount.PromptOpen && !Busy)
                            await ReleaseMount(mount, volumeRemoved);
                        continue;
                    }
                    var now = DateTime.UtcNow;
                    // Plain mounts are skipped while clean and not yet due. Image mounts have no
                    // watcher and are throttled only by CheckAfter.
                    if (now < mount.CheckAfter || (mount.MacVolume is null && !mount.Dirty && now < mount.NextSync)) continue;
                    if (mount.MacVolume is not null) mount.CheckAfter = now.AddSeconds(5);
                    mount.Dirty = false;
                    // For plain mounts syncDue is always true here; image mounts sync at most once
                    // a minute.
                    var syncDue = mount.MacVolume is null || now >= mount.NextSync;
                    if (syncDue) mount.NextSync = now.AddMinutes(1);
                    var status = await Agent.Status(mount.Root);
                    var changed = status.Files.Where(f => DocumentPath(mount, f.Path)).ToList();
                    foreach (var entry in changed) await Snapshot(mount, entry);
                    // Sync runs only when there are no document changes. Changed mounts go to the
                    // commit prompt instead.
                    if (changed.Count == 0)
                    {
                        if (syncDue)
                        {
                            mount.NextSync = DateTime.UtcNow.AddMinutes(1);
                            await Agent.Sync(mount.Root);
                        }
                        continue;
                    }
                    // A prompt opens only without conflicts, with no other prompt open and after
                    // the snooze ends. It is not awaited, so the loop finishes and later ticks see
                    // PromptOpen.
                    if (!status.Conflicts.Any() && changed.Count > 0 && !Busy)
                        if (mounts.All(m => !m.PromptOpen) && DateTime.UtcNow >= mount.RemindAfter && !mountsClosed)
                            Guard(() => PromptCommit(mount, changed));
                }
                catch (Exception e) { Say($"{mount.Library.Name} ({mount.Branch}): {e.Message}", true); }
            }
        }
        finally { checkingMounts = false; }
    }
    async Task PromptCommit(LibraryMount mount, List<StatusEntry> changes)
    {
        // PromptOpen stays set for the whole dialog and commit, and the finally block clears it.
        if (mount.PromptOpen || changes.Count == 0) return;
        mount.PromptOpen = true;
        try
        {
            var a = await Ask(new FormSpec("Document changes",
                mount.Library.Name + " · " + mount.Branch + "\n" + string.Join("\n", changes.Select(f => f.State + "  " + f.Path)),
                "Apply",
                [
                    new FormField("Action", "Commit version", ["Commit version", "Snooze 30 minutes"]),
                    new FormField("Change note", "Update " + mount.Library.Name)
                ]));
            // The mount may have been released or its volume ejected while the dialog was open.
            if (mountsClosed || !mounts.Contains(mount) || (mount.MacVolume is not null && !Directory.Exists(mount.Root)))
                return;
            // Any answer, including cancel or snooze, sets and saves a 30-minute reminder, so a
            // failed commit also stays snoozed.
            mount.RemindAfter = DateTime.UtcNow.AddMinutes(30);
            File.WriteAllText(mount.ReminderFile, mount.RemindAfter.ToString("O"));
            if (a is null || a[0] != "Commit version" || mountsClosed || !mounts.Contains(mount)) return;
            var status = await Agent.Status(mount.Root);
            // The commit is refused if the working copy moved to another branch or repo since
            // mounting.
            if (status.Branch != mount.Branch || status.Repo != mount.Library.Repo)
                throw new IOException("Mount branch changed.");
            var untracked = changes.Where(f => f.State == "untracked").Select(f => f.Path).ToList();
            if (untracked.Count > 0) await Agent.Add(mount.Root, untracked);
            var changed = await Agent.CommitDocuments(mount.Root, a[1], changes.Select(f => f.Path).ToList());
            // A successful commit clears the snooze, so the next change prompts at once.
            mount.RemindAfter = DateTime.MinValue;
            File.Delete(mount.ReminderFile);
            Say($"Committed {mount.Library.Name} on {mount.Branch} as @{changed.Number}");
            await LoadFiles();
        }
        finally { mount.PromptOpen = false; }
    }
}
