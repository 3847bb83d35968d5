using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using EvviLix.Client;
using EvviLix.UI.Controls;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class ShellView : UserControl, IDialogHost
{
    public ShellView()
    { InitializeComponent();
        // The left pane's and the background panel's rows: BuildMyWorkSection and BuildBackgroundTaskView on the named lists.
        this.FindControl<ItemsControl>("MyWorkList")!.ItemTemplate = new FuncDataTemplate<MyWorkSectionVm>((_, _) => BuildMyWorkSection());
        this.FindControl<ItemsControl>("BackgroundTaskList")!.ItemTemplate = new FuncDataTemplate<BackgroundTaskVm>((_, _) => BuildBackgroundTaskView());
        // The centre panes' rows: the row templates of RowTemplates and BuildReviewEntry, on the named lists and columns.
        void Cell(string grid, string header, IDataTemplate template) =>
            ((DataGridTemplateColumn)this.FindControl<DataGrid>(grid)!.Columns.First(c => c.Header as string == header)).CellTemplate = template;
        Cell("PendingGrid", "File", RowTemplates.PendingRowName);
        Cell("PendingGrid", "Action", RowTemplates.PendingRowStatus);
        Cell("LibraryGrid", "Name", RowTemplates.FileRowName);
        Cell("LibraryGrid", "Status", RowTemplates.FileRowStatus);
        Cell("LinkedMemberGrid", "Mode", RowTemplates.LinkedMemberCell);
        Cell("LinkedChangeGrid", "Branch", RowTemplates.LinkedChangeCell);
        Cell("VersionGrid", "Version", RowTemplates.VersionCell);
        this.FindControl<ListBox>("WikiPageList")!.ItemTemplate = RowTemplates.WikiItem;
        this.FindControl<ItemsControl>("RedlineList")!.ItemTemplate = RowTemplates.DocBlockRow;
        this.FindControl<ItemsControl>("ReviewEntryList")!.ItemTemplate = new FuncDataTemplate<ReviewEntryVm>((_, _) => BuildReviewEntry());
        ((DataGridTemplateColumn)this.FindControl<DataGrid>("FileHistoryGrid")!.Columns[0]).CellTemplate = FileLogRowTemplate;
        this.FindControl<ItemsControl>("BoundList")!.ItemTemplate = BoundRowTemplate;
        this.FindControl<ItemsControl>("ReviewCheckList")!.ItemTemplate = CheckRowTemplate;
        // Every KeyValue list in the view (Details, Section and the administration pane) takes KeyValueTemplate.
        DataTemplates.Add(KeyValueTemplate);
        ContextRequested += WorkbenchContextRequested;
        // Live, without pressing refresh: a check on a quiet interval. Nothing happens
        // while no listener is registered or the view is off the visual tree.
        var scanTimer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        // The timer keeps ticking while a refresh is awaited. This flag makes a tick that lands
        // mid-refresh skip instead of starting a second, overlapping refresh.
        var scanning = false;
        scanTimer.Tick += async (_, _) =>
        {
            if (scanning || Vm is not { HasArtifactListeners: true } vm)
            {
                return;
            }

            scanning = true;
            try
            { await vm.RefreshArtifacts();
            }
            catch (Exception ex)
            {
                // The handler is an async void lambda, so an exception escaping here would not be
                // observed by any caller. It is reported in the shell instead.
                vm.SayPublic(ex.Message, error: true);
            }
            finally
            {
                scanning = false;
            }
        };
        // Checks run only while the view is on the visual tree, and stopping on detach ends them.
        AttachedToVisualTree += (_, _) => scanTimer.Start();
        DetachedFromVisualTree += (_, _) => scanTimer.Stop();
    }

    private void AddArtifactListenerClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    { if (Vm is { } vm && vm.Workspace is { } ws)
            vm.GuardPublic(() => vm.EditArtifactListener(ws.Root)); }

    private void ArtifactListenerOpen(object? sender, TappedEventArgs e)
    {
        if (e.Source is Control { DataContext: ArtifactListenerRow row } && Vm != null)
        {
            Vm.OpenArtifactListener(row);
        }
    }
    public Action? ExitRequested { get; set; }
    public Action? ReconnectRequested { get; set; }

    private void HistoryOpen(object? sender, TappedEventArgs e)
    {
        if (Vm is { } vm && vm.SelectedChange is { } change)
        {
            vm.LoadChangeDiff(change, open: true, details: true);
        }
    }

    private void FileHistoryOpen(object? sender, TappedEventArgs e)
    {
        if (sender is DataGrid { SelectedItem: FileLogRowVm row })
            Vm?.OpenFileHistoryDiff(row);
    }

    Panel IDialogHost.DialogLayer => this.FindControl<Panel>("DialogLayer")!;

    public void ShowOverlay(Control content)
    {
        var layer = ((IDialogHost)this).DialogLayer;
        layer.Children.Add(content);
        layer.IsVisible = true;
    }

    public void CloseOverlay()
    {
        var layer = ((IDialogHost)this).DialogLayer;
        layer.Children.Clear();
        layer.IsVisible = false;
    }

    public void Attach(ShellViewModel vm)
    {
        DataContext = vm;
        // First encounter only — a present file means seen.
        if (!File.Exists(TourSeenFile))
        {
            ShowTourStep(-1);
        }
        vm.Ask = spec => FormDialog.Show(this, spec);
        vm.ShowArtifactMatches = row => ArtifactMatchesDialog.Show(this, vm, row);
        ApplyZoom(vm.UiZoom);
        MarkdownView.LinkHandler = vm.FollowLink;
        // Web links go to the user's browser; anything else is told so, never silence.
        vm.OpenUrl = url =>
        {
	        // Only absolute http and https URIs are launched. Anything else, or no launcher
	        // available, falls through to the error message.
	        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme is "http" or "https")
		        && TopLevel.GetTopLevel(this)?.Launcher is { } launcher)
	        { _ = launcher.LaunchUriAsync(uri);
		        return;
	        } vm.SayPublic("Not a web link: " + url, error: true); };

        vm.PropertyChanged += (_, e) =>
        {
        	if (e.PropertyName == nameof(ShellViewModel.UiZoom)) ApplyZoom(vm.UiZoom);
	        else if (e.PropertyName == nameof(ShellViewModel.ShowIssuePane)) ApplySplit(vm.ShowIssuePane);
        };
        ApplySplit(vm.ShowIssuePane);

        // Wiki: Ctrl+S from the editor saves, and the editor claims keyboard focus
        // the moment it opens.
        if (this.FindControl<MarkdownEditor>("WikiEditor") is { } wikiEditor)
        {
        	wikiEditor.SaveRequested += () => vm.WikiSaveCommand.Execute(null);
        	vm.PropertyChanged += (_, e) =>
        	{
		        if (e.PropertyName != nameof(ShellViewModel.IsWikiEdit) || !vm.IsWikiEdit) return;
		        // Post onto the dispatcher: a synchronous Focus() would land on whatever
		        // held focus before the click.
		        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
		        {
			        // Edit mode may have ended before this posted callback runs. In that case
			        // focus must not be pulled back into the editor.
			        if (!vm.IsWikiEdit) return;
			        wikiEditor.Source.Focus();
			        // Put the caret at the end of the text so typing continues the page.
			        wikiEditor.Source.CaretIndex = wikiEditor.Text.Length;
		        }, global::Avalonia.Threading.DispatcherPriority.Background);
	        };
        }
        // The new-workspace form: the window it shows needs an owner, so it's handed
        // in here like every other prompt.
        vm.ShowWorkspaceDialog = nv => TopLevel.GetTopLevel(this) is Window owner
	        ? WorkspaceDialog.Open(owner, nv) : Task.FromResult(false);
        // The git import wizard likewise opens over this window.
        vm.ShowImportGitDialog = iv => TopLevel.GetTopLevel(this) is Window owner
	        ? ImportGitDialog.Open(owner, iv) : Task.CompletedTask;
        // The storage picker likewise stays here, with the stream closed immediately so
        // nothing downstream ever holds (and leaks) the handle.
        vm.PickFile = async () =>
        {
	        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } provider) return null;
	        IReadOnlyList<IStorageFile> picked =
		        await provider.OpenFilePickerAsync(new FilePickerOpenOptions
		        { Title = "Upload a new version", AllowMultiple = false });
	        // A cancelled picker gives an empty list, which becomes null, the same result as
	        // having no storage provider.
	        if (picked.Count == 0) return null;
	        await using Stream s = await picked[0].OpenReadAsync();
	        using MemoryStream ms = new();
	        await s.CopyToAsync(ms);
	        // The whole file is returned in memory as its name plus bytes.
	        return (picked[0].Name, ms.ToArray());
        };

        vm.ColumnsChanged += RebuildPropColumns;
        vm.MatrixChanged += RebuildMatrixColumns;
        // Bindings can repopulate the list without it ever getting a chance to auto-scroll
        vm.DiffReplaced += () =>
        {
        	if (this.FindControl<ListBox>("DiffFileList") is { } list && vm.SelectedDiffFile is { } sel)
        		list.ScrollIntoView(sel);
        };
        // Ctrl+Tab / Ctrl+Shift+Tab, from anywhere: a tunnelled handler here sees the
        // key before the grids and text boxes can claim it.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
        	if (e.Key != Key.Tab || !e.KeyModifiers.HasFlag(KeyModifiers.Control))
        		return;
        	(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? vm.PrevTabCommand : vm.NextTabCommand).Execute(null);
        	// Mark the key handled so Tab doesn't also move focus inside the control that would
        	// have received it.
        	e.Handled = true;
        }, RoutingStrategies.Tunnel);
        // Ctrl+K jumps to the search box.
        KeyBindings.Add(new() { Gesture = new(Key.K, KeyModifiers.Control),
	        Command = new RelayCommand(() => this.FindControl<TextBox>("Search")?.Focus()) });
        // Ctrl+Shift+R starts or stops the screen recording of the open ticket, as its status line says.
        KeyBindings.Add(new() { Gesture = new(Key.R, KeyModifiers.Control | KeyModifiers.Shift), Command = vm.ToggleRecordingCommand });
    }

    private ShellViewModel? Vm => DataContext as ShellViewModel;

    private void ApplyZoom(double z)
    {
        if (this.FindControl<LayoutTransformControl>("ZoomHost") is { } host)
        {
            // A zoom within 0.001 of 1 drops the transform altogether rather than scaling by
            // almost nothing.
            host.LayoutTransform = Math.Abs(z - 1) < 0.001 ? null : new ScaleTransform(z, z);
        }
    }

    // Property columns are rebuilt as a set when they change.
    private void RebuildPropColumns(List<LibColumn> cols)
    {
        if (this.FindControl<DataGrid>("LibraryGrid") is not { } grid)
            return;
        // Property columns sit right after the fixed block ending in Marking
        var fixedEnd = grid.Columns.IndexOf(grid.Columns.First(c => c.Header as string == "Marking")) + 1;
        // ToList snapshots the matches so the column collection isn't changed while it is being
        // enumerated.
        foreach (var old in grid.Columns.Where(c => c.Tag as string == "prop").ToList())
            grid.Columns.Remove(old);

        // in order, right after Marking.
        foreach (var col in cols)
        {
        	// One name per column: each cell's template has to see the name of the
	        // column it's standing in.
	        var name = col.Name;
	        grid.Columns.Insert(fixedEnd++, new DataGridTemplateColumn
	        {
		        Header = name, Tag = "prop", Width = new(col.Kind == "date" ? 86 : 90),
		        CellTemplate = PropertyCellTemplate(name),
	        });
        }
    }

    // Matrix columns: the grid's job is just to lay the answer out; its fixed
    // columns stay.
    private void RebuildMatrixColumns(List<MatrixColumn> cols)
    {
        if (this.FindControl<DataGrid>("MatrixGrid") is not { Columns: { } columns })
        {
            return;
        }
        foreach (var old in columns.Where(c => c.Tag as string == "cell").ToList())
        {
            columns.Remove(old);
        }
        for (var idx = 0; idx < cols.Count; idx++)
        {
            // Copy the loop index before the template lambda captures it. A 'for' variable is
            // shared across iterations, so without the copy every cell template would read the
            // final count and fall to the empty cell below.
            var i = idx;
            var c = cols[idx];
            var head = new TextBlock
            { Text = c.Name, FontWeight = c.Kind == "branch" ? FontWeight.Normal : FontWeight.SemiBold,
                    Foreground = c.Kind == "release" ? Native.Signal : c.Kind == "baseline" ? Native.Accent : Native.Ink };
            ToolTip.SetTip(head, $"{c.Kind} {c.Name}: {c.Repo} ▸ {c.Branch} @{c.Change}");
            columns.Add(new DataGridTemplateColumn
            {
                Header = head, Tag = "cell", Width = new DataGridLength(Math.Max(92, c.Name.Length * 7.5 + 20)),
                CellTemplate = new FuncDataTemplate<MatrixRowVm>((row, _) =>
                {
                    // Rows with fewer cells than there are columns show an empty cell instead of
                    // indexing out of range.
                    var c = row is not null && i < row.Cells.Count ? row.Cells[i] : MatrixCellVm.Of("");
                    return new Border
                    { Background = c.Back, Margin = new(2),
                            // clipped under the column head; the tooltip keeps the full stamp
                            Child = new TextBlock { Text = c.Text, Foreground = c.Fore, HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center, FontSize = 11.5 }, };
                }),
            });
        }
    }

    private void MatrixOpen(object? sender, TappedEventArgs e) => Vm?.OpenMatrixCaseCommand.Execute(null);

    private void ItemOpen(object? sender, TappedEventArgs e) => Vm?.OpenCaseCommand.Execute(Vm.SelectedWorkItem);

    private int split;

    // The work grid's two height budgets: without and with the issue pane.
    private readonly (GridLength Work, GridLength Pane)[] splits =
        [(new(1, GridUnitType.Star), new(0.85, GridUnitType.Star)), (new(1, GridUnitType.Star), new(1.7, GridUnitType.Star))];

    private void ApplySplit(bool issue)
    {
        var next = issue ? 1 : 0;
        // Nothing is recorded if WorkGrid is missing, so 'split' only changes once heights have
        // really been swapped.
        if (next == split || this.FindControl<Grid>("WorkGrid") is not { } g)
            return;
        var rows = g.RowDefinitions;
        // Save the current heights into the slot being left so a user's splitter drag survives
        // toggling the pane off and on. 'split' starts at 0, so the first ApplySplit(false)
        // returns early and leaves the layout's own heights alone.
        splits[split] = (rows[0].Height, rows[2].Height);   // carry drags across toggles
        split = next;
        (rows[0].Height, rows[2].Height) = splits[next];
    }

    private void RowOpen(object? sender, TappedEventArgs e)
    {
        if (Vm is { SelectedFile: { } row } vm)
            vm.OpenRow(row);
    }

    // ------------------------------------------------------------------ Guided tour

    private TourStep[]? tourSteps;
    private Control? tourTarget;
    private int tourIndex;

    private void SwitcherBackdrop(object? sender, PointerPressedEventArgs e)
    { if (Vm is { } vm) vm.CloseSwitcherCommand.Execute(null); }

    private void WorkspacePicked(object? sender, SelectionChangedEventArgs e)
    {
        // Skip when the combo just reflects the current workspace, so setting the selection from
        // the view model doesn't choose the same workspace again.
        if (sender is ComboBox { SelectedItem: AgentWorkspace ws } && Vm is { } vm && ws != vm.Workspace)
            vm.ChooseWorkspace(ws);
    }

    private void PendingOpen(object? sender, TappedEventArgs e) => Vm?.ShowPendingCommand.Execute(null);
    // The navigator's pending list sits inside the workspace entry's DataTemplate, so it takes its row template when attached.
    private void PendingListAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e) { if (sender is ListBox list) list.ItemTemplate = RowTemplates.PendingRowDetail; }
    private void MappingOpen(object? sender, TappedEventArgs e) => Vm?.OpenMappingCommand.Execute(null);

    private void FocusSearch(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        this.FindControl<TextBox>("Search")?.Focus();
    private async void CopyPath(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (Vm is not { } vm || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
        {
            return;
        }
        await clipboard.SetTextAsync(vm.CurrentDepotPath);
    }
    private void ExitApp(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ExitRequested?.Invoke();
    private void Reconnect(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => ReconnectRequested?.Invoke();
}
