/*
 * Shows, in a desktop dialog, the files an artifact listener currently matches and lets the user
 * publish any unpublished one. Show builds the window, records it in Current, starts Load and then
 * waits on the modal dialog. Load asks the agent for the matches, stores them in Files, writes the
 * summary line and redraws every row. Publish sends one file through the view model and then
 * either updates its row in place or reloads the whole list. A generation counter stops an older
 * load from overwriting a newer one, and the publishing set tracks which paths are in flight.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using EvviLix.Client;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

/// <summary>The files a listener matches right now, and publishing one of them.</summary>
public sealed class ArtifactMatchesDialog : Window
{
    /// <summary>
    /// Set by Show. The Closed handler clears it only while it still points at this window, so a
    /// dialog that closes late cannot clear a newer one.
    /// </summary>
    public static ArtifactMatchesDialog? Current { get; private set; }

    readonly ShellViewModel vm;
    readonly ArtifactListenerRow row;
    readonly StackPanel rows;
    /// <summary>
    /// Paths with a publish in flight. Add returning false stops a second click on the same path,
    /// and Render reads the set to disable that row's button.
    /// </summary>
    readonly HashSet<string> publishing = [];
    /// <summary>
    /// Each Load increments this and keeps its own value as a ticket. Only the load whose ticket
    /// still matches may apply its results.
    /// </summary>
    int generation;

    /// <summary>
    /// Null until a load succeeds. A failed load keeps whatever list an earlier load stored.
    /// </summary>
    public List<ArtifactFile>? Files { get; private set; }
    public Task? Loading { get; private set; }
    public bool IsLoaded { get; private set; }

    public TextBlock StatusText { get; } = new()
    {
        Classes = { "soft" },
        Text = "Matching files are what ListenArtifacts would collect for this destination.",
    };
    public TextBlock EmptyText { get; }
    public TextBox VersionBox { get; }
    public Button RefreshButton { get; }

    public ArtifactMatchesDialog(ShellViewModel vm, ArtifactListenerRow row)
    {
        this.vm = vm;
        this.row = row;

        rows = new StackPanel { Spacing = 0 };
        EmptyText = new TextBlock
        {
            Classes = { "dim" },
            FontSize = 12,
            LineHeight = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new(48),
            IsVisible = false,
        };

        VersionBox = new TextBox { Watermark = "Derived from the content", Width = 220 };
        RefreshButton = new Button { Content = "Refresh" };
        RefreshButton.Classes.Add("btn");
        // Refresh replaces Loading with the newest load, so Loading always holds the latest task.
        RefreshButton.Click += (_, _) => Loading = Load();

        Title = "Artifacts";
        Width = 980;
        Height = 560;
        MinWidth = 760;
        MinHeight = 440;
        Background = Native.BrushOf("Bg");
        Foreground = Native.BrushOf("Ink");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Closed += (_, _) => { if (Current == this) Current = null; };

        var root = new DockPanel();

        var bar = new Border
        {
            Padding = new(20, 14, 12, 14),
            BorderBrush = Native.BrushOf("Line"),
            BorderThickness = new(0, 0, 0, 1),
        };
        DockPanel.SetDock(bar, Dock.Top);
        var barGrid = new Grid { ColumnDefinitions = new("*,Auto,Auto,Auto"), ColumnSpacing = 8 };
        Button close = new() { Content = "Close", Classes = { "btn" } };
        close.Click += (_, _) => Close();
        barGrid.Children.Add(new TextBlock { Text = row.Listener.Destination + " " + row.Where, Classes = { "mono" }, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(VersionBox, 1);
        barGrid.Children.Add(VersionBox);
        Grid.SetColumn(RefreshButton, 2);
        barGrid.Children.Add(RefreshButton);
        Grid.SetColumn(close, 3);
        barGrid.Children.Add(close);
        bar.Child = barGrid;
        root.Children.Add(bar);

        var status = new Border
        {
            Padding = new(20, 10),
            BorderBrush = Native.BrushOf("Line"),
            BorderThickness = new(0, 0, 0, 1),
            Child = StatusText,
        };
        DockPanel.SetDock(status, Dock.Top);
        root.Children.Add(status);

        // EmptyText and the scroller share one grid cell. They do not clash because EmptyText
        // shows only when a load returned no files.
        var content = new Grid();
        content.Children.Add(EmptyText);
        content.Children.Add(
            new ScrollViewer { Padding = new(20, 0, 20, 20), Content = rows });
        root.Children.Add(content);

        Content = root;
    }

    public async Task Load()
    {
        // Example: a Refresh during the first load makes generation 2. When the first load
        // returns, its ticket 1 no longer matches, so it exits without touching the dialog.
        int ticket = ++generation;
        IsLoaded = false;
        RefreshButton.IsEnabled = false;
        StatusText.Text = "Checking the checksums of matching files…";
        try
        {
            var files = await vm.Agent.ListenerMatches(row.Root, row.Listener);
            if (ticket != generation)
                return;
            Files = files;
            Summarize();
        }
        catch (System.Exception e)
        {
            if (ticket != generation)
                return;
            StatusText.Text = "Could not check the matching files: " + e.Message;
        }
        finally
        {
            // A stale load skips this step because the newer load owns IsLoaded, the Refresh
            // button and the redraw.
            if (ticket == generation)
            {
                IsLoaded = true;
                RefreshButton.IsEnabled = true;
                Render();
            }
        }
    }

    /// <summary>
    /// Needs Files to be set. For example, three files with one unpublished give "3 matching files
    /// · 2 published · 1 not published.", with any note placed before it.
    /// </summary>
    void Summarize(string? note = null)
    {
        var files = Files!;
        int unpublished = files.Count(f => !f.Published);
        string summary = files.Count == 0
            ? "No matching files."
            : $"{files.Count} matching {(files.Count == 1 ? "file" : "files")}"
                + $" · {files.Count - unpublished} published · {unpublished} not published.";
        StatusText.Text = note is null ? summary : note + " " + summary;
    }

    public async Task Publish(ArtifactFile file)
    {
        // An already published file, or a path that is already publishing, returns at once.
        if (file.Published || !publishing.Add(file.Path))
            return;
        // Redraws first so the clicked row shows a disabled "Publishing…" button while the call
        // runs.
        Render();
        string? note = null;
        try
        {
            // A blank or whitespace-only box sends null, which asks for no version.
            string? version = VersionBox.Text?.Trim();
            var receipt = await vm.PublishListenerFile(
                row, file, string.IsNullOrEmpty(version) ? null : version);
            // A version names one artifact. Once it is spent the rest of the
            // rows must not offer the same name again.
            VersionBox.Text = "";
            // Looked up by path because a Refresh during the publish may have replaced Files. The
            // result is -1 if the file is no longer listed.
            int at = Files!.FindIndex(f => f.Path == file.Path);
            // The row is replaced only while it is still what was asked about.
            if (receipt.Digest == file.Digest && at >= 0)
                Files[at] = file with { Receipt = receipt, Previous = null };
            else
            {
                // The path leaves the set before reloading so the reloaded rows show an enabled
                // Publish button. Because the return runs the finally block, Render runs once more
                // after this summary.
                publishing.Remove(file.Path);
                await Load();
                Summarize(file.Path + " changed after it was listed; published "
                    + receipt.Version + " from its new content.");
                return;
            }
            note = $"Published {file.Path} as {receipt.Version}.";
        }
        catch (System.Exception e)
        {
            // The version box is cleared only after a successful publish, so here it still shows
            // the version that was refused.
            note = e.Message.Contains("version already published")
                ? $"Version {VersionBox.Text?.Trim()} is already published in {row.Listener.Destination}. "
                    + "Choose another version or leave it empty."
                : "Could not publish " + file.Path + ": " + e.Message;
        }
        finally
        {
            publishing.Remove(file.Path);
            Render();
        }
        // Runs after the finally block so the status line describes the final state of the rows.
        Summarize(note);
    }

    /// <summary>
    /// Rebuilds every row from Files and the publishing set on each call rather than updating rows
    /// in place.
    /// </summary>
    void Render()
    {
        rows.Children.Clear();
        // Stays hidden before the first load and while Files is null, so "no files" appears only
        // after a load that returned an empty list.
        EmptyText.IsVisible = IsLoaded && Files is { Count: 0 };
        EmptyText.Text = "No files in this workspace match " + row.Where + ".\n"
            + "Files appear here once a build writes them there. Right-click the listener "
            + "and choose Edit to change what it matches.";

        var separator = (IBrush)Application.Current!.FindResource("Line")!;
        foreach (var file in Files ?? new List<ArtifactFile>())
        {
            var grid = new Grid
            {
                ColumnDefinitions = new("*,Auto,90"),
                ColumnSpacing = 12,
                Margin = new(0, 6),
            };

            var detail = new StackPanel { Spacing = 1 };
            detail.Children.Add(new TextBlock
            {
                Text = file.Path,
                Classes = { "mono" },
                FontSize = 11.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            string status = Size(file.Size) + " · " + Short(file.Digest);
            // The note about the newest file in the stream appears only on rows that do not yet
            // have a receipt.
            if (file.Receipt is null && file.Previous is { } old)
                status += $" · differs from {old.Version}, the newest {old.Filename} in the stream";
            detail.Children.Add(new TextBlock
            {
                Text = status,
                Classes = { "dim" },
                FontSize = 10.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            ToolTip.SetTip(detail, file.Path + "\n" + file.Digest);
            grid.Children.Add(detail);

            Control state;
            if (file.Receipt is { } receipt)
            {
                Button savedTo = new()
                {
                    Content = "Published · " + receipt.Version,
                    Padding = new(0),
                    Foreground = Native.Ok,
                };
                savedTo.Classes.Add("link");
                ToolTip.SetTip(savedTo, $"{receipt.Destination}/{receipt.Version}, "
                    + "published by " + receipt.Publisher + ". Click to open it.");
                // The link is built once per drawn row. The click invokes OpenUrl only if the view
                // model provides it.
                string link = receipt.Link(vm.Server.BaseUrl);
                savedTo.Click += (_, _) => vm.OpenUrl?.Invoke(link);
                state = savedTo;
            }
            else
            {
                state = new TextBlock
                {
                    Text = "Not published",
                    Foreground = Native.Signal,
                };
            }
            state.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(state, 1);
            grid.Children.Add(state);

            // Published rows get no third-column button.
            if (!file.Published)
            {
                bool busy = publishing.Contains(file.Path);
                Button publish = new()
                {
                    Content = busy ? "Publishing…" : "Publish",
                    Classes = { "btn" },
                    IsEnabled = !busy,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Tag = file.Path,
                };
                // The returned task is not awaited. Publish catches its own failures and reports
                // them in the status line.
                publish.Click += (_, _) => Publish(file);
                Grid.SetColumn(publish, 2);
                grid.Children.Add(publish);
            }

            rows.Children.Add(new Border
            {
                BorderBrush = separator,
                BorderThickness = new(0, 0, 0, 1),
                Child = grid,
            });
        }
    }

    /// <summary>
    /// Example: a 64-character digest shows as its first 18 characters followed by "…". A digest of
    /// 18 characters or fewer is shown whole.
    /// </summary>
    static string Short(string digest)
        => digest.Length > 18 ? digest[..18] + "…" : digest;

    /// <summary>
    /// Uses powers of 1024. For example, 1,572,864 is at least 1 &lt;&lt; 20, so it prints "1.5
    /// MB", and 1023 stays "1023 B".
    /// </summary>
    static string Size(long n)
    {
        if (n >= 1 << 30) return $"{n / 1073741824.0:0.##} GB";
        if (n >= 1 << 20) return $"{n / 1048576.0:0.#} MB";
        if (n >= 1 << 10) return $"{n / 1024.0:0.#} KB";
        return $"{n} B";
    }

    /// <summary>
    /// Throws if the anchor is not inside a Window. Loading starts before the modal opens so the
    /// fetch runs while the window appears, and the returned task completes only when the dialog
    /// closes.
    /// </summary>
    public static async Task Show(Control anchor, ShellViewModel vm, ArtifactListenerRow row)
    {
        if (TopLevel.GetTopLevel(anchor) is not Window owner)
            throw new System.InvalidOperationException(
                "Artifact listeners need the desktop app.");
        var dialog = new ArtifactMatchesDialog(vm, row);
        Current = dialog;
        dialog.Loading = dialog.Load();
        await dialog.ShowDialog(owner);
    }
}
