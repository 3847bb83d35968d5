/*
 * Shows a sign-in form for one server origin and, once the server and login check out, swaps in a
 * shell view hosted in the Host control. Connect builds a client, checks the hello reply, logs in
 * and hands the client to a ShellViewModel; SignOut undoes the swap, and SignInAs fills the fields
 * and runs Connect.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace EvviLix.UI.Views;

/// The web page root: a server address and a sign-in panel. Every server use
/// goes through ServerClient – this holds only the origin.
public partial class WebRoot : UserControl
{
    readonly string origin;

    public EvviLix.UI.Shell.ShellViewModel? Shell { get; private set; }

    public WebRoot() : this("https://127.0.0.1:7878") { }

    public WebRoot(string origin)
    {
        this.origin = origin.TrimEnd('/');
        AvaloniaXamlLoader.Load(this);
        this.FindControl<TextBlock>("ServerLine")!.Text = "Sign in to " + new Uri(this.origin).Authority;
        AttachedToVisualTree += (_, _) => UserBox.Focus();
    }

    TextBox UserBox => this.FindControl<TextBox>("User")!;
    TextBox PasswordBox => this.FindControl<TextBox>("Password")!;
    TextBlock MessageBlock => this.FindControl<TextBlock>("Message")!;
    Button OkButton => this.FindControl<Button>("Ok")!;
    Control SignInPage => this.FindControl<Control>("SignIn")!;
    ContentControl HostView => this.FindControl<ContentControl>("Host")!;

    async void Connect(object? sender, RoutedEventArgs e)
    {
        MessageBlock.Text = "";
        // Disabled until the finally block, so a click during the awaits cannot start a second
        // attempt; any failure leaves only a message.
        OkButton.IsEnabled = false;
        try
        {
            var server = new EvviLix.Client.ServerClient(origin);
            var hello = await server.Hello();
            // Either product name is accepted, with protocol 1 or higher; anything else is
            // reported through the catch below.
            if (hello.Product is not ("evvilix" or "stratum") || hello.Protocol < 1)
                throw new EvviLix.Client.EvviLixException("invalid", "This page is not served by a compatible EvviLix server.");
            await server.Login(UserBox.Text?.Trim() ?? "", PasswordBox.Text ?? "");
            // Cleared only after login succeeds; on failure the typed password stays for a retry.
            PasswordBox.Text = "";
            var shell = new EvviLix.UI.Shell.ShellViewModel(server, hello);
            Shell = shell;

            var view = new ShellView();
            view.Attach(shell);
            // Exit and reconnect both return to the sign-in page, where the user name is kept and
            // the password must be typed again.
            view.ExitRequested = SignOut;
            view.ReconnectRequested = SignOut;
            HostView.Content = view;
            SignInPage.IsVisible = false;

            await shell.Start();
        }
        catch (EvviLix.Client.EvviLixException ex) { MessageBlock.Text = ex.Message; }
        catch (Exception ex) { MessageBlock.Text = ex.Message; }
        finally { OkButton.IsEnabled = true; }
    }

    void SignOut()
    {
        HostView.Content = null;
        Shell = null;
        SignInPage.IsVisible = true;
        PasswordBox.Focus();
    }

    public void SignInAs(string user, string password)
    {
        UserBox.Text = user; PasswordBox.Text = password;
        // Connect is async void, so this returns at its first await and the outcome appears only
        // in the form.
        Connect(null, new RoutedEventArgs());
    }
}
