using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using EvviLix.Client;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

/// <summary>
/// Resolving a merge whose files changed on both sides.
/// A checkout tracks one branch, so this window follows the thread checkout through the steps:
/// the incoming branch is merged in, each file is resolved, then the result is submitted.
/// </summary>
public sealed class ResolveConflictsWindow : Window
{
    private readonly AgentClient agent;
    private readonly string root;
    private readonly string source;   // the thread branch, which is also the checkout's branch
    private readonly string into;    // the branch being merged in
    private readonly string description;
    private readonly bool externalTool;
    private readonly string toolName;
    private readonly Func<Task> merged;
    private readonly StackPanel rows = new();
    private readonly TextBlock intro = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock note = new() { TextWrapping = TextWrapping.Wrap, Foreground = Native.Dim };
    private readonly Button submit = new();
    private readonly Button close = new();

    /// <summary>The window currently open.</summary>
    public static ResolveConflictsWindow? Current { get; private set; }

    /// <summary>The files that still conflict, as the window lists them.</summary>
    public List<string> Conflicts { get; private set; } = [];

    public ResolveConflictsWindow(
        AgentClient agent, string root, string source, string into, string description,
        bool externalTool, string toolName, Func<Task> merged)
    {
        this.agent = agent;
        this.root = root;
        this.source = source;
        this.into = into;
        this.description = description;
        this.externalTool = externalTool;
        this.toolName = toolName;
        this.merged = merged;

        Title = $"{description}: {Short(into)} and {Short(source)}";
        Width = 720;
        Height = 600;
        MinWidth = 520;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowDecorations = WindowDecorations.Full;
        Background = Native.Base;

        // Title must be set before this point, because the heading repeats it.
        var header = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = Title, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = Native.Text },
                intro,
                note,
            },
        };
        var actions = new WrapPanel { Children = { close, submit } };
        header.Children.Add(actions);

        var scroll = new ScrollViewer { Content = rows };
        // The header runs across the top; the file rows fill the rest (a DockPanel docks left by default).
        DockPanel.SetDock(header, Dock.Top);
        Content = new Border
        {
            Padding = new Thickness(18, 14),
            Child = new DockPanel { LastChildFill = true, Children = { header, scroll } },
        };

        close.Content = "Close";
        close.Classes.Add("btn");
        submit.Content = "Submit the merge";
        submit.Classes.Add("btn");
        submit.Classes.Add("def");
        close.Margin = new Thickness(0, 0, 6, 4);
        submit.Margin = new Thickness(0, 0, 6, 4);
        close.Click += (_, _) => Close();
        submit.Click += async (_, _) => await Try(Submit);

        // Current is set only once the window has opened, and cleared on close only if no later
        // window has taken its place.
        Opened += async (_, _) => { Current = this; await Try(Load); };
        Closed += (_, _) => { if (Current == this) Current = null; };
    }

    // A thread's branch is shown by the readable part of its name.
    private static string Short(string branch) =>
        branch.StartsWith("threads/", StringComparison.Ordinal)
            ? "thread " + ShellViewModel.ThreadLabel(branch)
            : branch;

    /// <summary>
    /// Only these two exception types are shown in the note. Any other exception propagates out of
    /// the click handler.
    /// </summary>
    private async Task Try(Func<Task> run)
    {
        try { await run(); }
        catch (EvviLixException ex) { note.Text = ex.Message; note.Foreground = Native.Error; }
        catch (InvalidOperationException ex) { note.Text = ex.Message; note.Foreground = Native.Error; }
    }

    public async Task Load()
    {
        // A checkout tracks one branch at a time, so confirm that this window is looking at the
        // thread before offering to act on it.
        var status = await agent.Status(root);
        if (status.Branch != source)
        {
            throw new InvalidOperationException(
                $"The checkout at {root} is on {status.Branch}, not {source}.");
        }
        // No merge in flight: bring the other side's files in.
        if (status.PendingMerge is not { ValueKind: JsonValueKind.Object or JsonValueKind.Array } && status.Conflicts.Count == 0)
        {
            // The merge is started only on a checkout with no pending files, so that local edits
            // and the merged files don't end up in one submission.
            if (status.Files.Count > 0)
            {
                throw new InvalidOperationException(
                    $"The checkout at {root} has {status.Files.Count} pending files. Submit or revert them first.");
            }
            await agent.Merge(root, into);
            // The status is read again so that the conflicts listed are the ones the merge just
            // produced.
            status = await agent.Status(root);
        }
        Show(status);
    }

    private void Show(WsStatus status)
    {
        // The list is rebuilt from the file states on every refresh, so it always follows the
        // agent's status rather than the buttons pressed.
        Conflicts = status.Files.Where(f => f.State == "conflict").Select(f => f.Path).ToList();
        intro.Text = Conflicts.Count == 0
            ? "Every conflict is resolved. Submit the merge to " + Short(source) + "; the pull request then merges cleanly."
            : $"{into} and {Short(source)} changed the same lines in {Conflicts.Count} " +
              $"{(Conflicts.Count == 1 ? "file" : "files")}. {into} is merged into the thread's " +
              $"checkout; resolve each file below, then submit the merge to the thread. The pull " +
              $"request then merges cleanly.";
        rows.Children.Clear();
        foreach (var path in Conflicts)
        {
            var actions = new WrapPanel();
            // The tool button appears, as the default action, only when an external merge tool is
            // configured.
            if (externalTool) actions.Children.Add(Action($"Merge in {toolName}…", () => MergeInTool(path), primary: true));
            actions.Children.Add(Action($"Use {into}'s version", () => Resolve(path, "theirs")));
            actions.Children.Add(Action($"Keep the thread's version", () => Resolve(path, "ours")));
            actions.Children.Add(Action("Edit the file", () =>
            {
                // The path is relative to the checkout root. The shell opens it with its
                // associated application, and the file stays in conflict until it is marked
                // resolved.
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(root, path))
                    {
                        UseShellExecute = true,
                    });
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    throw new InvalidOperationException($"Could not open {path}: {ex.Message}", ex);
                }
                return Task.CompletedTask;
            }));
            actions.Children.Add(Action("Mark edited file resolved", () => Resolve(path, "merged")));
            // Each conflict gets a row to itself, separated from the next by the window's hairline.
            var row = new StackPanel { Spacing = 4, Children = { new TextBlock { Text = path, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap }, actions } };
            rows.Children.Add(new Border { BorderBrush = (IBrush)Avalonia.Application.Current!.FindResource("Line")!, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 8), Child = row });
        }
        var files = status.Files.Count;
        var pending = status.PendingMerge is { ValueKind: JsonValueKind.Object or JsonValueKind.Array };
        // A pending merge with no changed files can still be submitted, because submitting records
        // that the incoming branch was merged. With no conflicts, no files and no pending merge,
        // there is nothing to submit.
        submit.IsEnabled = Conflicts.Count == 0 && (files > 0 || pending);
        note.Foreground = Native.Dim;
        note.Text = Conflicts.Count > 0
            ? "Files that merged cleanly are already part of the merge."
            : files > 0
                ? $"{files} {(files == 1 ? "file" : "files")} in the merge."
                : pending
                    ? $"The merge keeps the thread's files as they are; submitting records that {into} is merged."
                    : "Nothing left to submit.";
    }

    private Button Action(string label, Func<Task> run, bool primary = false)
    {
        var b = new Button { Content = label, Classes = { "btn" }, Margin = new Thickness(0, 0, 6, 4) };
        if (primary) b.Classes.Add("def");
        b.Click += async (_, _) => await Try(run);
        return b;
    }

    public async Task Resolve(string path, string mode)
    {
        await agent.Resolve(root, path, mode);
        Show(await agent.Status(root));
    }

    // Open both sides in the configured merge tool and take the merge when it is saved and its
    // window closes. Another means of the same action, so the plain resolution always remains.
    private async Task MergeInTool(string path)
    {
        note.Text = $"Merging {path} in {toolName}: save the result and close its window to finish.";
        var outcome = await ExternalTools.Merge(root, path);
        // Show rewrites the note, so the tool's own message is applied after it. A null outcome
        // leaves Show's text in place.
        Show(await agent.Status(root));
        if (outcome is not null)
        {
            note.Text = outcome.Message;
            note.Foreground = outcome.Resolved ? Native.Dim : Native.Error;
        }
    }

    public async Task Submit()
    {
        // The button is turned off before the await so that a second click cannot submit twice. If
        // submitting fails, the button stays off until the next status refresh.
        submit.IsEnabled = false;
        var change = await agent.Submit(root, description);
        note.Text = $"Submitted the merge as @{change.Number}.";
        // The caller's callback runs before the window closes. If it throws, Try reports the error
        // and the window stays open.
        await merged();
        Close();
    }
}
