/*
 * Shows a modal dialog bound to a workspace view model that closes when the model raises Done, and
 * reports whether the model's Created was set; a folder picker fills the model's Root.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using EvviLix.UI.Controls;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class WorkspaceDialog : UserControl
{
    public WorkspaceDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns quietly when no view model is bound or the host has no folder picker; a picked
    /// folder without a local path leaves Root unchanged.
    /// </summary>
    private async void BrowseRoot(object? sender, RoutedEventArgs e)
    {
        var vm = DataContext as NewWorkspaceVm;
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (vm is null || provider is null || !provider.CanPickFolder) return;
        var picks = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose a parent folder for the workspace"
        });
        if (picks.Count > 0)
        {
            var path = picks[0].TryGetLocalPath();
            if (path != null) vm.Root = path;
        }
    }

    public static async System.Threading.Tasks.Task<bool> Open(Window owner, NewWorkspaceVm vm)
    {
        var window = new Window
        {
            Title = "New workspace",
            Width = 1180, Height = 640,
            MinWidth = 900, MinHeight = 480,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new WorkspaceDialog { DataContext = vm }
        };
        vm.Done += () => window.Close();
        await window.ShowDialog(owner);
        // A window closed without Created being set yields false.
        return vm.Created != null;
    }
}
