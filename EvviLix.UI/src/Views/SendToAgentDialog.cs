/*
 * Collects, in a modal Avalonia dialog, the settings for handing a work item to a coding agent,
 * then starts that agent's chat. Choosing a workspace reloads its connected agents from the
 * session preferences. Choosing an agent reads its models, cached per agent and workspace root,
 * and choosing a model refills the effort list. Each step rewrites the note and re-checks whether
 * Send is enabled. The instance Send turns the choices into an AgentStart, stores them as
 * preferences and closes; the static Send awaits that result and starts ticket sync, optional
 * auto-merge and the first message.
 */
using EvviLix.Client;
using EvviLix.UI.Shell;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace EvviLix.UI.Views;

/// <summary>
/// Sends a ticket to a coding agent in a workspace. The agent itself is picked with the
/// same connect flow the chat window has, and its preference memory is shared with it,
/// so what was chosen where remains the default everywhere.
/// </summary>
public sealed class SendToAgentDialog : Window
{
    /// <summary>Reads the models an agent offers in a workspace.</summary>
    public static Func<CodingAgent, string, CancellationToken, Task<List<AgentModel>>> ModelSource { get; set; } = CodingAgents.Models;

    /// <summary>
    /// Set by Ask before the dialog is shown; the Closed handler clears it only while it still
    /// points at this instance, so an older dialog closing late leaves a newer one in place.
    /// </summary>
    public static SendToAgentDialog? Current { get; private set; }

    /// <summary>
    /// Always the first entry of the model and effort lists; Choice in Send turns it into an empty
    /// string in the saved settings.
    /// </summary>
    public const string ProviderDefault = "Provider default";
    public const string AskApproval = "Ask me in the chat";
    public const string AutoApproval = "Approve automatically";

    private readonly ShellViewModel vm;
    /// <summary>
    /// Backs WorkspaceBox by index, so WorkspaceBox's labels must stay in the same order as this
    /// list.
    /// </summary>
    private readonly List<AgentWorkspace> workspaces;

    public ComboBox WorkspaceBox { get; } = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    public ComboBox AgentBox { get; } = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    public ComboBox ModelBox { get; } = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    public ComboBox EffortBox { get; } = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    public ComboBox ApprovalBox { get; } = new() { HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = new[] { AskApproval, AutoApproval } };
    public CheckBox AutoMergeBox { get; } = new() { Content = "Auto-merge into main when the work is complete" };
    public CheckBox ProofBox { get; } = new() { Content = "Ask for proof of work (screenshots, test output or data, attached to this ticket)" };
    public TextBox InstructionsBox { get; } = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        Height = 78,
        PlaceholderText = "Optional: anything to add to the ticket description",
    };
    public Button SendButton { get; } = new()
    {
        Content = "Send to Agent",
        Classes = { "btn", "def" },
        IsDefault = true,
        MinWidth = 110,
    };

    private readonly TextBlock note = new() { Classes = { "dim" }, FontSize = 11, TextWrapping = TextWrapping.Wrap };
    private readonly Button connect = new() { Content = "Connect…", Classes = { "btn" }, Margin = new(6, 0, 0, 0) };
    /// <summary>
    /// Static, so it is shared by every dialog instance; only successful reads are stored, so a
    /// failed read is retried the next time that agent and root are chosen.
    /// </summary>
    private static readonly Dictionary<(CodingAgent agent, string workspace), List<AgentModel>> ModelCache = [];
    private List<AgentModel> models = [];
    /// <summary>
    /// Stays null unless Send completes, so Cancel or closing the window makes Ask return null.
    /// </summary>
    private AgentStart? result;
    /// <summary>
    /// Generation counter for LoadModels: each call takes the next value and, after its await,
    /// gives up if a later call has started, so a slow earlier read cannot overwrite a newer
    /// choice.
    /// </summary>
    private int loading;

    private SendToAgentDialog(ShellViewModel vm, WorkItem item)
    {
        this.vm = vm;
        Title = $"Send #{item.Number} to an agent";
        Width = 540;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (IBrush?)Application.Current!.FindResource("WinBg");

        workspaces = vm.Workspaces.ToList();
        // The open workspace is matched by Root and put first when vm.Workspaces lacks it, so it
        // can still be chosen.
        if (vm.Workspace is { } open && workspaces.All(w => w.Root != open.Root)) workspaces.Insert(0, open);

        var panel = new StackPanel { Margin = new(16), Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = $"#{item.Number} {item.Title}",
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "The agent works in its own thread checkout of the workspace. Its progress is posted to this ticket, and the ticket moves to Ready for Review when the work is done.",
        });

        var grid = new Grid { ColumnDefinitions = new("120,*"), ColumnSpacing = 12, RowSpacing = 8 };
        var row = 0;
        // Each call appends an auto-height row with the caption in column 0 and the input in
        // column 1, so the call order below is the on-screen order.
        void Row(string label, Control input)
        {
            grid.RowDefinitions.Add(new(GridLength.Auto));
            var caption = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(caption, row);
            Grid.SetRow(input, row);
            Grid.SetColumn(input, 1);
            grid.Children.Add(caption);
            grid.Children.Add(input);
            row++;
        }
        // Like Row but without a caption, spanning both columns.
        void Full(Control input)
        {
            grid.RowDefinitions.Add(new(GridLength.Auto));
            Grid.SetRow(input, row);
            Grid.SetColumnSpan(input, 2);
            grid.Children.Add(input);
            row++;
        }

        Row("Workspace", WorkspaceBox);
        var agentRow = new DockPanel();
        DockPanel.SetDock(connect, Dock.Right);
        agentRow.Children.Add(connect);
        agentRow.Children.Add(AgentBox);
        Row("Agent", agentRow);
        Row("Model", ModelBox);
        Row("Effort", EffortBox);
        Row("Approvals", ApprovalBox);
        Full(note);
        Row("Instructions", InstructionsBox);
        Full(AutoMergeBox);
        Full(ProofBox);
        panel.Children.Add(grid);

        var cancel = new Button { Content = "Cancel", Classes = { "btn" }, IsCancel = true, MinWidth = 80 };
        cancel.Click += (_, _) => Close();
        SendButton.Click += (_, _) => Send();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(SendButton);
        actions.Children.Add(cancel);

        var footer = new Border
        {
            Padding = new(16, 12),
            BorderBrush = (IBrush?)Application.Current!.FindResource("Line"),
            BorderThickness = new(0, 1, 0, 0),
            Child = actions,
        };
        // The footer is added and docked to the bottom before the panel, so the panel takes the
        // remaining space.
        var root = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(panel);
        Content = root;

        WorkspaceBox.ItemsSource = workspaces.Select(w => $"{w.Name} · {w.Branch}").ToList();
        // Handlers are wired before SelectedIndex is set, so the initial selection cascades
        // through LoadAgents, LoadModels and LoadEfforts.
        WorkspaceBox.SelectionChanged += (_, _) => LoadAgents();
        AgentBox.SelectionChanged += (_, _) => LoadModels();
        ModelBox.SelectionChanged += (_, _) => LoadEfforts();
        ApprovalBox.SelectionChanged += (_, _) => Explain();
        // A successful connect reloads the agent list; a failure shows its message in the note and
        // leaves the lists as they are.
        connect.Click += async (_, _) =>
        {
            if (Session is not { } session) return;
            try { await AgentNavigator.ConnectAgent(this, session); }
            catch (Exception error) { note.Text = error.Message; return; }
            LoadAgents();
        };

        // Preselects the open workspace; when it is not found, -1 becomes 0 and the first
        // workspace is chosen.
        var current = vm.Workspace is { } o ? workspaces.FindIndex(w => w.Root == o.Root) : -1;
        WorkspaceBox.SelectedIndex = workspaces.Count == 0 ? -1 : Math.Max(current, 0);
        // With no workspaces no selection event fires, so Validate is called directly to update
        // the Send button.
        if (workspaces.Count == 0)
        {
            note.Text = "Create or open a workspace first: agents work in a thread checkout of one.";
            Validate();
        }
        Closed += (_, _) => { if (Current == this) Current = null; };
    }

    /// <summary>
    /// Yields null for no selection or an index beyond the list.
    /// </summary>
    private AgentWorkspace? SelectedWorkspace =>
        WorkspaceBox.SelectedIndex is var index and >= 0 && index < workspaces.Count ? workspaces[index] : null;

    private WorkspaceChats? Session => SelectedWorkspace is { } workspace ? AgentNavigator.Session(vm, workspace) : null;

    /// <summary>
    /// Agent items may carry a " (sign in again)" suffix, so only the text before the first space
    /// is parsed; for "Codex (sign in again)" that is "Codex", and an empty selection fails to
    /// parse and gives null.
    /// </summary>
    private CodingAgent? SelectedAgent =>
        Enum.TryParse((AgentBox.SelectedItem?.ToString() ?? "").Split(' ')[0], out CodingAgent agent) ? agent : null;

    private void LoadAgents()
    {
        var session = Session;
        var connected = session?.Preferences.Connected ?? [];
        // An agent gets the suffix only when SignedIn holds it with false; agents missing from
        // SignedIn show no suffix.
        AgentBox.ItemsSource = connected
            .Select(a => a + (session!.SignedIn.TryGetValue(a, out var signedIn) && !signedIn ? " (sign in again)" : ""))
            .ToList();
        var last = session?.Preferences.LastAgent is { } value ? connected.IndexOf(value) : -1;
        // Restores the last used agent, or the first one when it is no longer connected.
        AgentBox.SelectedIndex = connected.Count == 0 ? -1 : Math.Max(last, 0);
        ApprovalBox.SelectedItem = session?.Preferences.LastAutoApprove == true ? AutoApproval : AskApproval;
        // With no agents, no model selection event clears the lists, so they are cleared here.
        if (connected.Count == 0) { ModelBox.ItemsSource = null; EffortBox.ItemsSource = null; }
        Explain();
    }

    private async Task LoadModels()
    {
        // This call's generation; compared with loading after each await.
        var ticket = ++loading;
        models = [];
        // Reset first so the box never shows the previous agent's models while a read is running.
        ModelBox.ItemsSource = new[] { ProviderDefault };
        ModelBox.SelectedIndex = 0;
        if (SelectedAgent is not { } agent || SelectedWorkspace is not { } ws) { Explain(); return; }
        // Previous model and effort for this agent, restored below if still offered.
        var prior = Session!.Preferences.LastSettings.GetValueOrDefault(agent) ?? new AgentSettings("", "");

        if (ModelCache.TryGetValue((agent, ws.Root), out var found)) Explain();
        else
        {
            note.Text = $"Reading {agent}'s models…";
            try
            {
                // A read that takes longer than 25 seconds is cancelled and handled like any other
                // failure.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                found = await ModelSource(agent, ws.Root, timeout.Token);
                ModelCache[(agent, ws.Root)] = found;
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // A stale failure is dropped silently; a current one falls back to an empty list
                // and the default model.
                if (ticket != loading) return;
                found = [];
                note.Text = $"Could not read {agent}'s models ({error.Message}). The provider's default model is used.";
            }
        }
        // Same stale check for the success and cache paths.
        if (ticket != loading) return;
        models = found;
        var names = models.Select(m => m.Name).Prepend(ProviderDefault).ToList();
        ModelBox.ItemsSource = names;
        ModelBox.SelectedItem = names.Contains(prior.Model) ? prior.Model : ProviderDefault;
        LoadEfforts(prior.Effort);
        // Replaces only the "Reading…" note; an error message set in the catch stays visible.
        if (note.Text?.StartsWith("Reading", StringComparison.Ordinal) == true) Explain();
    }

    /// <summary>
    /// Runs on model changes and keeps the current effort if the new model offers it.
    /// </summary>
    private void LoadEfforts() => LoadEfforts(EffortBox.SelectedItem?.ToString());

    private void LoadEfforts(string? keep)
    {
        // Uses the selected model's efforts; for Provider default or an unlisted name it uses the
        // distinct union. Example: models A{low, high} and B{high, max} with Provider default
        // selected give Provider default, low, high, max.
        var efforts = (models.FirstOrDefault(m => m.Name == ModelBox.SelectedItem?.ToString())?.Efforts
                       ?? models.SelectMany(m => m.Efforts).Distinct())
            .Prepend(ProviderDefault).ToList();
        EffortBox.ItemsSource = efforts;
        EffortBox.SelectedItem = keep is not null && efforts.Contains(keep) ? keep : ProviderDefault;
    }

    /// <summary>
    /// Consequences of the current choices, in plain language.
    /// </summary>
    private void Explain()
    {
        if (SelectedWorkspace is null) { Validate(); return; }
        // Codex is tested first, so its text ignores the approval choice; null then covers no
        // agent.
        note.Text = SelectedAgent switch
            {
                CodingAgent.Codex => "Codex works inside its workspace sandbox and does not ask for approvals.",
                null => "No agent is connected to this workspace yet. Use Connect… to sign in with a provider's coding CLI.",
                _ when ApprovalBox.SelectedItem as string == AutoApproval
                                    => "Every tool call runs without asking, including commands and edits outside the thread checkout.",
                _ => "Edits in the thread checkout and `evvilix` commands run without asking; anything else asks you in the chat, where you can allow it once, always allow that kind of call, or approve everything.",
            };
        Validate();
    }

    private void Validate() => SendButton.IsEnabled = SelectedWorkspace is not null && SelectedAgent is not null;

    private void Send()
    {
        // No selection or Provider default both become "", the value for the provider's default.
        string Choice(ComboBox box) => box.SelectedItem?.ToString() is { } value && value != ProviderDefault ? value : "";
        if (SelectedWorkspace is not { } workspace || SelectedAgent is not { } agent) return;
        var settings = new AgentSettings(Choice(ModelBox), Choice(EffortBox));
        // Approval is stored as a bool, true only for AutoApproval.
        result = new(workspace, agent, settings, InstructionsBox.Text ?? "",
                     ProofBox.IsChecked == true, ApprovalBox.SelectedItem as string == AutoApproval,
                     AutoMergeBox.IsChecked == true);
        // Preferences are saved before closing, so the next dialog opens with this agent, its
        // model, effort and approval choice.
        var preferences = Session!.Preferences;
        preferences.LastAgent = agent;
        preferences.LastSettings[agent] = settings;
        preferences.LastAutoApprove = result.AutoApprove;
        Session.SavePreferences();
        Close();
    }

    public static async Task<AgentStart?> Ask(Control anchor, ShellViewModel vm, WorkItem item)
    {
        // Only a desktop window can own the modal dialog; any other top level throws.
        if (TopLevel.GetTopLevel(anchor) is not Window owner)
            throw new InvalidOperationException("Send to Agent needs the desktop app.");
        var dialog = new SendToAgentDialog(vm, item);
        Current = dialog;
        await dialog.ShowDialog(owner);
        return dialog.result;
    }

    /// <summary>The ticket's job made real: sync, settings and the first prompt.</summary>
    public static async Task Send(Control anchor, ShellViewModel vm, ulong number)
    {
        // The item is fetched again by number before the dialog opens; a cancelled dialog returns
        // without further effects.
        var item = await vm.Server.Item(number);
        if (await Ask(anchor, vm, item) is not { } start) return;
        var session = AgentNavigator.Session(vm, start.Workspace);
        var chat = TicketAgentSync.For(session, vm.Server).Start(item, start.Agent, start.Proof, start.Settings, start.AutoApprove);
        // Auto-merge is set on the new chat before the chat window opens and the brief is sent.
        if (start.AutoMerge) session.SetAutoMerge(chat, true);
        AgentChatWindow.OpenAndSend(session, chat, [start.Agent],
                                    TicketAgentSync.Brief(item, start.Instructions, start.Proof));
        vm.SayPublic($"Sent #{item.Number} to {start.Agent} in {start.Workspace.Name}");
    }
}
