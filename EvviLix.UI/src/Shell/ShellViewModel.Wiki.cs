using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;

namespace EvviLix.UI.Shell;

public sealed partial class ShellViewModel : ObservableObject
{
    // Attachments show too: a case is text before it is anything else,
    // and a log or a screenshot belongs next to the paragraph that
    // explains it. Newest first: people look for what they just added.
    void LoadCaseAttachments(WorkItem it)
    {
        CaseAttachments.Clear();
        // A missing list counts as empty, and the list is walked backwards so the newest
        // attachment comes first.
        foreach (var a in (it.Attachments ?? new List<ItemAttachment>()).AsEnumerable().Reverse())
        {
            var vm = new TicketAttachmentVm(it.Number, a);
            CaseAttachments.Add(vm);
            // Thumbnails are only fetched for images up to 32 MiB (33,554,432 bytes). A larger
            // image still gets a row, just without a preview.
            if (vm.IsImage && a.Size <= 32L * 1024 * 1024)
            {
                // Cached per (ticket number, attachment id), so reopening a case reuses the
                // decoded bitmap instead of downloading again.
                if (thumbs.TryGetValue((it.Number, a.Id), out var cached)) vm.Thumb = cached;
                else _ = LoadThumb(vm);
            }
        }
        CaseHasAttachments = CaseAttachments.Count > 0;
        CaseAttachmentsHeader = CaseAttachments.Count == 0 ? "Attachments" : $"Attachments ({CaseAttachments.Count})";
    }

    /// <summary>
    /// Started without being awaited. Any failure in the download or decode is swallowed, and the
    /// row keeps no thumbnail.
    /// </summary>
    async Task LoadThumb(TicketAttachmentVm vm)
    {
        try
        {
            using var stream = new MemoryStream(await Server!.ItemAttachmentBytes(vm.ItemNumber, vm.A.Id));
            // Decoded at 240 pixels wide, so a large screenshot is not held in memory at full
            // size.
            var decoded = Avalonia.Media.Imaging.Bitmap.DecodeToWidth(stream, 240);
            // The cache is filled before the row is updated, so a later load of the same case
            // finds it even if this row is gone.
            thumbs[(vm.ItemNumber, vm.A.Id)] = decoded;
            vm.Thumb = decoded;
        }
        catch (Exception) { }
    }

    public Task<byte[]> CaseAttachmentBytes(TicketAttachmentVm a) => Server!.ItemAttachmentBytes(a.ItemNumber, a.A.Id);

    [RelayCommand]
    Task OpenCaseAttachment(TicketAttachmentVm a) => Guard(async () =>
    {
        if (a == null) return;
        // Download once and keep the file, so Open is instant after the first
        // time instead of pulling the same bytes every click.
        var dir = Path.Combine(Path.GetTempPath(), "evvilix-attachments", $"{a.ItemNumber}-{a.A.Id}");
        Directory.CreateDirectory(dir);
        // Characters the file system rejects become '_': for example "logs/run.txt" is saved as
        // "logs_run.txt".
        var safe = string.Concat(a.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // An empty name would make the path the folder itself, so it falls back to "attachment".
        var path = Path.Combine(dir, safe.Length > 0 ? safe : "attachment");
        // An existing file is reused as it is and is never downloaded again.
        if (!File.Exists(path)) await File.WriteAllBytesAsync(path, await CaseAttachmentBytes(a));
        // Only the kinds of file a ticket is known to carry are handed to
        // their viewer directly; anything else is shown in its folder, so
        // a program or script attached to a ticket never starts on a click.
        var known = MediaType(path) != "application/octet-stream";
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(known ? path : dir) { UseShellExecute = true });
        Say(known ? "Opened " + a.Name : "Saved " + a.Name + " to " + dir);
    });

    // Cases are something filled in around a conversation, where there
    // is no repo and no changelist: they need their own way to attach.
    // The file is recorded against this case and nothing else.
    [RelayCommand]
    Task AttachCaseFile() => Guard(async () =>
    {
        // Returns quietly when the pick gives nothing back, for example when it is cancelled.
        if (await PickFile() is not var (fileName, data)) return;
        var type = MediaType(fileName);
        // An image or a recording is usually proof of something, so it
        // is worth putting where the work is described; everything else
        // stays out of the way as a plain attachment.
        await AttachToCase(fileName, type, data, null, type.StartsWith("image/") || type.StartsWith("video/"));
    });

    /// <summary>
    /// Decided by extension alone and case-insensitively: "SHOT.PNG" is image/png, and a name
    /// without an extension is octet-stream.
    /// </summary>
    public static string MediaType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        ".mp4" => "video/mp4",
        ".webm" => "video/webm",
        ".mov" => "video/quicktime",
        ".mkv" => "video/x-matroska",
        ".wav" => "audio/wav",
        ".mp3" => "audio/mpeg",
        ".txt" or ".log" => "text/plain",
        ".md" => "text/markdown",
        ".json" => "application/json",
        ".pdf" => "application/pdf",
        ".zip" => "application/zip",
        _ => "application/octet-stream",
    };

    /// Attach bytes to the case being viewed. A picked file and a
    /// screen recording both come through here, so the two can never
    /// drift apart in what they record.
    public async Task AttachToCase(string name, string type, byte[] data, int? caret, bool insertReference)
    {
        // An older version of a ticket is read-only, so nothing is attached to it.
        if (CurrentCase is not { Item: var it } || ViewingVersion)
        {
            Say("Open the current version of a ticket to attach files", true);
            return;
        }
        // Integer KB, at least 1: 500 bytes shows "1 KB", and 2,560 bytes shows "2 KB".
        Say($"Uploading {name} ({Math.Max(1, data.Length / 1024)} KB)…");
        var a = await Server.AddItemAttachment(it.Number, name, type, data);
        var reference = new TicketAttachmentVm(it.Number, a).Reference;
        // The new body is built from EdBody before the reload and assigned after it, then
        // committed. Without insertReference the body is left alone.
        var body = insertReference ? InsertAt(EdBody, caret, reference) : null;
        await ReloadCaseKeeping(it.Number, Of(it));
        if (body != null)
        {
            EdBody = body;
            await CommitCaseFields();
        }
        Say($"#{it.Number}: attached {name}");
    }

    public void InsertCaseReference(string reference, int? caret)
    {
        if (ViewingVersion || CurrentCase == null) return;
        EdBody = InsertAt(EdBody, caret, reference);
        // The commit is not awaited, so the caller returns at once.
        _ = CommitCaseFields();
    }

    static string InsertAt(string? body, int? caret, string text)
    {
        body ??= "";
        // A missing, negative or past-the-end caret appends at the end. The old text is trimmed
        // and a blank line separates it: "Steps  " becomes "Steps\n\n" + text + "\n". An empty or
        // blank body gives just text + "\n".
        if (caret is not { } at || at < 0 || at > body.Length)
            return body.TrimEnd() + (body.Trim().Length > 0 ? "\n\n" : "") + text + "\n";
        var before = body[..at];
        var after = body[at..];
        // Keep it on its own line: something embedded mid-sentence reads
        // as a URL the user meant to type and cannot.
        var sep = before.Length == 0 || before.EndsWith('\n') ? "" : "\n";
        var tail = after.StartsWith('\n') ? "" : "\n";
        return before + sep + text + tail + after;
    }

    public string RecordPauseText => RecordingPaused ? "Resume" : "Pause";

    [RelayCommand]
    Task ToggleRecording() => Recording ? Guard(MediaStop) : StartRecording();

    [RelayCommand]
    Task StartRecording() => Guard(async () =>
    {
        // RecordingBusy also covers the awaits below, so a second start cannot slip in while the
        // first is still starting.
        if (Recording || RecordingBusy) return;
        if (CurrentCase is not { Item: var it } || ViewingVersion)
        {
            Say("Open the current version of a ticket to record", true);
            return;
        }
        var ffmpeg = Ffmpeg.Locate();
        if (ffmpeg == null)
        {
            Say("Screen recording needs ffmpeg. Install it (Windows: winget install Gyan.FFmpeg) or set EVVILIX_FFMPEG to the path of ffmpeg.exe, then try again.", true);
            return;
        }
        RecordingBusy = true;
        try
        {
            var mic = await Ffmpeg.Microphone(ffmpeg);
            var dir = Path.Combine(Path.GetTempPath(), "evvilix-recordings",
                $"{it.Number}-{DateTime.Now:yyyyMMdd-HHmmss}");
            var r = new ScreenRecorder(ffmpeg, mic, dir);
            await r.Start();
            // State is only set once Start has succeeded. A failed start leaves no recorder behind
            // and Recording stays false.
            recorder = r;
            recordingItem = it.Number;
            recordingFfmpeg = ffmpeg;
            Recording = true;
            RecordingPaused = false;
            RecordingTime = "00:00";
            // Created once and reused across recordings. It ticks four times a second and reads
            // whichever recorder is current.
            recordingTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Normal, (_, _) =>
            {
                if (recorder is { } rec)
                    RecordingTime = rec.Elapsed.ToString(rec.Elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");
            });
            recordingTimer.Start();
            // A recording without a microphone is reported as a warning.
            Say(mic != null ? "Recording the screen and " + mic + " (Ctrl+Shift+R stops)"
                : "Recording the screen WITHOUT audio: ffmpeg found no microphone", mic == null);
        }
        finally { RecordingBusy = false; }
    });

    [RelayCommand]
    Task PauseRecording() => Guard(async () =>
    {
        // Ignored while a start, pause or resume is still running.
        if (recorder is not { } r || RecordingBusy) return;
        RecordingBusy = true;
        try
        {
            if (r.Paused) { await r.Resume(); Say("Recording resumed"); }
            else { await r.Pause(); Say("Recording paused"); }
            // Taken from the recorder, so the button text follows what actually happened.
            RecordingPaused = r.Paused;
        }
        finally { RecordingBusy = false; }
    });

    public void AgentUpdatedCase(ulong n)
    {
        // Runs on the UI thread, where the bound properties and collections are changed.
        Dispatcher.UIThread.Post(async () =>
        {
            // The open case is only reloaded when it is the one that changed. The list is
            // refreshed either way.
            if (CurrentCase is { } c && c.Item.Number == n) await ReloadCaseKeeping(n, Of(c.Item));
            await Refresh();
        });
    }

    public ObservableCollection<WikiScopeVm> WikiScopes { get; } = new();
    public ObservableCollection<WikiInfo> WikiPages { get; } = new();
    public ObservableCollection<WikiRevRowVm> WikiHistory { get; } = new();

    public bool IsWikiView => WikiMode == "view";
    public bool IsWikiEdit => WikiMode == "edit";
    public bool IsWikiHistory => WikiMode == "history";
    public bool HasWikiPage => WikiCurrent != null;
    public bool HasWikiBanner => WikiBanner.Length > 0;
    public bool WikiHasConflict => WikiConflict != null;
    public bool HasWikiPages => wikiAll.Count > 0;
    /// <summary>
    /// The title is compared trimmed and the text exactly, so a trailing space in the title alone
    /// does not count as a change.
    /// </summary>
    public bool WikiDirty => IsWikiEdit && (WikiEditText != wikiStartText || WikiEditTitle.Trim() != wikiStartTitle);

    /// The address of a page from its title: what a [[link]] points at, so
    /// two pages cannot exist that only differ in a capital letter.
    public static string Slugify(string title)
    {
        var sb = new StringBuilder();
        // Runs of anything but letters and digits collapse to one '-', and leading and trailing
        // ones are dropped. For example "  CAN-FD: Bring up! " becomes "can-fd-bring-up". A title
        // with no letters or digits gives "".
        foreach (var c in title.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        return sb.ToString().TrimEnd('-');
    }

    [RelayCommand]
    Task ShowWiki() => Guard(async () =>
    {
        AdminOpen = CaseOpen = DeskOpen = false;
        CentreTab = WikiTab;
        await EnsureWikiScopes();
    });

    // The work you came from, then the whole server.
    async Task EnsureWikiScopes()
    {
        var scopes = new List<WikiScopeVm>();
        if (Repo != null)
        {
            scopes.Add(new WikiScopeVm("Repo " + Repo.Path, Repo.Path));
            // The depot is the first path segment: "//proj/fw/main" gives "//proj".
            var depot = "//" + Repo.Path.TrimStart('/').Split('/')[0];
            scopes.Add(new WikiScopeVm("Depot " + depot, depot));
        }
        // The server-wide wiki is the empty scope.
        scopes.Add(new WikiScopeVm("Server " + ServerName, ""));
        // The list is only rebuilt when the scopes differ. Otherwise the pages are reloaded only
        // if the shown scope is not the selected one.
        if (!WikiScopes.Select(s => s.Scope).SequenceEqual(scopes.Select(s => s.Scope)))
        {
            WikiScopes.Clear();
            foreach (var s in scopes) WikiScopes.Add(s);
            WikiScope = WikiScopes[0];
        }
        else if (WikiScope == null) WikiScope = WikiScopes[0];
        else if (wikiShownScope != WikiScope.Scope) await LoadWikiPages(null);
    }

    void ListWikiPages(string? keep)
    {
        // Lowered in finally, so it cannot stay raised if the rebuild throws.
        wikiListing = true;
        try
        {
            var filter = WikiFilter.Trim();
            WikiPages.Clear();
            foreach (var p in wikiAll.Where(p =>
                         filter.Length == 0 || p.Title.Contains(filter, StringComparison.OrdinalIgnoreCase)))
                WikiPages.Add(p);
            // If the kept page is null or filtered out, nothing is selected.
            SelectedWikiPage = WikiPages.FirstOrDefault(p => p.Slug == keep);
        }
        finally { wikiListing = false; }
    }

    /// The title list under the scope, in page order, and [[links]]
    /// complete against it.
    async Task LoadWikiPages(string? select)
    {
        if (WikiScope is not { } scope) return;
        wikiShownScope = scope.Scope;
        wikiAll = await Server!.WikiList(scope.Scope);
        WikiTitles = wikiAll.Select(p => p.Title).ToList();
        WikiSlugs = wikiAll.Select(p => p.Slug).ToList();
        OnPropertyChanged(nameof(HasWikiPages));
        // An unknown or null slug falls back to the first page.
        var page = wikiAll.FirstOrDefault(p => p.Slug == select) ?? wikiAll.FirstOrDefault();
        // A filter left over from what used to be here would hide the page
        // just selected: reaching a page through an answer or the unknown
        // links always opens it.
        if (page != null && WikiFilter.Trim().Length > 0
            && !page.Title.Contains(WikiFilter.Trim(), StringComparison.OrdinalIgnoreCase))
            WikiFilter = "";
        ListWikiPages(page?.Slug);
        if (page == null)
        {
            WikiCurrent = null;
            WikiMode = "view";
            WikiBanner = "";
            WikiTitle = scope.Label + ": no pages yet";
            WikiMeta = "";
            WikiText = "Use **New page…** to start this wiki. Pages are Markdown: `#` headings, lists, tables, "
                     + "code blocks, and `[[Page title]]` links to other pages. Every save is kept as a revision.";
            return;
        }
        await OpenWikiPage(page.Slug, null);
    }

    /// One page, at its head or at an old revision.
    async Task OpenWikiPage(string slug, uint? rev)
    {
        if (WikiScope is not { } scope) return;
        var p = await Server!.WikiPage(scope.Scope, slug, rev);
        WikiCurrent = p;
        WikiMode = "view";
        WikiConflict = null;
        WikiHasDraft = false;
        WikiTitle = p.Title;
        var count = p.History.Count;
        WikiMeta = $"{scope.Label} · revision {p.Rev}"
                   + (rev == (uint)count || rev == null ? "" : $" of {count}")
                   + $" · {p.Author}, {Time.Relative(p.UpdatedNs)}";
        WikiText = p.Text;
        // A draft kept from earlier is always offered on the page it is
        // for: leaving while editing keeps it here, and nothing else in
        // the list makes it visible.
        var draft = rev == null || rev == (uint)count ? wikiDrafts.Get(DraftKey(scope.Scope, p.Slug)) : null;
        WikiBanner = draft == null ? rev == null || rev == (uint)count
            ? "" : $"You are looking at revision {rev}, not the current one ({count})."
            : $"You have an unsaved draft of this page from {DraftTime(draft)}: Edit brings it back.";
        WikiHistory.Clear();
        // History is listed newest first.
        foreach (var r in p.History.AsEnumerable().Reverse()) WikiHistory.Add(new WikiRevRowVm(r));
    }

    /// Where a [[link]] takes you: a page there is in this wiki, or a
    /// name that is not a page yet: the link opens a new page with that
    /// name, and saving it is what makes it exist. Anything else is an
    /// address to open in the browser.
    public void FollowLink(string target) => Guard(async () =>
    {
        if (!target.StartsWith("wiki:"))
        {
            OpenUrl?.Invoke(target);
            return;
        }
        // Drops the 5-character "wiki:" prefix: "wiki: Release notes " becomes "Release notes".
        var title = target[5..].Trim();
        var slug = Slugify(title);
        if (CentreTab != WikiTab) await ShowWikiAsync();
        if (wikiAll.FirstOrDefault(p => p.Slug == slug) is { } page)
        {
            LeaveWikiEdit();
            // A page hidden by the filter is reloaded by slug, which clears the filter.
            if (WikiPages.Contains(page)) SelectedWikiPage = page;
            else await LoadWikiPages(slug);
        }
        else
        {
            StartWikiEdit(null, title, "# " + title + "\n\n");
            // StartWikiEdit sets WikiHasDraft when it brought a draft back. In that case its
            // banner already says so.
            if (!WikiHasDraft) Say("No page '" + title + "' yet: write it and Save to create it");
        }
    });

    async Task ShowWikiAsync()
    {
        AdminOpen = CaseOpen = DeskOpen = false;
        CentreTab = WikiTab;
        await EnsureWikiScopes();
    }

    /// Wired by the window, which owns the browser.
    public Action<string>? OpenUrl { get; set; }

    /// <summary>
    /// The server address is part of the key, so the same page on two servers keeps two drafts.
    /// </summary>
    string DraftKey(string scope, string page) => $"{Server!.BaseUrl}|{scope}|{page}";

    static string DraftTime(WikiDraft d)
    {
        // Draft times are stored as UTC ticks and shown in local time.
        var t = new DateTime(d.SavedTicks, DateTimeKind.Utc).ToLocalTime();
        return t.Date == DateTime.Now.Date ? t.ToString("HH:mm") : t.ToString("d MMM, HH:mm");
    }

    void StartWikiEdit(WikiPage? p, string title, string text)
    {
        // Runs first, so unsaved work on the previous page is announced before its fields are
        // replaced.
        LeaveWikiEdit();
        var scope = WikiScope?.Scope ?? "";
        wikiEditBase = p?.Rev;
        wikiEditSlug = p?.Slug;
        wikiStartTitle = title;
        wikiStartText = text;
        // Kept empty while the fields are filled in. WikiEdited ignores an empty key, so this
        // cannot write or drop a draft under the previous page's key.
        wikiDraftKey = "";
        WikiConflict = null;
        // A new page's draft is keyed "+" and its slug, so "Release Notes" becomes
        // "+release-notes" and never mixes with an existing page's draft.
        var key = DraftKey(scope, p?.Slug ?? "+" + Slugify(title));
        // A draft identical to the starting text is not treated as unsaved work.
        if (wikiDrafts.Get(key) is { } draft && (draft.Text != text || draft.Title != title))
        {
            // Unsaved work from before (a lost connection, a closed window)
            // comes back here rather than being silently thrown away.
            WikiEditTitle = draft.Title;
            WikiEditText = draft.Text;
            WikiEditComment = draft.Comment;
            // The draft keeps the revision it started from, so saving it still detects later saves
            // by others.
            if (p != null) wikiEditBase = draft.BaseRev ?? p.Rev;
            WikiHasDraft = true;
            WikiBanner = $"Your unsaved draft from {DraftTime(draft)} is back."
                         + (p == null || wikiEditBase == p.Rev ? ""
                            : $" The page has been saved since you started it (it is at revision {p.Rev} now): Save shows what changed before anything is overwritten.");
        }
        else
        {
            WikiEditTitle = title;
            WikiEditText = text;
            WikiEditComment = "";
            WikiHasDraft = false;
            WikiBanner = p == null ? "New page" : "";
        }
        wikiDraftKey = key;
        WikiMode = "edit";
        WikiEdited();
    }

    /// Called on every change while editing: keeps the status line
    /// right and keeps the draft on disk current, so a crash or a
    /// dead connection loses at most what was being typed a second ago.
    void WikiEdited()
    {
        if (!IsWikiEdit || wikiDraftKey.Length == 0) return;
        var dirty = WikiDirty;
        WikiEditStatus = dirty
            ? "Unsaved changes · kept as a draft on this computer"
            : wikiEditBase is { } b ? $"No changes since revision {b}" : "New page · nothing to save yet";
        // Text back at its starting state removes the draft instead of keeping a copy.
        if (dirty) wikiDrafts.Set(wikiDraftKey,
            new WikiDraft(WikiEditTitle, WikiEditText, WikiEditComment, wikiEditBase, DateTime.UtcNow.Ticks));
        else wikiDrafts.Remove(wikiDraftKey);
    }

    void LeaveWikiEdit()
    {
        if (!WikiDirty) return;
        // Unsaved changes survive leaving the page: they are already a
        // draft, and this says so rather than asking about them.
        var name = WikiEditTitle.Trim().Length > 0 ? WikiEditTitle.Trim() : "the new page";
        Say(wikiEditSlug != null
            ? $"Your unsaved changes to '{name}' are kept as a draft: Edit the page to carry on"
            : $"Your unsaved page '{name}' is kept as a draft: New page… with the same title brings it back");
        WikiMode = "view";
    }

    [RelayCommand]
    Task WikiNewPage() => Guard(async () =>
    {
        if (CentreTab != WikiTab) await ShowWikiAsync();
        var r = await Ask!(new FormSpec("New wiki page",
            "Creates a page in the " + (WikiScope?.Label ?? "server") + " wiki. You write it in the editor next,"
            + " with a live preview.", "Create", new List<FormField> {
                new("Title", wikiAll.Count == 0 ? "Home" : "", Hint: "e.g. CAN-FD bring-up guide") }));
        // A cancelled form or a blank title does nothing.
        if (r == null || r[0].Trim().Length == 0) return;
        var title = r[0].Trim();
        // Titles differing only in case or punctuation share a slug, so the existing page opens
        // instead.
        if (wikiAll.FirstOrDefault(p => p.Slug == Slugify(title)) is { } exists)
        {
            LeaveWikiEdit();
            await LoadWikiPages(exists.Slug);
            Say("'" + exists.Title + "' already exists: opened it", true);
        }
        else StartWikiEdit(null, title, "# " + title + "\n\n");
    });

    [RelayCommand]
    void WikiEdit()
    {
        if (WikiCurrent is not { } p) { Say("Open a page first", true); return; }
        // Relies on the banner wording set in OpenWikiPage, so the two must change together.
        if (WikiBanner.StartsWith("You are looking at revision"))
        {
            Say("This is an old revision: use Restore to make it current, or open the current page to edit", true);
            return;
        }
        StartWikiEdit(p, p.Title, p.Text);
    }

    [RelayCommand]
    Task WikiSave() => Guard(async () =>
    {
        if (WikiScope is not { } scope || !IsWikiEdit) return;
        if (WikiEditTitle.Trim().Length == 0) { Say("The page needs a title", true); return; }
        // An empty slug saves a new page. An existing page is saved against the revision it was
        // opened at.
        var slug = wikiEditBase != null && wikiEditSlug != null ? wikiEditSlug : "";
        WikiPage p;
        try
        {
            p = await Server!.WikiSave(scope.Scope, slug, WikiEditTitle.Trim(), WikiEditText,
                WikiEditComment.Trim(), wikiEditBase);
        }
        catch (EvviLixException e) when (e.Kind == "conflict" && slug.Length > 0)
        {
            WikiPage theirs;
            // If their version cannot be fetched, the original conflict is thrown instead.
            try { theirs = await Server!.WikiPage(scope.Scope, slug); } catch (EvviLixException) { throw e; }
            // If the head is still the base revision, there is no newer save to show, so the error
            // goes on to Guard.
            if (theirs.Rev == wikiEditBase) throw;
            WikiConflict = theirs;
            WikiBanner = $"Not saved: {theirs.Author} saved revision {theirs.Rev} of this page"
                         + $" after you started from revision {wikiEditBase}. "
                         + "See what they changed, bring what matters into your text, then save over their revision. Your text is safe here.";
            Say($"Not saved: {theirs.Author} changed {theirs.Title} while you were editing", true);
            return;
        }
        // The draft is only removed after a successful save. After a conflict it stays.
        wikiDrafts.Remove(wikiDraftKey);
        wikiDraftKey = "";
        WikiMode = "view";
        Say($"Saved {p.Title}, revision {p.Rev}");
        await LoadWikiPages(p.Slug);
    });

    /// What the other person changed since the revision this page was
    /// started from, against their text rather than ours.
    [RelayCommand]
    Task WikiShowTheirChanges() => Guard(async () =>
    {
        if (WikiScope is not { } scope || WikiConflict is not { } theirs || wikiEditBase is not { } mine) return;
        // The diff runs from the revision this edit started at to their revision.
        var d = await Server!.WikiDiff(scope.Scope, theirs.Slug, mine, theirs.Rev);
        ShowDiffs($"{theirs.Title} · revision {mine} → {theirs.Rev} · saved by {theirs.Author} while you were editing", new List<FileDiff> { d });
    });

    /// Saves over the other person's revision, on purpose, once what
    /// changed under the editor has been looked at and folded in.
    [RelayCommand]
    Task WikiSaveOver()
    {
        if (WikiConflict is not { } theirs) return Task.CompletedTask;
        // Rebased on their revision, so the save that follows is no longer rejected for their
        // change.
        wikiEditBase = theirs.Rev;
        WikiConflict = null;
        WikiBanner = "";
        return WikiSaveCommand.ExecuteAsync(null);
    }
}
