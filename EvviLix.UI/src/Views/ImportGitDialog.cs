/*
 * Shows a modal window for importing git repositories from a chosen folder, backed by an
 * ImportGitVm. The view model's Done event closes the window, and a close attempt while an
 * operation is running requests cancellation instead. BrowseFolder fills the view model's folder
 * from a folder picker and starts a scan. Open also gives the view model a certificate prompt that
 * shows a server certificate's details for the user to accept or reject.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

public partial class ImportGitDialog : UserControl
{
    public ImportGitDialog() => InitializeComponent();

    /// <summary>
    /// Returns without effect if there is no ImportGitVm, no storage provider or folder support, or
    /// the user cancels the picker.
    /// </summary>
    async void BrowseFolder(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ImportGitVm vm) return;
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider == null || !provider.CanPickFolder) return;
        var picked = await provider.OpenFolderPickerAsync(
            new Avalonia.Platform.Storage.FolderPickerOpenOptions
            {
                Title = "Folder holding git repositories"
            });
        if (picked.Count == 0) return;
        // Items without a local path give null and are ignored, so Scan runs only for a real
        // filesystem folder.
        var path = picked[0].TryGetLocalPath();
        if (path != null)
        {
            vm.Folder = path;
            await vm.Scan();
        }
    }

    /// <summary>Modal import window over <paramref name="owner"/>.</summary>
    public static async Task Open(Window owner, ImportGitVm vm)
    {
        var win = new Window
        {
            Title = "Import Git repositories",
            Width = 1040,
            Height = 640,
            MinWidth = 820,
            MinHeight = 460,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ImportGitDialog { DataContext = vm }
        };
        // Trust prompt: identity + fingerprint of the presented certificate.
        vm.AskCertificate = async (url, der) =>
        {
            // The der argument is Base64 text, so it is decoded into bytes before loading.
            using var cert = System.Security.Cryptography.X509Certificates.X509CertificateLoader
                .LoadCertificate(Convert.FromBase64String(der));
            // The SHA-256 hash of the certificate is shown as colon-separated hex pairs, for
            // example AB:CD:….
            var hash = cert.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            var body = $"{url}\n\n{cert.Subject}\nIssuer: {cert.Issuer}\n" +
                $"Expires: {cert.NotAfter:g}\n" +
                $"SHA-256: {BitConverter.ToString(hash).Replace('-', ':')}\n\n" +
                "Verify the fingerprint with the server administrator. Trust this certificate for this import?";
            // Trust is granted only when FormDialog.Show returns a non-null result.
            return await FormDialog.Show(win,
                new FormSpec("Trust Forgejo certificate?", body, "Trust for this import",
                    new System.Collections.Generic.List<FormField>())) != null;
        };
        vm.Done += () => win.Close();
        win.Closing += (_, e) =>
        {
            // The close is vetoed so the window stays open, and a later Close succeeds once
            // Running is false.
            if (vm.Running)
            {
                // Closing while running cancels the operation instead.
                e.Cancel = true;
                vm.CancelCommand.Execute(null);
            }
        };
        // Open stays pending until the window closes.
        await win.ShowDialog(owner);
    }
}
