using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EvviLix.Client;
using EvviLix.UI.Controls;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

/// <summary>
/// A workspace's agent chats under its Navigator entry (the DataContext is the entry's NavWsVm):
/// one row per active chat with its status light, and a link to start another. The statics keep
/// one chat store per workspace root for the whole workbench.
/// </summary>
public sealed class AgentNavigator : UserControl
{
    /// <summary>Per connection (server and user), per full workspace root.</summary>
    static readonly ConditionalWeakTable<ShellViewModel, Dictionary<string, WorkspaceChats>> Stores = new();

    /// <summary>
    /// The chat store of a workspace, read from disk the first time and kept after that. Reading can
    /// throw (IO, access, JSON, invalid data); nothing is kept then, so the next call reads again.
    /// </summary>
    public static WorkspaceChats Session(ShellViewModel vm, AgentWorkspace workspace)
    {
        var stores = Stores.GetOrCreateValue(vm);
        var root = Path.GetFullPath(workspace.Root);
        if (!stores.TryGetValue(root, out var session))
        {
            session = new WorkspaceChats(workspace, vm.Server, vm.Agent);
            // Every change to a chat redraws the thread lights and the item badges.
            session.Changed += vm.AgentChatsChanged;
            // Chats linked to a ticket keep reporting to it, whichever window they run in.
            TicketAgentSync.For(session, vm.Server);
            stores[root] = session;
        }
        return session;
    }

    /// <summary>The chat stores read so far; a copy, so callers may open more while walking it.</summary>
    public static IEnumerable<WorkspaceChats> Sessions(ShellViewModel vm) =>
        Stores.TryGetValue(vm, out var stores) ? stores.Values.ToList() : [];

    /// <summary>
    /// Connects a coding agent to the workspace: the provider's CLI must be installed and signed in
    /// (its own sign-in runs when it is not). Without an agent named, the person picks one.
    /// </summary>
    public static async Task ConnectAgent(Control owner, WorkspaceChats session, CodingAgent? agent = null)
    {
        if (agent is null)
        {
            var names = Enum.GetNames<CodingAgent>().ToList();
            var answers = await FormDialog.Show(owner, new FormSpec("Connect a coding agent",
                "EvviLix runs the provider's own coding CLI in a thread checkout of " + session.Workspace.Name
                + ". Signing in happens in that CLI; EvviLix never sees the credentials.", "Connect",
                [new FormField("Agent", session.Preferences.LastAgent?.ToString() ?? names[0], names),
                 new FormField("Summarizes submitted files", session.Preferences.Summarizer?.ToString() ?? "None", ["None", .. names])]));
            if (answers is null) return;
            agent = Enum.Parse<CodingAgent>(answers[0]);
            // The summary model: the agent that writes each submitted file's one-sentence summary, or none.
            session.Preferences.Summarizer = answers[1] == "None" ? null : Enum.Parse<CodingAgent>(answers[1]);
        }
        var chosen = agent.Value;
        // Throws with the install hint when the CLI is not on PATH.
        _ = CodingAgents.Executable(chosen);
        var signedIn = await SignedIn(chosen);
        if (!signedIn)
        {
            await CodingAgents.SignIn(chosen);
            signedIn = await SignedIn(chosen);
        }
        session.SignedIn[chosen] = signedIn;
        if (!signedIn)
            throw new InvalidOperationException($"{chosen} is not signed in. Sign in with its CLI, then connect again.");
        if (!session.Preferences.Connected.Contains(chosen)) session.Preferences.Connected.Add(chosen);
        session.Preferences.LastAgent = chosen;
        session.SavePreferences();

        static async Task<bool> SignedIn(CodingAgent agent)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            return await CodingAgents.SignedIn(agent, timeout.Token);
        }
    }

    /// <summary>
    /// Starts an empty chat with one agent (the one named, else the last one used, else the first
    /// connected) and opens its window. With no agent connected yet, connecting comes first.
    /// </summary>
    public static async Task NewChat(Control owner, WorkspaceChats session, CodingAgent? agent = null)
    {
        var connected = session.Preferences.Connected;
        if (agent is null && connected.Count == 0)
            await ConnectAgent(owner, session);
        if (agent is null && connected.Count == 0) return;   // connecting was cancelled
        var chosen = agent ?? (session.Preferences.LastAgent is { } last && connected.Contains(last) ? last : connected[0]);
        var chat = session.Create("", [chosen]);
        // The agent's remembered model and effort come along.
        if (session.Preferences.LastSettings.TryGetValue(chosen, out var settings))
        {
            chat.Participants[chosen] = settings;
            session.Save(chat);
        }
        AgentChatWindow.Open(session, chat);
    }

    readonly StackPanel rows = new() { Spacing = 0 };
    WorkspaceChats? shown;

    public AgentNavigator()
    {
        Content = rows;
        DataContextChanged += (_, _) => Draw();
        AttachedToVisualTree += (_, _) => Draw();
        DetachedFromVisualTree += (_, _) => Watch(null);
    }

    ShellViewModel? Vm => this.FindAncestorOfType<ShellView>()?.DataContext as ShellViewModel;

    void Watch(WorkspaceChats? session)
    {
        if (ReferenceEquals(session, shown)) return;
        if (shown != null) shown.Changed -= Changed;
        shown = session;
        if (shown != null) shown.Changed += Changed;
    }

    // Chats change on the agents' threads; the rows are redrawn on the UI thread.
    void Changed() => Dispatcher.UIThread.Post(Draw);

    void Draw()
    {
        rows.Children.Clear();
        if (DataContext is not NavWsVm ws || Vm is not { } vm || OperatingSystem.IsBrowser() || VisualRoot is null)
        {
            Watch(null);
            return;
        }
        WorkspaceChats session;
        try { session = Session(vm, ws.W); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
        {
            Watch(null);
            rows.Children.Add(new TextBlock { Text = "Agent chats unreadable: " + e.Message, Foreground = Native.Error, FontSize = 11, TextWrapping = TextWrapping.Wrap });
            return;
        }
        Watch(session);
        // Active chats, the most recently active first; archived ones live under the thread list.
        foreach (var chat in session.Chats.Where(c => !c.IsArchived)
                     .OrderByDescending(c => c.Entries.LastOrDefault()?.At ?? DateTime.MinValue))
        {
            var summary = chat.Summary(session.IsRunning(chat));
            var line = new DockPanel();
            var light = new StatusIcon { Status = session.Status(chat), Margin = new Thickness(0, 0, 6, 0) };
            DockPanel.SetDock(light, Dock.Left);
            line.Children.Add(light);
            line.Children.Add(new TextBlock { Text = summary, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            var row = new Button { Classes = { "nav" }, Content = line, HorizontalAlignment = HorizontalAlignment.Stretch };
            ToolTip.SetTip(row, summary);
            row.Click += (_, _) => AgentChatWindow.Open(session, chat);
            rows.Children.Add(row);
        }
        if (session.SummaryStatus.Length > 0)
            rows.Children.Add(new TextBlock { Text = session.SummaryStatus, Classes = { "dim" }, FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis });
        var start = new Button { Classes = { "link" }, Content = "+ New chat", FontSize = 11.5 };
        ToolTip.SetTip(start, "Start a chat with a coding agent in its own thread checkout of this workspace");
        start.Click += (_, _) => vm.GuardPublic(() => NewChat(this, session));
        rows.Children.Add(start);
    }
}
