using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using EvviLix.Client;
using EvviLix.UI.Controls;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class CaseView : UserControl
{
    public CaseView()
    {
        InitializeComponent();
        this.FindControl<ComboBox>("Versions")!.ItemTemplate = VersionRowTemplate;
        this.FindControl<ItemsControl>("Comments")!.ItemTemplate = CommentRowTemplate;
        this.FindControl<ItemsControl>("Attachments")!.ItemTemplate = AttachmentTile;
        this.FindControl<ItemsControl>("Attachments")!.ItemsPanel = TicketAttachmentsPanel;
        this.FindControl<ItemsControl>("CaseFields")!.ItemTemplate = new FuncDataTemplate<KeyValue>((_, _) => Templates.KeyValueRow());
    }

    /// The document row's glyph and name, and the review row's state: the Templates cells.
    private void DocumentChipAttached(object? sender, VisualTreeAttachmentEventArgs e) => ((ContentControl)sender!).ContentTemplate = new FuncDataTemplate<CaseDocVm>((_, _) => Templates.DocumentChip());

    private void ReviewStatusAttached(object? sender, VisualTreeAttachmentEventArgs e) => ((ContentControl)sender!).ContentTemplate = new FuncDataTemplate<ReviewRowVm>((_, _) => Templates.ReviewStatus());

    private ShellViewModel? Vm => DataContext as ShellViewModel;

    /// The tile's (or its menu item's) attachment.
    private static TicketAttachmentVm? AttachmentOf(object? sender) => (sender as StyledElement)?.DataContext as TicketAttachmentVm;

    private void AttachmentOpenClick(object? sender, RoutedEventArgs e)
    {
        if (AttachmentOf(sender) is { } a) Vm?.OpenCaseAttachmentCommand.Execute(a);
    }

    private void AttachmentOpen(object? sender, TappedEventArgs e)
    {
        if (AttachmentOf(sender) is { } a) Vm?.OpenCaseAttachmentCommand.Execute(a);
    }

    private async void AttachmentSave(object? sender, RoutedEventArgs e)
    {
        if (AttachmentOf(sender) is not { } a || Vm is not { } vm || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return;
        await vm.GuardPublic(async () =>
        {
            var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Save attachment", SuggestedFileName = a.Name });
            // A cancelled picker saves nothing.
            if (file is null) return;
            var bytes = await vm.CaseAttachmentBytes(a);
            await using var stream = await file.OpenWriteAsync();
            await stream.WriteAsync(bytes);
            vm.SayPublic("Saved " + a.Name);
        });
    }

    /// Appends the attachment's Markdown reference to the description being edited, on a line of its own.
    private void AttachmentInsert(object? sender, RoutedEventArgs e)
    {
        if (AttachmentOf(sender) is not { } a || Vm is not { } vm) return;
        if (vm.CaseBodyReadOnly)
        {
            vm.SayPublic("The description cannot be edited now: open the ticket's current version.", true);
            return;
        }
        var body = vm.EdBody ?? "";
        vm.EdBody = body + (body.Length == 0 || body.EndsWith('\n') ? "" : "\n") + a.Reference + "\n";
    }

    /// A text field of the inline editor was left: save what changed (the combos save at once).
    private void FieldLeft(object? sender, RoutedEventArgs e) => _ = Vm?.CommitCaseFields();

    private async void AttachmentCopy(object? sender, RoutedEventArgs e)
    {
        if (AttachmentOf(sender) is { } a && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            await clipboard.SetTextAsync(a.Reference);
    }

    /// The agent that enhances descriptions: the one last chosen in the open workspace (its model
    /// and effort go with it), else the first agent connected there.
    private static (CodingAgent, AgentSettings) EnhancingAgent(ShellViewModel vm)
    {
        if (vm.Workspace is not { } workspace)
            throw new InvalidOperationException("Open a workspace with a connected coding agent first.");
        var preferences = AgentNavigator.Session(vm, workspace).Preferences;
        var agent = preferences.LastAgent is { } last && preferences.Connected.Contains(last) ? last
            : preferences.Connected.Count > 0 ? preferences.Connected[0]
            : throw new InvalidOperationException("Connect a coding agent to " + workspace.Name + " first.");
        return (agent, preferences.LastSettings.GetValueOrDefault(agent) ?? new AgentSettings("", ""));
    }

    // ---- attachment templates ------------------------------------------

    private static readonly FuncTemplate<Panel?> TicketAttachmentsPanel = new(() => new WrapPanel());

    private static readonly FuncTemplate<Panel?> DescriptionAttachmentsPanel = new(() => new WrapPanel());

    /// One attachment tile: a preview (or the file kind's glyph), the name and
    /// a detail line. Double-click opens it; right-click offers the actions.
    private FuncDataTemplate<TicketAttachmentVm> AttachmentTile => new((_, _) =>
    {
        // Each tile gets its own menu items, but all tiles share these handlers.
        var open = new MenuItem { Header = "Open" };
        open.Click += AttachmentOpenClick;
        var save = new MenuItem { Header = "Save as…" };
        save.Click += AttachmentSave;
        var insert = new MenuItem { Header = "Insert into description" };
        insert.Click += AttachmentInsert;
        var copy = new MenuItem { Header = "Copy Markdown reference" };
        copy.Click += AttachmentCopy;

        var preview = new Panel
        {
            Height = 88,
            Background = new ImmutableSolidColorBrush(0xFFF3F4F6),
            Children =
            {
                new Image
                {
                    [!Image.SourceProperty] = new Binding("Thumb"),
                    [!Image.IsVisibleProperty] = new Binding("HasThumb"),
                    Stretch = Stretch.Uniform,
                },
                new Viewbox
                {
                    Width = 34,
                    Height = 34,
                    [!Viewbox.IsVisibleProperty] = new Binding("!IsImage"),
                    Child = new Glyph { [!Glyph.KindProperty] = new Binding("GlyphKind") },
                },
            },
        };

        // This stays null when the "Line" resource is not found, leaving the tile border without a
        // brush.
        var line = this.TryFindResource("Line", out var resource) ? resource as IBrush : null;
        var tile = new Border
        {
            Classes = { "tile" },
            Width = 150,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(4),
            BorderBrush = line,
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            Cursor = new Cursor(StandardCursorType.Hand),
            [!ToolTip.TipProperty] = new Binding("Name"),
            ContextMenu = new ContextMenu { Items = { open, save, insert, copy } },
            Child = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    preview,
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Name"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        FontSize = 11.5,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Info"),
                        Classes = { "dim" },
                        FontSize = 10.5,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    },
                },
            },
        };
        tile.DoubleTapped += AttachmentOpen;
        return tile;
    });

    // ---- case enhancement ----------------------------------------------

    private async void EnhanceClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) await vm.GuardPublic(() => EnhanceAsync(vm));
    }

    private async void SendToAgentClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is { CurrentCase.Item.Number: var number } vm) await vm.GuardPublic(() => SendToAgentDialog.Send(this, vm, number));
    }

    /// The ticket's own description through the client's case-enhancement
    /// pipeline. Whatever comes back is what the ticket's description becomes;
    /// the previous body stays in the ticket's history.
    private static async Task EnhanceAsync(ShellViewModel vm)
    {
        // A second request while one is running returns silently instead of starting another
        // enhancer.
        if (vm.CaseEnhancing)
        {
            return;
        }
        var item = vm.CurrentCase?.Item;
        // There is nothing to enhance without an open ticket, and a past version cannot be edited.
        if (item is null || vm.ViewingVersion)
        {
            throw new InvalidOperationException("Open the current version of a ticket first.");
        }
        // Snapshot the working agent and the subject at launch: the await
        // below is the one re-entry point, so everything after it must see
        // what was true when the enhancer was started.
        var (enhancer, settings) = EnhancingAgent(vm);
        var number = item.Number;
        // A null editor body is sent as empty text. That same value is the baseline for the server
        // check.
        var original = vm.EdBody ?? "";
        vm.CaseEnhancing = true;
        string enhanced;
        try
        {
            vm.SayPublic($"{enhancer} is enhancing #{number}'s description…");
            enhanced = await IssueEnhancer.Enhance(
                enhancer, settings, vm.EdKind ?? item.Kind, vm.EdTitle ?? item.Title, original, default);
        }
        finally
        {
            // This is cleared in finally so a failing enhancer cannot leave the view stuck in the
            // enhancing state. It is cleared before any save, so save errors do not hold it
            // either.
            vm.CaseEnhancing = false;
        }
        // After the await the user may have switched tickets or opened an older version. Either
        // case sends the result to the server, so the editor never receives another ticket's text.
        if (vm.CurrentCase?.Item.Number != number || vm.ViewingVersion)
        {
            // The ticket is no longer open for editing: write to the server
            // directly, but only while its description is still the one that
            // was enhanced.
            if ((await vm.Server.Item(number)).Body != original)
            {
                throw new InvalidOperationException(
                    $"#{number}'s description changed while {enhancer} worked; the enhancement was not saved.");
            }
            await vm.Server.ItemUpdate(number, new ItemEdit { Body = enhanced });
        }
        else
        {
            // The ticket is still open for editing, so the result goes through the editor fields
            // and their normal commit.
            vm.EdBody = enhanced;
            await vm.CommitCaseFields();
        }
        vm.SayPublic($"#{number}: description enhanced by {enhancer}. The previous text is kept in the ticket's history.");
    }
}
