using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using Avalonia.Controls;
using Avalonia.Interactivity;
using EvviLix.Client;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

/// <summary>Sign in to a server: checks that the address is a compatible server, logs in and opens the
/// workbench.</summary>
public partial class ConnectWindow : Window
{
    readonly string? resume;

    /// <summary>Opens the dialog to finish the handoff in <paramref name="resume"/> once it is shown.</summary>
    public ConnectWindow(string resume) : this()
    {
        this.resume = resume;
    }

    /// <summary>Servers answering a LAN discovery, for the picker: address and name, as advertised. Empty
    /// until the search runs and once it finds nothing.</summary>
    public IReadOnlyList<FoundServer> Found { get; private set; } = Array.Empty<FoundServer>();

    public ConnectWindow()
    {
        InitializeComponent();
        var s = Settings.Load();
        // With no saved server, the address from the markup is kept.
        ServerBox.Text = s.Server ?? ServerBox.Text;
        UserBox.Text = s.User ?? Environment.UserName.ToLowerInvariant();
        RootBox.Text = s.ServerRoot ?? "";
        AutoFindBox.IsChecked = s.AutoDiscover ?? true;
        DevModeBox.IsChecked = s.DevMode ?? false;
        // The first dialog and the post-relaunch one share this code, so say which one (remembered login after
        // an update) this is instead of leaving the user to guess why a dialog reappeared.
        Opened += async (_, _) =>
        {
            (string.IsNullOrEmpty(UserBox.Text) ? UserBox : (Avalonia.Input.InputElement)PasswordBox).Focus();
            // A successful resume has already closed this window, so return here keeps discovery
            // from starting on it. A false result falls through to the ordinary dialog.
            if (resume is not null && await Resume(resume))
                return;
            if (AutoFindBox.IsChecked == true && Discovery.Supported)
                FindServers(null, new RoutedEventArgs());
            // FindServers is async void and returns at its first await, so this check runs while
            // discovery is still listening. In the browser the box stays hidden.
            if (!OperatingSystem.IsBrowser()) DevModeBox.IsVisible = await DevMode.AvailableOnThisComputer();
        };
    }

    /// <summary>Off by default, since it rebuilds this app on every change. Persisted, like a browser's
    /// developer tools, so each developer keeps what they had.</summary>
    CheckBox DevModeBox => this.FindControl<CheckBox>("DevModeCheck")!;

    /// <summary>Finishes a handoff that the relaunch left behind (see <see cref="StartupWindow"/>): logs in with
    /// the ticket, the way this dialog's own fields would, and goes to the workbench. False (logging in by hand
    /// instead) when the handoff is gone or stale, or the server will not take the ticket.</summary>
    async Task<bool> Resume(string file)
    {
        var h = ServerClient.TakeHandoff(file);
        if (h is null) return false;
        ServerBox.Text = h.Server; UserBox.Text = h.User;
        // The progress screen is not up until Start, so this message says what is happening while the
        // ticket is redeemed and the session set up, rather than flashing the password dialog at the user.
        MessageBlock.Text = "Signing in again after the relaunch…";
        OkButton.IsEnabled = false;     // this handoff can only be taken once, and the Connect handler would
        try                             //   otherwise offer it again: a second Login with no password in the dialog.
        {
            var url = new Uri(h.Server);
            // A changed certificate is not offered for trust here. It fails into the catch below,
            // and the prompt comes from signing in by hand through Connect.
            var c = new ServerClient(h.Server, url.Scheme == "https" ? new ServerTrust(url).Handler() : null);
            // Checked again rather than trusted: the handoff is a file the user could have edited, and what the
            // connect page speaks with afterwards is its own doing, not this check's guarantee.
            var hello = await c.Hello();
            await c.Resume(h.Ticket);
            MessageBlock.Text = "";
            // The handoff carries no dev-mode choice, so the saved one is used.
            await OpenWorkbench(c, hello, h.Server, Settings.Load().DevMode == true);
            return true;
        }
        catch (Exception ex) when (ex is EvviLixException or HttpRequestException or UriFormatException)
        {
            // Not a dead end: say why, and leave the dialog to sign in by hand.
            MessageBlock.Text = "Could not sign in again after the relaunch (" + ex.Message + "). Sign in with your password.";
            return false;
        }
        finally { OkButton.IsEnabled = true; }
    }

    /// <summary>What logging in and the post-relaunch resume end with: the workbench, then on it the startup
    /// progress showing over the window until it is ready to be used.</summary>
    async Task OpenWorkbench(ServerClient s, Hello hello, string url, bool devMode)
    {
        var vm = new ShellViewModel(s, hello);
        var main = new ShellWindow(vm);
        main.Show();
        // The workbench is the main window from now on (the owner of the windows it opens), not this closed dialog.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d) d.MainWindow = main;
        // Not awaited, so the progress window stays up while Start runs below.
        new StartupWindow(vm, url).ShowDialog(main);
        Close();
        await vm.Start();
        if (devMode) vm.StartDevMode();
    }

    CheckBox AutoFindBox => this.FindControl<CheckBox>("AutoFind")!;

    Button FindButton => this.FindControl<Button>("Find")!;

    // A LAN discovery, run in the background so the window stays responsive while it listens for the
    // answers (a second or so). The fields above keep the user's typing: this proposes, it does not overwrite.
    public async void FindServers(object? sender, RoutedEventArgs e)
    {
        // Disabled until the search ends, so searches never overlap.
        FindButton.IsEnabled = false;
        FoundPanel.IsVisible = true;
        FoundNote.Text = "Searching the local network…";
        try
        {
            // The port must stay in step with the one named in the no-answer note.
            Found = await Discovery.Find(7878, 1500, default);
            FoundList.ItemsSource = Found;
            FoundNote.Text = Found.Count switch
            {
                0 => "No servers answered. A server may have discovery turned off, or a firewall blocks UDP port 7878: type the address above.",
                1 => "1 server on this network. Select it to use its address.",
                var c => $"{c} servers on this network. Select one to use its address.",
            };
            // Only an answer for the address already typed is selected, so the field keeps its text.
            var typed = (ServerBox.Text ?? "").Trim().TrimEnd('/');
            var match = Found.FirstOrDefault(f => string.Equals(f.Url, typed, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
                FoundList.SelectedItem = match;
        }
        catch (Exception ex)
        {
            FoundNote.Text = "Could not search the network: " + ex.Message;
        }
        finally { FindButton.IsEnabled = true; }
    }

    private void FoundSelected(object? sender, SelectionChangedEventArgs e)
    {
        // This also fires for the selection made by FindServers. That can only change the case,
        // spaces or trailing slash of the typed address.
        if (FoundList.SelectedItem is FoundServer f)
            ServerBox.Text = f.Url;
    }

    private void FoundChosen(object? sender, RoutedEventArgs e)
    {
        if (FoundList.SelectedItem is not FoundServer f)
            return;
        ServerBox.Text = f.Url;
        (string.IsNullOrEmpty(UserBox.Text) ? UserBox : (Avalonia.Input.InputElement)PasswordBox).Focus();
    }

    private void AutoFindChanged(object? sender, RoutedEventArgs e)
    {
        var s = Settings.Load();
        // Saved as soon as it is clicked, independent of Connect. Settings are reloaded so the
        // other saved fields are kept.
        Settings.Save(s with { AutoDiscover = AutoFindBox.IsChecked == true });
    }

    TextBox ServerBox => this.FindControl<TextBox>("Server")!;

    TextBox UserBox => this.FindControl<TextBox>("User")!;

    TextBox PasswordBox => this.FindControl<TextBox>("Password")!;

    TextBlock MessageBlock => this.FindControl<TextBlock>("Message")!;

    Button OkButton => this.FindControl<Button>("Ok")!;

    // ---------- starting a server on this PC ----------

    TextBox RootBox => this.FindControl<TextBox>("Root")!;

    TextBlock LocalMessage => this.FindControl<TextBlock>("LocalMsg")!;

    Expander LocalExpander => this.FindControl<Expander>("Local")!;

    private async void StartServer(object? sender, RoutedEventArgs e)
    {
        LocalMessage.Text = "Starting…";
        try
        {
            var url = new Uri((ServerBox.Text ?? "").Trim());
            var root = (RootBox.Text ?? "").Trim();
            var server = await LocalServerControl.Start(root, $"{url.Host}:{url.Port}");
            if (server.Running)
            {
                LocalMessage.Text = $"Server running on {url.Host}:{url.Port}. Sign in above.";
                // The folder is remembered only once a server actually came up.
                Settings.Save(Settings.Load() with { ServerRoot = root });
                return;
            }
            LocalMessage.Text = "The server did not come up:\n" + server.Log;
        }
        catch (Exception ex)
        {
            LocalMessage.Text = ex.Message;
        }
    }

    private async void Connect(object? sender, RoutedEventArgs e)
    {
        MessageBlock.Text = "";
        OkButton.IsEnabled = false;
        var url = (ServerBox.Text ?? "").Trim();
        var user = (UserBox.Text ?? "").Trim();
        var pw = PasswordBox.Text ?? "";
        try
        {
            var address = new Uri(url);
            // Only https gets a trust handler. For http, Presented is never set, so no certificate
            // prompt is possible.
            var trust = address.Scheme == "https" ? new ServerTrust(address) : null;
            var s = new ServerClient(url, trust?.Handler());
            Hello hello;
            try
            {
                hello = await s.Hello();
            }
            catch (EvviLixException) when (trust?.Presented is not null)
            {
                // The certificate is not trusted yet, or no longer the remembered one: show it and let the user decide.
                var der = trust.Presented;
                using var cert = X509CertificateLoader.LoadCertificate(der);
                // 32 hash bytes shown as 32 hex pairs joined by colons, e.g. "AB:CD:…".
                var fingerprint = BitConverter.ToString(cert.GetCertHash(HashAlgorithmName.SHA256)).Replace('-', ':');
                var title = trust.HasPin ? "Server certificate changed" : "Trust this EvviLix server?";
                var text = $"{trust.Address}\n{cert.Subject}\nIssuer: {cert.Issuer}\nValid until: {cert.NotAfter:g}\nValidation: {trust.Problems}\nSHA-256: {fingerprint}\n\nVerify the fingerprint with the administrator before trusting this endpoint.";
                // A null result means the user declined. The finally still re-enables Connect.
                if (await FormDialog.Show(this, new FormSpec(title, text, "Trust and remember", new List<FormField>())) is null)
                    return;
                trust.Remember(der);
                // If this retry still fails, the outer catch reports it without a second prompt.
                hello = await s.Hello();
            }
            // Checked before Login, so the password is only sent to an address that answered as a
            // compatible server.
            if (hello.Product is not ("evvilix" or "stratum") || hello.Protocol < 1)
                throw new EvviLixException("invalid", "That address is not a compatible EvviLix server.");
            await s.Login(user, pw);
            // A hidden box means dev mode is unavailable here, so it counts as off.
            var devMode = DevModeBox.IsVisible && DevModeBox.IsChecked == true;
            // Settings are saved only after Login succeeds. While the box is hidden, the stored
            // dev-mode choice is kept rather than cleared.
            Settings.Save(Settings.Load() with
            {
                Server = url,
                User = user,
                DevMode = DevModeBox.IsVisible ? devMode : Settings.Load().DevMode,
            });
            await OpenWorkbench(s, hello, url, devMode);
        }
        catch (EvviLixException ex)
        {
            MessageBlock.Text = ex.Kind == "unreachable"
                ? "No response from " + url + ". If the server is on this PC, start it below."
                : ex.Message;
            // An unreachable server opens the start-a-local-server section.
            if (ex.Kind == "unreachable")
                LocalExpander.IsExpanded = true;
        }
        catch (Exception ex)
        {
            MessageBlock.Text = ex.Message;
        }
        finally { OkButton.IsEnabled = true; }
    }

    private void Cancel(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
