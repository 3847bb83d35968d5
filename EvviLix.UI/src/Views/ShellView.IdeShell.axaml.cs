using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using EvviLix.UI.Controls;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

/// <summary>
/// The IDE shell. One codebehind method per command.
/// </summary>
public partial class ShellView : UserControl, IDialogHost
{
    /// <summary><c>file:line:col: message</c> — click jumps the editor.</summary>
    private sealed class DiagListRow(Diagnostic diag)
    {
        public Diagnostic Diag { get; } = diag;

        public override string ToString() =>
            $"{Diag.File}:{Diag.Line}:{Diag.Column}: {Diag.Message}";
    }

    public ShellView()
    {
        InitializeComponent();
        // Runs after InitializeComponent, because named controls exist only after it.
        RestoreLayout();
    }

    /// <summary>
    /// Casts on every access, so each handler assumes the DataContext is a ShellViewModel; a null
    /// or other DataContext throws here.
    /// </summary>
    private ShellViewModel Vm => (ShellViewModel)DataContext!;

    // --- row templates ---

    private static TextBlock CellText(string textPath, string brushPath) => new()
    {
        [!TextBlock.TextProperty] = new Binding(textPath),
        [!TextBlock.ForegroundProperty] = new Binding(brushPath),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(6, 0, 6, 0),
    };

    private static StackPanel GlyphCell(string kindPath, string textPath) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Margin = new Thickness(6, 0, 6, 0),
        Children =
        {
            new Glyph { [!Glyph.KindProperty] = new Binding(kindPath) },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(textPath),
                VerticalAlignment = VerticalAlignment.Center,
            },
        },
    };

    /// <summary>
    /// Templates are shared statics, but each row gets freshly built controls. Binding paths are
    /// matched by name on the row view model at runtime, so renaming a property there breaks them
    /// silently.
    /// </summary>
    private static readonly IDataTemplate FileStatusCell =
        new FuncDataTemplate<FileRowVm>((_, _) => CellText("Status", "StatusBrush"));

    private static readonly IDataTemplate FileBadgeCell =
        new FuncDataTemplate<FileRowVm>((_, _) =>
        {
            // The badge reuses the plain cell and only changes the weight and size (11).
            var text = CellText("Badge", "BadgeBrush");
            text.FontWeight = FontWeight.SemiBold;
            text.FontSize = 11;
            return text;
        });

    private static readonly IDataTemplate FileNameCell =
        new FuncDataTemplate<FileRowVm>((_, _) => GlyphCell("Icon", "Name"));

    private static readonly IDataTemplate FileModifiedCell =
        new FuncDataTemplate<FileRowVm>((_, _) => CellText("Modified", "ModifiedBrush"));

    private static readonly IDataTemplate FileDetailCell =
        new FuncDataTemplate<FileRowVm>((_, _) => CellText("Detail", "DetailBrush"));

    private static readonly IDataTemplate DeletedNameCell =
        new FuncDataTemplate<DeletedRowVm>((_, _) => GlyphCell("Icon", "Name"));

    private static readonly IDataTemplate ShelfTitleCell =
        new FuncDataTemplate<ShelfRowVm>((_, _) => CellText("Title", "TitleBrush"));

    private static readonly IDataTemplate ReviewTitleCell =
        new FuncDataTemplate<ReviewRowVm>((_, _) =>
        {
            var text = CellText("Title", "TitleBrush");
            text.FontWeight = FontWeight.SemiBold;
            return text;
        });

    // --- build / run / debug ---

    private async void Build_Click(object? sender, RoutedEventArgs e) => await Vm.Build();
    private async void Run_Click(object? sender, RoutedEventArgs e) => await Vm.Run();
    private async void Debug_Click(object? sender, RoutedEventArgs e) => await Vm.Debug();
    private async void Stop_Click(object? sender, RoutedEventArgs e) => await Vm.Stop();
    private async void Restart_Click(object? sender, RoutedEventArgs e) => await Vm.Restart();

    // --- find / replace ---

    private void Find_Click(object? sender, RoutedEventArgs e) => OpenFindReplace(false);
    private void Replace_Click(object? sender, RoutedEventArgs e) => OpenFindReplace(true);

    private void OpenFindReplace(bool replace)
    {
        // Seeds the bar with the current selection; null when no document is open.
        FindReplaceBar.Open(replace, CurrentDocument()?.Content.Selection.SelectedText);
    }

    private async void FindReplaceBar_ReplaceRequested(object? sender, ReplaceRequestEventArgs e)
    {
        // Called back after the replace finishes; its argument is ignored and the match is
        // searched again in the current document.
        await Vm.ReplaceInFiles(e.Find, e.Replace, e.RegexMode,
            _ => FocusFindMatch(e.Find, e.RegexMode));
    }

    /// <summary>
    /// After a replace-all has rewritten files and refreshed, select the next
    /// remaining match so the linked editor opens scrolled onto it.
    /// </summary>
    private void FocusFindMatch(string find, bool regexMode)
    {
        var doc = CurrentDocument();
        // No open document or an empty pattern means nothing to select.
        if (doc == null || string.IsNullOrEmpty(find))
            return;
        // A negative index means no remaining match, so the selection is left unchanged.
        int index = TextMatching.Find(doc.Content.Text, find, regexMode);
        if (index >= 0)
            MatchNavigator.Select(doc.Content, index,
                regexMode ? new Regex(find).Match(doc.Content.Text, index).Length : find.Length);
    }

    private void TextEditor_IncrementalSearchRequested(object? sender, RoutedEventArgs e)
    {
        FindReplaceBar.Open(false, CurrentDocument()?.Content.Selection.SelectedText);
    }

    // --- new file / folder ---

    private async void NewFile_Click(object? sender, RoutedEventArgs e)
    {
        // Creation needs a target node in the tree; without one no dialog is shown.
        if (Vm.SelectedNode == null)
            return;

        string? name = await Dialogs.InputAsync(this, "New file", "File name:");
        // A cancelled dialog (null) or a blank name creates nothing.
        if (string.IsNullOrWhiteSpace(name))
            return;

        await Vm.CreateFile(name);
    }

    private async void NewFolder_Click(object? sender, RoutedEventArgs e)
    {
        if (Vm.SelectedNode == null)
            return;

        string? name = await Dialogs.InputAsync(this, "New folder", "Folder name:");
        if (string.IsNullOrWhiteSpace(name))
            return;

        await Vm.CreateFolder(name);
    }

    /// <summary>Pinned tab → double-click unpins.</summary>
    private void Tab_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Only pinned tabs react; double-clicking an unpinned tab does nothing.
        if (sender is Button { DataContext: EditorTabVm { IsPinned: true } tab } && Vm.Tabs.UnPin.CanExecute(null))
            Vm.Tabs.UnPin.Execute(null);
    }

    private void Diagnostics_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Double-clicking with nothing selected is ignored.
        if (DiagList.SelectedItem is not DiagListRow row)
            return;
        TextEditor.GoToDiagnostic(row.Diag);
        if (Vm.Tabs.OpenFile.CanExecute(row.Diag.File))
            Vm.Tabs.OpenFile.Execute(row.Diag.File);
    }

    /// <summary>
    /// A tearoff drags into this window: adopt its session.
    /// </summary>
    public void AdoptTearoff(Session session)
    {
        // The session is assigned before tabs are rebuilt from it.
        Vm.Session = session;
        Vm.Tabs.RestoreSession(session);
    }

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        // This is checked before every other shortcut and returns, so its gesture is never seen by
        // the chain below.
        if (Vm.OpenStartPageCommand.CanExecute(null) && ShortcutRegistry.Matches("file.startpage", e))
        {
            Vm.OpenStartPageCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Only the first matching shortcut id in this chain is handled, so if two ids share a
        // gesture, the earlier branch wins.
        if (ShortcutRegistry.Matches("find.replace", e))
        {
            Replace_Click(null, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("file.closewindow", e))
        {
            // Handled is set before closing starts, because CloseWindow is not awaited.
            e.Handled = true;
            _ = CloseWindow();
        }
        else if (ShortcutRegistry.Matches("file.createfile", e))
        {
            // Branches gated on CanExecute leave Handled false when the command cannot run, so the
            // key event keeps routing.
            if (Vm.CreateFileCommand.CanExecute(null))
            {
                Vm.CreateFileCommand.Execute(null);
                e.Handled = true;
            }
        }
        else if (ShortcutRegistry.Matches("file.createfolder", e))
        {
            if (Vm.CreateFolderCommand.CanExecute(null))
            {
                Vm.CreateFolderCommand.Execute(null);
                e.Handled = true;
            }
        }
        else if (ShortcutRegistry.Matches("file.search", e))
        {
            Find_Click(null, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("view.solutionexplorer", e))
        {
            ToolTabs.Open(ToolTabsView.SolutionKey);
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("view.propertiespane", e))
        {
            ToolTabs.Open(ToolTabsView.PropertiesKey);
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("view.findresults", e))
        {
            // The search is not awaited; the results tab opens while it is still running.
            _ = Vm.SearchAsync();
            ToolTabs.Open(ToolTabsView.SearchKey);
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("view.errorlist", e))
        {
            ToolTabs.Open(ToolTabsView.ErrorKey);
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("view.erroritem", e))
        {
            Editor_GoToError(null, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("view.nexterroritem", e))
        {
            NextError_Click(null, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("view.preverroritem", e))
        {
            PrevError_Click(null, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("edit.incrementalsearch", e))
        {
            TextEditor_IncrementalSearchRequested(null!, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("tools.customize", e))
        {
            Customize_Click(null, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("tools.options", e))
        {
            ToolsOptions_Click(null, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("debug.breakpoints", e))
        {
            ToolTabs.Open(ToolTabsView.BreakpointsKey);
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("git.history", e))
        {
            Git_History_Click(null, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("blame.file", e))
        {
            _ = Vm.Git.ToggleBlame();
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("debug.toggle", e))
        {
            if (Vm.ToggleDebug.CanExecute(null))
            {
                Vm.ToggleDebug.Execute(null);
                e.Handled = true;
            }
        }
        else if (ShortcutRegistry.Matches("debug.stepover", e))
        {
            if (Vm.StepOver.CanExecute(null))
            {
                Vm.StepOver.Execute(null);
                e.Handled = true;
            }
        }
        else if (ShortcutRegistry.Matches("debug.stepinto", e))
        {
            if (Vm.StepInto.CanExecute(null))
            {
                Vm.StepInto.Execute(null);
                e.Handled = true;
            }
        }
        else if (ShortcutRegistry.Matches("debug.stepout", e))
        {
            if (Vm.StepOut.CanExecute(null))
            {
                Vm.StepOut.Execute(null);
                e.Handled = true;
            }
        }
        else if (ShortcutRegistry.Matches("debug.runtocursor", e))
        {
            if (Vm.RunToCursor.CanExecute(null))
            {
                Vm.RunToCursor.Execute(null);
                e.Handled = true;
            }
        }
        else if (ShortcutRegistry.Matches("debug.evaluate", e))
        {
            if (Vm.EvaluateSelection.CanExecute(null))
            {
                Vm.EvaluateSelection.Execute(null);
                e.Handled = true;
            }
        }
        else if (ShortcutRegistry.Matches("file.new", e))
        {
            if (Vm.NewFileCommand.CanExecute(null))
            {
                Vm.NewFileCommand.Execute(null);
                e.Handled = true;
            }
        }
        else if (ShortcutRegistry.Matches("file.searchres", e))
        {
            // Selecting all lets the next keystrokes replace the previous query.
            Field.Focus();
            Field.SelectAll();
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("build.build", e))
        {
            _ = Vm.Build();
            e.Handled = true;
        }
        else if (ShortcutRegistry.Matches("build.run", e))
        {
            _ = Vm.Run();
            e.Handled = true;
        }
    }

    // --- window layout ---

    private async void Customize_Click(object? sender, RoutedEventArgs e)
    {
        var dlg = new CustomizeDialog();
        // Assumes the view is hosted directly in a Window; any other visual root makes the cast
        // throw.
        await dlg.ShowDialog((Window)VisualRoot!);
    }

    /// <summary>Move through the error cycle and jump the editor to the current error.</summary>
    private void NextError_Click(object? sender, RoutedEventArgs e)
    {
        Vm.SymbolErrors.NextError();
        JumpToCycleError();
    }

    private void PrevError_Click(object? sender, RoutedEventArgs e)
    {
        Vm.SymbolErrors.PreviousError();
        JumpToCycleError();
    }

    private void JumpToCycleError()
    {
        // With no current error in the cycle, the editor stays where it is.
        var error = Vm.SymbolErrors.Current;
        if (error != null)
            TextEditor.GoToDiagnostic(error.Diag);
    }

    /// <summary>
    /// Reloads run in order: find bar, main editor, then each split tab, one after another. Being
    /// async void, a failure is not returned to the caller.
    /// </summary>
    public async void ReloadConfiguration(string setting)
    {
        FindReplaceBar.ReloadConfiguration();
        await TextEditor.ReloadConfiguration(setting);
        // Only tabs whose content is an EditorSplit are reloaded; other tab content is skipped.
        foreach (var sub in tabs.OfType<TabItem>().Select(t => t.Content).OfType<EditorSplit>())
            await sub.ReloadConfiguration(setting);
    }

    public async void SetReviewDiff(bool on) => await TextEditor.SetReviewDiff(on);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Unhooking the previous view model keeps a replaced DataContext from still raising
        // VmOnPropertyChanged, which reads the current Vm, not the sender.
        if (e.Property == DataContextProperty && e.OldValue is ShellViewModel old)
            old.PropertyChanged -= VmOnPropertyChanged;
        if (e.Property == DataContextProperty && e.NewValue is ShellViewModel vm)
            vm.PropertyChanged += VmOnPropertyChanged;
    }

    private void VmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Reacts only when SporeUri changes to a non-null value; clearing it starts nothing.
        if (e.PropertyName == nameof(ShellViewModel.SporeUri) && Vm.SporeUri is { } uri)
        {
            TailBox.Text = "";
            // Run starts on a thread-pool thread and is not awaited, so this handler returns at
            // once and Run's outcome is not observed here.
            var vm = Vm;
            _ = Task.Run(() => Task.Run(() => vm.Run()));
        }
    }
}
