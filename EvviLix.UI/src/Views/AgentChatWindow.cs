using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using EvviLix.Client;
using EvviLix.UI.Controls;
using EvviLix.UI.Shell;
using System.Diagnostics;
namespace EvviLix.UI.Views;

/// <summary>
/// The workspace HQ for one agent conversation: the live session projected as a transcript, with
/// the approval step in that transcript and the same conversation in the main window's Navigator.
/// </summary>
public sealed partial class AgentChatWindow : Window
{
    /// <summary>
    /// One window per chat. Open consults this before creating another.
    /// </summary>
    static readonly Dictionary<WorkspaceChat, AgentChatWindow> OpenWindows = [];

    /// <summary>Open the chat window, or bring the one that is already open forward.</summary>
    public static void Open(WorkspaceChats session, WorkspaceChat chat)
    {
        if (OpenWindows.TryGetValue(chat, out var open))
        {
            open.Activate();
            return;
        }
        var window = new AgentChatWindow(session, chat);
        OpenWindows.Add(chat, window);
        window.Show();
    }
    readonly WorkspaceChats session;
    readonly WorkspaceChat chat;
    readonly StackPanel transcript;
    readonly ScrollViewer scroll;
    readonly Button jump;
    readonly TextBlock status;
    readonly TextBlock activity;
    readonly HashSet<string> toggled = [];
    readonly HashSet<string> announced = [];
    readonly ComboBox recipient;
    readonly TextBox message;
    readonly MarkdownEditor editor;
    readonly Border editorFrame;
    readonly Button mode;
    readonly Grid body;
    readonly GridSplitter divider;
    readonly DispatcherTimer autosave;
    bool loading;
    readonly Button send;
    readonly Button stop;
    readonly Button review;
    readonly Button file;
    readonly Button archive;
    bool filing;
    readonly CheckBox automatic;
    readonly CheckBox approveAll;
    readonly ProgressBar progress;
    readonly Button settings;
    readonly DispatcherTimer redraw;
    CancellationTokenSource? cancellation;

    /// <summary>
    /// Builds the window around one chat: the status lines on top, the transcript with its
    /// catch-up button, the chat box or document editor under a splitter, and the controls below.
    /// </summary>
    AgentChatWindow(WorkspaceChats session, WorkspaceChat chat)
    {
        this.session = session;
        this.chat = chat;
        Width = 860;
        Height = 760;
        MinWidth = 560;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White;

        status = new TextBlock { FontWeight = FontWeight.SemiBold, Foreground = Ink, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        activity = new TextBlock { Foreground = Dim, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, IsVisible = false };
        progress = new ProgressBar { IsIndeterminate = true, Height = 3, MinHeight = 3, IsVisible = false };
        settings = ActionButton("Model and effort…", Settings);
        archive = new Button { Content = "Archive", Margin = new Thickness(6, 0, 0, 0) };
        archive.Click += async (_, _) => await Try(() =>
        {
            if (chat.IsArchived) session.Reactivate(chat); else session.Archive(chat);
            return Task.CompletedTask;
        });
        var join = ActionButton("Add participant…", Join);
        join.Margin = new Thickness(6, 0, 0, 0);
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0, Children = { settings, join, archive } };
        var top = new DockPanel { Margin = new Thickness(16, 10, 16, 8) };
        DockPanel.SetDock(tools, Dock.Right);
        top.Children.Add(tools);
        top.Children.Add(new StackPanel { Spacing = 2, Children = { status, activity } });
        var header = new Border
        {
            BorderBrush = Rule,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new StackPanel { Children = { top, progress } }
        };

        transcript = new StackPanel { Spacing = 8, Margin = new Thickness(18, 12, 18, 16) };
        scroll = new ScrollViewer { Content = transcript, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        scroll.ScrollChanged += Scrolled;
        jump = new Button
        {
            Content = "↓ Jump to the latest",
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 10)
        };
        jump.Click += (_, _) => Follow();

        message = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 64,
            MaxHeight = 220,
            Margin = new Thickness(16, 8, 16, 0),
            PlaceholderText = "Message the agents. Enter sends, Shift+Enter starts a new line."
        };
        message.TextChanged += (_, _) => Edited();
        // Tunnelled, so Enter is seen before the text box turns it into a new line.
        message.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift) || !send.IsEnabled) return;
            e.Handled = true;
            _ = Try(Send);
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        editor = new MarkdownEditor { Mode = MarkdownEditorMode.Split, Watermark = "Write the request at length. It is saved as you type." };
        editor.TextChanged += Edited;
        editor.SaveRequested += SaveDraft;
        editorFrame = new Border { BorderBrush = Rule, BorderThickness = new Thickness(1), Margin = new Thickness(16, 4, 16, 0), Child = editor };
        divider = new GridSplitter { Height = 6, Background = Panel, ResizeDirection = GridResizeDirection.Rows };

        body = new Grid { RowDefinitions = new RowDefinitions("*,Auto,Auto") };
        var reading = new Panel { Children = { scroll, jump } };
        Grid.SetRow(divider, 1);
        var writing = new Panel { Children = { message, editorFrame } };
        Grid.SetRow(writing, 2);
        body.Children.Add(reading);
        body.Children.Add(divider);
        body.Children.Add(writing);

        recipient = new ComboBox { MinWidth = 150, VerticalAlignment = VerticalAlignment.Center };
        recipient.SelectionChanged += (_, _) => Refresh();
        mode = new Button { VerticalAlignment = VerticalAlignment.Center };
        mode.Click += (_, _) => SwitchMode(!chat.DocumentMode);
        automatic = new CheckBox { Content = "Auto-merge into main", VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(automatic, "Merge this chat's work into main without a second approval once the agents report it complete.");
        automatic.IsCheckedChanged += (_, _) => session.SetAutoMerge(chat, automatic.IsChecked == true);
        approveAll = new CheckBox { Content = "Approve automatically", VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(approveAll, "Tool calls in this chat run without asking.");
        approveAll.IsCheckedChanged += (_, _) => session.SetAutoApprove(chat, approveAll.IsChecked == true);
        var options = new WrapPanel { Margin = new Thickness(16, 8, 16, 0) };
        foreach (var control in new Control[] { new TextBlock { Text = "To", Foreground = Dim, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) },
                     recipient, mode, automatic, approveAll })
        {
            if (control is not TextBlock) control.Margin = new Thickness(0, 0, 14, 4);
            options.Children.Add(control);
        }

        review = ActionButton("Review and merge…", Review);
        ToolTip.SetTip(review, "Commit the thread's work, open its review and merge it into main once approved.");
        file = ActionButton("File as issue…", FileIssue);
        ToolTip.SetTip(file, "Summarize this chat into an issue that you edit before it is filed.");
        stop = new Button { Content = "Stop" };
        stop.Click += (_, _) => cancellation?.Cancel();
        send = ActionButton("Send", Send);
        send.Classes.Add("accent");
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(16, 4, 16, 12),
            Children = { review, file, stop, send } };
        var footer = new StackPanel { Children = { options, actions } };

        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(footer);
        root.Children.Add(body);
        Content = root;

        autosave = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        autosave.Tick += (_, _) => SaveDraft();
        // Refresh asks for a redraw; the timer folds a burst of changes into one.
        redraw = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        redraw.Tick += (_, _) => { redraw.Stop(); Draw(); };

        // The draft comes back into whichever box the chat was last written in.
        loading = true;
        if (chat.DocumentMode) editor.Text = session.Draft(chat); else message.Text = session.Draft(chat);
        loading = false;
        Participants();
        Mode();
        Refresh();
        session.Changed += Changed;
        Opened += (_, _) => (chat.DocumentMode ? editor.Source : message).Focus();
        Closed += (_, _) =>
        {
            session.Changed -= Changed;
            SaveDraft();
            redraw.Stop();
            OpenWindows.Remove(chat);
        };
    }

    /// <summary>
    /// Merge a thread's accepted work and switch to its review. The workbench supplies this from
    /// its main view, since taking a review out of a thread is a different window's job.
    /// </summary>
    public static Func<ulong, Task>? ShowReview;

    /// <summary>
    /// True while the transcript follows new messages; false once the person has scrolled up to
    /// read, in which case the view stays put and a button appears to catch up.
    /// </summary>
    public bool Following { get; private set; } = true;

    /// <summary>
    /// Runs of 4 or more steps fold into one summary row. Shorter runs are always listed.
    /// </summary>
    const int GroupAt = 4;

    readonly static IBrush Dim = Brush.Parse("#7A7F87"),
        Ink = Brush.Parse("#2B2F36"),
        Passed = Brush.Parse("#1F7A46"),
        Failed = Brush.Parse("#B3261E"),
        Waiting = Brush.Parse("#9A6700"),
        Bubble = Brush.Parse("#E8F1FB"),
        Panel = Brush.Parse("#F5F6F8"),
        Rule = Brush.Parse("#E3E5E8");

    /// <summary>The chat, wherever it was typed: the document editor or the chat box.</summary>
    string DraftText => (chat.DocumentMode ? editor.Text : message.Text) ?? "";

    void Edited()
    {
        // Text set in code (mode switch, clearing or restoring on send) is not an edit and must
        // not restart the autosave.
        if (loading) return;
        editor.Saved = "Editing…";
        // Restarting on every keystroke means the save fires only once typing has paused for the
        // timer's interval.
        autosave.Stop();
        autosave.Start();
    }

    void SaveDraft()
    {
        // Stop any pending autosave so an explicit save is not followed by a redundant one.
        autosave.Stop();
        try
        {
            session.SaveDraft(chat, DraftText);
            // An empty draft clears the saved label rather than reporting a save of nothing.
            editor.Saved = DraftText.Length > 0 ? $"Saved {DateTime.Now:HH:mm:ss}" : "";
        }
        catch (IOException ex)
        {
            // Only I/O failures are reported here. Anything else propagates.
            editor.Saved = "Not saved: " + ex.Message;
        }
    }

    /// <summary>
    /// Switch between the chat box and the document editor. The draft comes along in both
    /// directions, so choosing the longer form does not strand what was already written.
    /// </summary>
    void SwitchMode(bool document)
    {
        if (document == chat.DocumentMode) return;
        // Read the draft before DocumentMode changes. DraftText picks its control by the current
        // mode, so reading it after the flip would return the empty side.
        var text = DraftText;
        // Suppress Edited while the text is moved in code, so a mode switch does not show
        // "Editing…" or restart the autosave.
        loading = true;
        if (document)
        {
            editor.Text = text;
            message.Text = "";
        }
        else
        {
            message.Text = text;
            editor.Text = "";
        }
        loading = false;
        // The mode flips only after the text has moved, so SaveDraft below reads the control that
        // now holds it.
        chat.DocumentMode = document;
        session.Save(chat);
        SaveDraft();
        Mode();
        var target = document ? editor.Source : (TextBox)message;
        target.Focus();
        // Put the caret at the end of the carried-over text. Null text counts as length 0.
        target.CaretIndex = target.Text?.Length ?? 0;
    }

    void Mode()
    {
        var document = chat.DocumentMode;
        message.IsVisible = !document;
        editorFrame.IsVisible = document;
        divider.IsVisible = document;
        // The transcript does not need to give up its height for the document: a GridSplitter
        // between the rows lets the person choose. The document still opens at a usable size.
        body.RowDefinitions[2].Height = document ? new GridLength(1.4, GridUnitType.Star) : GridLength.Auto;
        // In document mode the transcript keeps at least 80 dips, so the splitter cannot hide it
        // entirely.
        body.RowDefinitions[0].MinHeight = document ? 80 : 0;
        mode.Content = document ? "Switch to chat box" : "Switch to document editor";
        ToolTip.SetTip(mode, document
            ? "Write a short message in the chat box instead. Your text comes with you."
            : "Write at length in a Markdown editor with a live preview. Your text comes with you and is saved as you type.");
    }

    /// <summary>
    /// Posting moves the refresh onto the UI thread, whichever thread raised the change.
    /// </summary>
    void Changed() => Dispatcher.UIThread.Post(Refresh);

    void Participants()
    {
        // Index 0 is "All participants". The agents follow from index 1.
        recipient.ItemsSource = ((IEnumerable<string>)["All participants", .. chat.Participants.Keys.Select(a => a.ToString())]).ToList();
        // A single participant is preselected directly. Otherwise the message goes to everyone.
        recipient.SelectedIndex = chat.Participants.Count == 1 ? 1 : 0;
    }

    Button ActionButton(string label, Func<Task> run)
    {
        var button = new Button { Content = label };
        // Click handlers are async void. Try keeps a failure from escaping them.
        button.Click += async (_, _) => await Try(run);
        return button;
    }

    /// <summary>Report a failure in the chat status instead of letting an async void throw it away.</summary>
    async Task Try(Func<Task> run)
    {
        try { await run(); }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Gather agents into this chat without leaving it.
    /// </summary>
    async Task Join()
    {
        // Offer only connected agents that are not already in the chat.
        var candidates = session.Preferences.Connected.Except(chat.Participants.Keys).Select(a => a.ToString()).ToList();
        if (candidates.Count == 0) throw new InvalidOperationException("Connect another provider from the workspace first.");
        var answers = await FormDialog.Show(this, new FormSpec("Add participant", "", "Add",
        [
            new FormField("Agent", candidates[0], candidates)
        ]));
        if (answers is not null)
        {
            // The names came from CodingAgent.ToString, so they parse back. Empty settings mean
            // the provider's defaults.
            chat.Participants.Add(Enum.Parse<CodingAgent>(answers[0]), new AgentSettings("", ""));
            Participants();
            session.Save(chat);
        }
    }

    /// <summary>
    /// Pick the selected participant's model and reasoning effort from the profiles its own CLI
    /// reports, rather than guessing names from a provider.
    /// </summary>
    async Task Settings()
    {
        // "All participants" does not parse, so this throws. Try reports the message in the status
        // line.
        if (!Enum.TryParse<CodingAgent>(recipient.SelectedItem?.ToString(), out var agent))
            throw new InvalidOperationException("Select an individual participant to change its model and effort.");
        // Listing models is abandoned after 25 seconds.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        // Ask the CLI from the thread's own checkout when there is one, otherwise from the
        // workspace root.
        var models = await CodingAgents.Models(agent, chat.Checkout?.Root ?? session.Workspace.Root, timeout.Token);
        var prior = chat.Participants[agent];
        // "Provider default" is at index 0. Choosing it matches no model, so the stored model is
        // empty.
        var names = models.Select(m => m.Name).Prepend("Provider default").ToList();
        var choice = await FormDialog.Show(this, new FormSpec($"{agent} model", "", "Select",
        [
            new FormField("Model", prior.Model.Length > 0 ? prior.Model : names[0], names)
        ]));
        if (choice is null) return;
        var model = models.FirstOrDefault(m => m.Name == choice[0]);
        var effort = "";
        // A null model (the default) makes this comparison false, so the effort question is
        // skipped.
        if (model?.Efforts.Count > 0)
        {
            var efforts = model.Efforts.Prepend("Provider default").ToList();
            var level = await FormDialog.Show(this, new FormSpec($"{agent} effort", "", "Apply",
            [
                new FormField("Effort", efforts.Contains(prior.Effort) ? prior.Effort : efforts[0], efforts)
            ]));
            // Cancelling the effort dialog also discards the model choice.
            if (level is null) return;
            // Choosing the default leaves the effort empty.
            if (level[0] != efforts[0]) effort = level[0];
        }
        chat.Participants[agent] = new AgentSettings(model?.Name ?? "", effort);
        session.Save(chat);
        Refresh();
    }

    /// <summary>Open the thread and send its subject as the first prompt, e.g. from the project Kanban.</summary>
    public static void OpenAndSend(WorkspaceChats session, WorkspaceChat chat, IReadOnlyList<CodingAgent> agents, string prompt)
    {
        Open(session, chat);
        // Open has either found or added this chat's window, so the lookup cannot miss.
        var window = OpenWindows[chat];
        // Not awaited. Try catches the failure and reports it in this window's status.
        window.Try(() => window.Run(agents, prompt));
    }

    /// <summary>Run a send and keep the cancel button's target in step with its lifetime.</summary>
    async Task Run(IReadOnlyList<CodingAgent> agents, string prompt)
    {
        using var source = new CancellationTokenSource();
        // The stop button cancels through this field. It is cleared in the finally, before the
        // source is disposed.
        cancellation = source;
        Refresh();
        try { await session.Send(chat, agents, prompt, source.Token); }
        finally { cancellation = null; Refresh(); }
    }

    async Task Send()
    {
        var written = DraftText;
        // The trimmed text is sent, but the untrimmed text is kept so a restore gives back exactly
        // what was typed.
        var prompt = written.Trim();
        if (prompt.Length == 0) return;
        // "All participants" does not parse as a CodingAgent, so it sends to every participant.
        var target = Enum.TryParse<CodingAgent>(recipient.SelectedItem?.ToString(), out var one)
            ? [one] : chat.Participants.Keys.ToArray();
        // It has been handed over, so it no longer counts as a draft to restore.
        loading = true;
        if (chat.DocumentMode) editor.Text = ""; else message.Text = "";
        loading = false;
        SaveDraft();
        // Remember how many entries existed, so the catch filter can tell whether the session
        // recorded this message before failing.
        var before = chat.Entries.Count;
        using var source = new CancellationTokenSource();
        cancellation = source;
        try
        {
            await session.Send(chat, target, prompt, source.Token);
        }
        catch when (!chat.Entries.Skip(before).Any(e => e is not null && e.Author == "Operator" && e.Kind == "message") && DraftText.Length == 0)
        {
            // Nothing was recorded, so put the person's words back and tell them what happened
            // rather than having typed into a hole.
            loading = true;
            if (chat.DocumentMode) editor.Text = written; else message.Text = written;
            loading = false;
            SaveDraft();
            throw;
        }
        finally { cancellation = null; Refresh(); }
    }

    async Task Review()
    {
        // Null means the thread has nothing submitted to merge.
        var pr = await session.PrepareReview(chat);
        if (pr is null)
        {
            status.Text = "There are no submitted changes to merge.";
            return;
        }
        if (pr.Merged is not null)
        {
            // Already merged, so the chat only records that.
            chat.Merged = pr.Merged;
            chat.State = "Merged";
            session.Save(chat);
            return;
        }
        // Put the complete file diffs in the transcript for the reviewer before offering the merge.
        foreach (var diff in pr.Files)
            chat.Entries.Add(new ChatEntry("Review", "diff", diff.Path,
                diff.Binary ? "Binary change" : string.Join('\n', diff.Hunks.SelectMany(h => h.Lines).Select(l => $"{l.Kind}{l.Text}"))));
        var verification = chat.Verification();
        var verified = verification.Count == 0 ? "No verification runs reported"
            : $"{verification.Count(c => c.Outcome == "passed")} of {verification.Count} verification runs passed";
        chat.Entries.Add(new ChatEntry("Review", "review",
            $"{pr.Source} → {pr.Into} · {pr.Files.Count} changed files · {verified}",
            string.Join('\n', verification.Select(c => $"{c.Outcome,-6} {c.Author}: {c.Text}").Concat(pr.Conflicts.Select(c => "conflict " + c)))));
        session.Save(chat);
        // When the workbench can take this thread out for a formal review, do that rather than
        // deciding here: the work gets the same reading and the same integration as every other
        // source type, which is the uniformity that review exists to provide. Acceptance is never
        // offered while the branch cannot merge - the merge itself would have to repeat the
        // checks, so they happen once, in the workbench.
        if (ShowReview is not null && chat.Review is ulong number)
        {
            await ShowReview(number);
            status.Text = pr.Mergeable
                ? $"Review R{number} is open in the workbench: approve and merge it there."
                : $"Review R{number} is open in the workbench. Resolve the listed conflicts before merging.";
            return;
        }
        if (!pr.Mergeable)
        {
            status.Text = "Resolve the listed conflicts before merging.";
            return;
        }
        var decision = await FormDialog.Show(this, new FormSpec(
            "Merge thread into main",
            $"Merge {pr.Files.Count} reviewed files from {pr.Source} into {pr.Into}? {verified}. Cancel to inspect the diff, ask for another change in this chat, or leave the branch open for later.",
            "Approve and merge into main", []));
        // A non-null result means the person confirmed. Cancelling leaves the branch unmerged.
        if (decision is not null) await session.Integrate(chat, automatic: false);
    }

    /// <summary>
    /// Summarize what this conversation has produced so far into an issue for the person to edit,
    /// and file from there. Filing links the chat to the issue, after which the chat is kept up to
    /// date and not summarized again.
    /// </summary>
    async Task FileIssue()
    {
        if (chat.Item is ulong number)
        {
            // Already filed: every later message in this chat updates the issue, so there is
            // nothing to summarize again - divergent descriptions would be the likelier outcome.
            status.Text = $"This chat already updates issue #{number}.";
            return;
        }
        // filing disables the file button and shows progress during the summary. The finally
        // resets it even when summarizing fails.
        filing = true;
        Refresh();
        status.Text = "Summarizing this chat…";
        IssueDraft draft;
        try { draft = await session.SummarizeAsIssue(chat, CancellationToken.None); }
        finally { filing = false; Refresh(); }
        var kinds = new[] { "bug", "feature", "task", "epic", "requirement", "risk" };
        // Everything the summary produced is offered for editing before anything is created, so
        // what is filed is what the person approved rather than what the agent drafted.
        var answers = await FormDialog.Show(this, new FormSpec(
            "File chat as issue",
            "EvviLix summarized this chat. Edit anything before filing; the chat then keeps the new item up to date.",
            "Create issue",
        [
            new FormField("Kind", draft.Kind, [.. kinds]),
            new FormField("Title", draft.Title, null),
            new FormField("Description", draft.Body, null, null, false, false, false, true)
        ]));
        if (answers is null) return;
        // Answers come back in field order: kind, title, description.
        var item = await session.FileAsIssue(chat, new IssueDraft(answers[0], answers[1], answers[2]));
        status.Text = $"Filed as issue #{item.Number}: {item.Title}";
    }

    void Refresh()
    {
        var running = session.IsRunning(chat);
        Title = chat.Title + " · EvviLix";
        // Filing is offered only while idle, not already filing, not yet linked to an issue, and
        // with something to summarize.
        file.IsEnabled = !running && !filing && chat.Item is null && chat.Entries.Count > 0;
        progress.IsVisible = running || filing;
        send.IsEnabled = !running && chat.Merged is null;
        // Stop needs this window's cancellation source. A run started elsewhere shows as running
        // but cannot be stopped from here.
        stop.IsEnabled = running && cancellation is not null;
        review.IsEnabled = !running && chat.Checkout is not null && chat.Merged is null;
        automatic.IsEnabled = chat.Merged is null;
        archive.Content = chat.IsArchived ? "Reactivate" : "Archive";
        archive.IsEnabled = !running;
        ToolTip.SetTip(archive, chat.Merged is not null
            ? "This chat's work is merged, so it is archived. Reactivate it to do more work in its thread; that work gets a new review."
            : chat.IsArchived ? "Move this chat back to the active chats."
            : "Move this chat to Archived in the Navigator. Chats are archived on their own once their work is merged.");
        if (automatic.IsChecked != chat.AutoMerge) automatic.IsChecked = chat.AutoMerge;
        if (approveAll.IsChecked != chat.AutoApprove) approveAll.IsChecked = chat.AutoApprove;
        settings.Content = Enum.TryParse<CodingAgent>(recipient.SelectedItem?.ToString(), out var agent)
            && chat.Participants.TryGetValue(agent, out var s)
                ? $"{agent}: {(s.Model.Length > 0 ? s.Model : "default model")} · {(s.Effort.Length > 0 ? s.Effort : "default effort")}…"
                : "Model and effort…";
        status.Text = $"{chat.State}{(chat.IsArchived ? " · Archived" : "")} · {chat.Checkout?.Branch ?? session.Workspace.Branch} · {string.Join(", ", chat.Participants.Keys)}";
        activity.Text = string.Join(" · ", chat.Activity.Select(a => $"{a.Key}: {a.Value}"));
        activity.IsVisible = running && chat.Activity.Count > 0;
        // Start the redraw timer only when it is not already running, so a burst of refreshes does
        // not keep pushing it back.
        if (!redraw.IsEnabled) redraw.Start();
    }

    static bool IsStep(ChatEntry e) => e.Kind is "command" or "test" or "tool" or "files" or "approval" or "result";

    void Draw()
    {
        // Keep the offset before the children are cleared, so a reader who has scrolled up can be
        // put back after layout.
        var kept = scroll.Offset;
        transcript.Children.Clear();
        var entries = chat.Entries.ToList();
        var running = session.IsRunning(chat);
        var i = 0;
        // Each pass takes at most one operator message, then the run of entries up to the next
        // operator message as that message's turn.
        while (i < entries.Count)
        {
            var a = entries[i];
            if (a is not null && a.Author == "Operator" && a.Kind == "message")
            {
                transcript.Children.Add(OperatorMessage(a));
                i++;
            }
            var start = i;
            while (i < entries.Count) { var e = entries[i]; if (e is null || (e.Author != "Operator" || e.Kind != "message")) i++; else break; }
            // Only the final turn can still be running. The entry before a turn is its operator
            // message, whose time starts the turn's duration.
            if (i > start) Turn(entries, start, i, running && i == entries.Count, start > 0 ? entries[start - 1].At : null);
        }
        if (transcript.Children.Count == 0)
            transcript.Children.Add(new TextBlock { Text = "Send a message to start. The agents work in their own thread checkout of the workspace.", Foreground = Dim, TextWrapping = TextWrapping.Wrap });
        // A request awaiting a decision deserves to be seen rather than noticed later.
        var pending = entries.Where(session.AwaitingApproval).Select(e => e.Id).Where(announced.Add).ToList();
        if (pending.Count > 0) { Activate(); Following = true; }
        // Land on the newest entry after layout, so long prose is not laid out twice as it measures.
        if (Following) Dispatcher.UIThread.Post(() => { if (Following) scroll.ScrollToEnd(); }, DispatcherPriority.Background);
        else Dispatcher.UIThread.Post(() => { if (!Following) scroll.Offset = kept; }, DispatcherPriority.Background);
        jump.IsVisible = !Following;
    }

    /// <summary>Whether the view is at the bottom, counting a partial line so it still catches up.</summary>
    bool AtEnd => scroll.Offset.Y >= scroll.Extent.Height - scroll.Viewport.Height - 24;

    void Scrolled(object? sender, ScrollChangedEventArgs e)
    {
        // Logical (dip) coordinates, so this is the same under any display scaling. Content that
        // grows under a reader who has scrolled up is kept in place by the post-layout restore in
        // Draw(), which compensates for layout drift by construction rather than by pixel
        // tolerance - new messages neither drag the reader nor stop being caught up on.
        if (e.ExtentDelta.Y != 0 || e.ViewportDelta.Y != 0)
        {
            if (Following) scroll.ScrollToEnd();
            return;
        }
        // Horizontal-only scrolling leaves Following as it is.
        if (e.OffsetDelta.Y == 0) return;
        // AtEnd allows 24 dips of slack. With an extent of 1000 and a viewport of 400, any offset
        // from 576 up counts as the end.
        Following = AtEnd;
        jump.IsVisible = !Following;
    }

    void Toggle(string key)
    {
        // A key in toggled means the person flipped that row from its default state. Removing or
        // adding it flips it back.
        if (!toggled.Remove(key)) toggled.Add(key);
        // Stop following, so expanding or collapsing a row leaves the view where the person
        // clicked instead of jumping to the end.
        Following = false;
        Draw();
    }

    void Follow()
    {
        Following = true;
        jump.IsVisible = false;
        scroll.ScrollToEnd();
    }

    /// <summary>
    /// One exchange, arranged to read as a summary rather than a log: the prose plan, then the
    /// checklist, then everything the work did folded into one disclosed row, then the answer.
    /// </summary>
    void Turn(List<ChatEntry> entries, int start, int end, bool running, DateTime? asked)
    {
        // Index of the last step, activity or plan entry in the turn, or -1 when there is none.
        // Whatever follows it is treated as the answer.
        int LastWork()
        {
            var last = -1;
            for (var i = start; i < end; i++) if (IsStep(entries[i]) || entries[i].Kind is "activity" or "plan") last = i;
            return last;
        }
        var lastWork = LastWork();
        // The last plan in the turn, or -1. Only the newest checklist is drawn.
        var items = Enumerable.Range(start, end - start).LastOrDefault(i => entries[i].Kind == "plan", -1);
        // A turn counts as done only when it is not running, has at least one step, and has no
        // approval waiting. Only a done turn is folded behind "Worked for".
        var done = !running && lastWork >= start
            && Enumerable.Range(start, lastWork - start + 1).Any(i => IsStep(entries[i]))
            && !Enumerable.Range(start, end - start).Any(i => session.AwaitingApproval(entries[i]));
        // Keys are entry positions, so a toggle stays attached to its turn while entries are only
        // appended.
        var key = "turn" + start;
        if (done)
        {
            var searches = Enumerable.Range(start, lastWork - start + 1).Count(i => IsStep(entries[i]));
            // Where the work ended, for timing: the last work entry or a later agent-authored
            // entry, not the system or operator entries after it. Last always finds one because
            // lastWork itself qualifies.
            var finish = Enumerable.Range(start, end - start)
                .Last(i => i <= lastWork || entries[i].Author is not ("EvviLix" or "Stratum" or "Review" or "Operator"));
            var span = asked is DateTime from ? entries[finish].At - from : TimeSpan.Zero;
            // A turn that took 75 seconds reads "Worked for 1m 15s". Under a second, or with no
            // operator message before the turn, it reads "Worked through 3 steps".
            var bar = span >= TimeSpan.FromSeconds(1) ? "Worked for " + Duration(span) : $"Worked through {searches} step{(searches == 1 ? "" : "s")}";
            var open = toggled.Contains(key);
            transcript.Children.Add(Header(bar, open, key));
            // fold is false so an opened turn shows every step, not nested summaries.
            if (open) Steps(entries, start, lastWork + 1, false, fold: false);
            if (items >= 0) transcript.Children.Add(Checklist(entries[items]));
            Steps(entries, lastWork + 1, end, false);
        }
        else
        {
            Steps(entries, start, end, running);
            if (items >= 0) transcript.Children.Add(Checklist(entries[items]));
        }
    }

    /// <summary>
    /// The entries of a turn in order. A run of steps long enough folds into one summary row
    /// unless it is still growing or waits for an answer; consecutive diffs become one group.
    /// </summary>
    void Steps(List<ChatEntry> entries, int from, int to, bool running, bool fold = true)
    {
        var several = chat.Participants.Count > 1;
        var i = from;
        while (i < to)
        {
            var e = entries[i];
            if (IsStep(e))
            {
                var end = i;
                while (end < to && (IsStep(entries[end]) || entries[end].Kind == "activity")) end++;
                var steps = Enumerable.Range(i, end - i).Where(k => IsStep(entries[k])).ToList();
                var key = "steps" + i;
                // A run stays expanded when folding is off, when it has fewer than GroupAt steps,
                // when it is the still-growing tail of a running turn, or when any step is waiting
                // for approval.
                var expanded = !fold || steps.Count < GroupAt || (running && end == to)
                    || steps.Any(k => session.AwaitingApproval(entries[k]));
                if (!expanded)
                {
                    var open = toggled.Contains(key);
                    transcript.Children.Add(Header(Summary(steps.Select(k => entries[k])), open, key));
                    if (!open)
                    {
                        i = end;
                        continue;
                    }
                }
                foreach (var index in steps) transcript.Children.Add(Step(entries[index], "step" + index));
                i = end;
                continue;
            }
            switch (e.Kind)
            {
                case "activity":
                    // The model note appears only when a model or effort is set, or when several
                    // agents share the chat.
                    if (e.Settings is { } s && (s.Model.Length > 0 || s.Effort.Length > 0 || several))
                        transcript.Children.Add(Note(e.Author + " · " + (s.Model.Length > 0 ? s.Model : "default model") + (s.Effort.Length > 0 ? " · " + s.Effort : "")));
                    break;
                case "reply":
                case "chunk":
                    var reply = new StackPanel { Spacing = 2 };
                    if (several) reply.Children.Add(new TextBlock { Text = e.Author, FontWeight = FontWeight.SemiBold, FontSize = 12, Foreground = Dim });
                    reply.Children.Add(new MarkdownView { Markdown = e.Text });
                    transcript.Children.Add(reply);
                    break;
                case "diff":
                    var last = i;
                    while (last < to && entries[last].Kind == "diff") last++;
                    transcript.Children.Add(ChangedFiles(entries.GetRange(i, last - i), "files" + i));
                    i = last;
                    continue;
                case "error":
                    transcript.Children.Add(new SelectableTextBlock { Text = e.Text, Foreground = Failed, TextWrapping = TextWrapping.Wrap });
                    break;
                case "conflict":
                case "review":
                    transcript.Children.Add(Step(e, "step" + i));
                    break;
                // Plans are drawn once, as the turn's checklist, not inline.
                case "plan":
                    break;
                default:
                    transcript.Children.Add(Note(e.Text));
                    break;
            }
            i++;
        }
    }

    /// <summary>
    /// A message, the way a chat shows one: who it was for when that is not everyone, then the
    /// bubble, set to whichever side of the conversation it is on.
    /// </summary>
    static Control OperatorMessage(ChatEntry e)
    {
        var column = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Spacing = 2, MaxWidth = 600, Margin = new Thickness(60, 6, 0, 0) };
        if (e.To.Length > 0) column.Children.Add(new TextBlock { Text = "to " + e.To, FontSize = 11, Foreground = Dim, HorizontalAlignment = HorizontalAlignment.Right });
        column.Children.Add(new Border
        {
            Background = Bubble,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 9),
            Child = new SelectableTextBlock { Text = e.Text, TextWrapping = TextWrapping.Wrap, Foreground = Ink }
        });
        return column;
    }

    /// <summary>A small grey heading that marks the level the messages under it are nested at.</summary>
    static Control Note(string text) => new TextBlock { Text = text, Foreground = Dim, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2) };

    /// <summary>A one-line disclosed group, opening downwards. Borderless, with the round chevron.</summary>
    Button Header(string label, bool open, string key)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new TextBlock { Text = label, FontSize = 13 });
        content.Children.Add(new TextBlock { Text = open ? "⌄" : "›", FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        var button = new Button { Classes = { "chatstep" }, Content = content, Margin = new Thickness(0, 2, 0, 0) };
        button.Click += (_, _) => Toggle(key);
        return button;
    }

    /// <summary>What a group of steps amounts to, e.g. "Ran 1 command, read 21 files".</summary>
    static string Summary(IEnumerable<ChatEntry> steps)
    {
        var counts = new Dictionary<string, int>();
        foreach (var step in steps)
        {
            var kind = Describe(step).verb;
            // "Created" merges with "Edited", and "Searched" is counted as "Ran N searches".
            // Fetches, results and unknown tools fall under "Used N tool calls".
            var noun = kind switch { "Ran" => "command", "Edited" or "Created" => "file", "Read" => "file", "Searched" => "search", "Asked:" => "approval", _ => "tool call" };
            var verb = kind switch { "Ran" => "Ran", "Edited" or "Created" => "Edited", "Read" => "Read", "Searched" => "Ran", "Asked:" => "Asked for", _ => "Used" };
            var key = verb + "|" + noun;
            counts[key] = counts.GetValueOrDefault(key) + 1;
        }
        // "search" pluralizes to "searches", every other noun takes "s". For example: "Ran 1
        // command, read 21 files".
        var parts = counts.Select(c => { var w = c.Key.Split('|'); return $"{w[0]} {c.Value} {w[1]}{(c.Value == 1 ? "" : w[1] == "search" ? "es" : "s")}"; }).ToList();
        // Every part after the first starts lowercase, so the joined list reads as one sentence.
        for (var i = 1; i < parts.Count; i++) parts[i] = char.ToLowerInvariant(parts[i][0]) + parts[i][1..];
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Works out what an entry was about - a worker tool name carries its detail in the text.
    /// </summary>
    internal static (string verb, string noun, string icon) Describe(ChatEntry e) => e.Kind switch
    {
        "command" or "test" => ("Ran", e.Text.ReplaceLineEndings(" "), ">_"),
        "files" => ("Edited", "files", "✎"),
        "approval" => ("Asked:", e.Text, "?"),
        "review" => ("Review", e.Text, "≡"),
        "conflict" => ("Conflict", e.Text, "!"),
        "result" => ("Tool result", "", "·"),
        _ => ToolStep(e.Text)
    };

    /// <summary>
    /// Words a raw tool name for display. Worker tool output labels carry "Name detail" in the
    /// text, which is re-split here; anything that is not a tool call is already prose and is
    /// shown as it was written.
    /// </summary>
    static (string verb, string noun, string icon) ToolStep(string text)
    {
        // The first space separates the tool name from its detail. "Read src/a/b/c/d.cs" becomes
        // ("Read", "…/b/c/d.cs"). "mcp__srv__do" becomes "srv · do".
        var space = text.IndexOf(' ');
        var tool = space < 0 ? text : text[..space];
        var detail = space < 0 ? "" : text[(space + 1)..];
        var path = detail.Length > 0 ? ShortPath(detail) : "";
        return tool switch
        {
            "Edit" or "MultiEdit" or "NotebookEdit" => ("Edited", path, "✎"),
            "Write" => ("Created", path, "✎"),
            "Read" => ("Read", path, "≡"),
            "Grep" or "Glob" or "WebSearch" or "LS" => ("Searched", detail, "⌕"),
            "WebFetch" => ("Fetched", detail, "⌕"),
            _ when tool.StartsWith("mcp__", StringComparison.Ordinal) => ("Used", tool["mcp__".Length..].Replace("__", " · "), "⚙"),
            _ => ("Used", text, "⚙")
        };
    }

    /// <summary>A long path reads as its last few segments, which is where the file is.</summary>
    static string ShortPath(string path)
    {
        // Backslashes are normalized and empty segments dropped. "C:\a\b\c\d.cs" becomes
        // "…/b/c/d.cs", and a leading slash is not kept.
        var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length <= 3 ? string.Join('/', parts) : "…/" + string.Join('/', parts[^3..]);
    }

    /// <summary>
    /// One step the way a chat shows one: a small icon tile, the action and its subject, and the
    /// outcome at the end. Steps with output expand under the row in the same muted panel as the
    /// approval.
    /// </summary>
    Control Step(ChatEntry e, string key)
    {
        var (verb, noun, icon) = Describe(e);
        var bar = new DockPanel();
        var tile = new Border
        {
            Width = 22,
            Height = 18,
            CornerRadius = new CornerRadius(4),
            BorderBrush = Rule,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = icon,
                FontSize = icon == ">_" ? 9 : 11,
                FontFamily = FontFamily.Parse("Consolas, monospace"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        DockPanel.SetDock(tile, Dock.Left);
        bar.Children.Add(tile);
        var (result, accent) = e.Outcome switch
        {
            "passed" when e.Kind == "test" => ("✓ passed", Passed),
            "failed" => (e.Kind is "test" or "command" ? "✗ failed" : "✗ error", Failed),
            "allowed" => ("✓ allowed once", Passed),
            "always" => ("✓ always allowed", Passed),
            "auto" => ("✓ approved everything", Passed),
            "denied" => ("✗ denied", Failed),
            "" when e.Kind == "approval" => (session.AwaitingApproval(e) ? "waiting for you" : "not answered", Waiting),
            "" when e.Kind is "test" or "command" && session.IsRunning(chat) => ("running…", Dim),
            _ => ("", Dim)
        };
        if (result.Length > 0)
        {
            var outcome = new TextBlock { Text = result, Foreground = accent, FontSize = 12, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // The outcome is docked right before the description is added, so the description
            // fills the remaining width and trims.
            DockPanel.SetDock(outcome, Dock.Right);
            bar.Children.Add(outcome);
        }
        var description = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        description.Inlines = [new Run(verb + (noun.Length > 0 ? " " : ""))];
        if (noun.Length > 0) description.Inlines.Add(new Run(noun)
        {
            FontFamily = e.Kind is "command" or "test" ? FontFamily.Parse("Consolas, monospace") : FontFamily.Default
        });
        bar.Children.Add(description);
        ToolTip.SetTip(description, e.Text);
        // Whitespace-only detail counts as none, and such a row is not clickable.
        var hasDetail = e.Detail.Trim().Length > 0;
        // A pending approval always shows its detail, whatever its toggle state.
        var open = hasDetail && (toggled.Contains(key) || (e.Kind == "approval" && session.AwaitingApproval(e)));
        var stack = new StackPanel { Spacing = 4 };
        Control row = bar;
        if (hasDetail)
        {
            var expand = new Button { Classes = { "chatstep" }, Content = bar };
            expand.Click += (_, _) => Toggle(key);
            row = expand;
        }
        else bar.Margin = new Thickness(0, 2);
        stack.Children.Add(row);
        if (open) stack.Children.Add(Output(e.Detail));
        if (e.Kind == "approval" && session.AwaitingApproval(e))
            stack.Children.Add(Answers(e));
        return stack;
    }

    /// <summary>The output of a step, set in the muted panel the approval uses.</summary>
    static Control Output(string text) => new Border
    {
        Background = Panel,
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(10, 8),
        Margin = new Thickness(30, 0, 0, 4),
        Child = new ScrollViewer
        {
            MaxHeight = 280,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new SelectableTextBlock
            {
                Text = text.Length > 40000 ? text[..40000] + "\n…" : text,
                FontFamily = FontFamily.Parse("Consolas, monospace"),
                FontSize = 11.5
            }
        }
    };

    /// <summary>The plan an agent wrote, drawn as its checklist with the finished steps shown done.</summary>
    static Control Checklist(ChatEntry e)
    {
        var list = new StackPanel { Spacing = 7 };
        foreach (var raw in e.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // A checklist line has the form "[s] text", where s is ' ' (open), 'x' (done) or '~'
            // (in progress). Text starts at index 4. Any other line is shown whole as an open
            // item.
            var done = raw.Length >= 4 && raw[0] == '[' && raw[2] == ']' && raw[1] is ' ' or 'x' or '~';
            var state = done ? raw[1] : ' ';
            var text = done && raw.StartsWith('[') ? raw[4..] : raw;
            var mark = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 1, 10, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Background = state == 'x' ? Dim : Brushes.Transparent,
                BorderBrush = state == '~' ? Ink : Dim,
                BorderThickness = new Thickness(state == 'x' ? 0 : 1.5),
                Child = state != 'x' ? null : new TextBlock
                {
                    Text = "✓",
                    Foreground = Brushes.White,
                    FontSize = 10,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            var line = new DockPanel();
            DockPanel.SetDock(mark, Dock.Left);
            line.Children.Add(mark);
            line.Children.Add(new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Foreground = state == 'x' ? Dim : Ink,
                FontWeight = state == '~' ? FontWeight.SemiBold : FontWeight.Normal,
                TextDecorations = state == 'x' ? TextDecorations.Strikethrough : null
            });
            list.Children.Add(line);
        }
        return new Border { Background = Panel, CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 12), Child = list };
    }

    /// <summary>
    /// The diffs one turn produced, summarized as a single disclosure. Each file still discloses
    /// on its own below it, so getting to a diff takes one further step rather than none.
    /// </summary>
    Control ChangedFiles(List<ChatEntry> diffs, string key)
    {
        var stack = new StackPanel { Spacing = 2 };
        var open = toggled.Contains(key);
        // The label follows the first diff's author. Diffs added by Review read "Reviewed".
        var label = diffs[0].Author == "Review" ? "Reviewed" : "Changed";
        stack.Children.Add(Header($"{label} {diffs.Count} file{(diffs.Count == 1 ? "" : "s")}", open, key));
        if (open)
            foreach (var (d, i) in diffs.Select((d, i) => (d, i)))
            {
            // Each file's toggle key is the group key plus its position in the group.
            var fileKey = key + "/" + i;
            var name = new TextBlock
            {
                Text = d.Text,
                FontFamily = FontFamily.Parse("Consolas, monospace"),
                FontSize = 12,
                Margin = new Thickness(14, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var file = new Button { Classes = { "chatstep" }, Content = name };
            file.Click += (_, _) => Toggle(fileKey);
            stack.Children.Add(file);
            if (toggled.Contains(fileKey)) stack.Children.Add(Output(d.Detail));
        }
        return stack;
    }

    /// <summary>
    /// The kind of human-readable duration, for reporting how long something was awaited.
    /// </summary>
    static string Duration(TimeSpan t)
    {
        // Examples: 3725 s gives "1h 2m", 75 s gives "1m 15s", 0.4 s gives "1s". Days fold into
        // the hour count.
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes}m";
        if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes}m {t.Seconds}s";
        return $"{Math.Max(1, (int)t.TotalSeconds)}s";
    }

    /// <summary>
    /// An ordered permission prompt from the agent, expressed as a sentence with the allowed
    /// answers as buttons, preselecting the suggested one.
    /// </summary>
    Panel Answers(ChatEntry e)
    {
        var row = new WrapPanel { Margin = new Thickness(30, 2, 0, 4) };
        void Add(string label, ApprovalChoice choice, string? tip = null, bool accent = false)
        {
            var button = new Button { Content = label, Margin = new Thickness(0, 0, 6, 4) };
            if (accent) button.Classes.Add("accent");
            if (tip is not null) ToolTip.SetTip(button, tip);
            // Refresh after deciding, so the buttons go away and the outcome is drawn.
            button.Click += (_, _) => { session.Decide(e, choice); Refresh(); };
            row.Children.Add(button);
        }
        Add("Allow once", ApprovalChoice.AllowOnce, accent: true);
        // "Always allow" is offered only when the request names what it is for.
        if (e.To.Length > 0)
            Add("Always allow " + e.To + " in this chat", ApprovalChoice.AlwaysAllow,
                "Later requests of this kind in this chat run without asking.");
        Add("Approve everything in this chat", ApprovalChoice.ApproveAll,
            "Allows this and every later tool call in this chat without asking. Turn it off with Approve automatically below.");
        Add("Deny", ApprovalChoice.Deny, "The agent is told you did not allow it and carries on without it.");
        return row;
    }
}
