/*
 * A form described by a FormSpec is turned into a modal window or into an in-app card on a dialog
 * layer, and its answers are handed back as one string per field. Build creates the controls and
 * takes a callback. The constructor's callback closes the window. The callback in Sheet removes
 * the card and completes a task. Values reads the inputs in field order. When a Preview is given,
 * OK stays off until a preview confirms the current values. Otherwise an optional suggestion keeps
 * the last field filled in until the user edits it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using System;
using EvviLix.UI.Shell;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Interactivity;

namespace EvviLix.UI.Views;

/// <summary>Modal form: shows an intro line, a label + input for each field, an optional live
/// <see cref="FormSpec.Preview"/> pane, and OK/Cancel buttons. Built from a <see cref="FormSpec"/>.</summary>
public sealed class FormDialog : Window
{
    public FormDialog(FormSpec spec)
    {
        // The width is fixed and the height follows the content, so adding fields makes the window
        // taller, not wider.
        Title = spec.Title; Width = 460; SizeToContent = SizeToContent.Height; CanResize = false;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (IBrush)Application.Current!.FindResource("WinBg")!;
        // The callback stores the answers before closing, so Show reads them after ShowDialog
        // returns.
        Content = Build(spec, this, r => { result = r; Close(); });
    }

    /// <summary>
    /// This stays null unless the callback set it, so closing the window by its frame counts as a
    /// cancel.
    /// </summary>
    string[] result;
    /// <summary>
    /// This defaults to true when running in a browser, where there is no owner window for a modal
    /// dialog.
    /// </summary>
    public static bool UseSheets { get; set; } = OperatingSystem.IsBrowser();
    /// <summary>Test hook: when set, forms are answered without showing UI.</summary>
    public static Func<FormSpec, string[]> AutoAnswer { get; set; }

    /// <summary>Shows the form over <paramref name="anchor"/>'s window, or as an in-app sheet. Returns one
    /// string per field (checkbox = “true”/“false”, combo = selected option), or null if cancelled.</summary>
    public static async Task<string[]> Show(Control anchor, FormSpec spec)
    {
        // When a test answer function is set, the form is never built and its answers are returned
        // as they are.
        if (AutoAnswer != null) return AutoAnswer(spec);
        // If sheets are off but the anchor's top level is not a Window, this falls through to the
        // sheet path.
        if (!UseSheets)
            if (TopLevel.GetTopLevel(anchor) is Window owner)
            { var dlg = new FormDialog(spec); await dlg.ShowDialog(owner); return dlg.result; }
        // The nearest IDialogHost at or above the anchor supplies the layer. If there is none, the
        // result is null, the same as a cancel.
        var host = anchor.GetSelfAndVisualAncestors().OfType<IDialogHost>().FirstOrDefault();
        return host == null ? null : await Sheet(host.DialogLayer, spec, TopLevel.GetTopLevel(anchor));
    }

    /// <summary>In-app sheet: a centred card with a title bar, shown on the dialog layer until
    /// answered or cancelled.</summary>
    static Task<string[]> Sheet(Panel layer, FormSpec spec, TopLevel top)
    {
        // The returned task finishes only when the form's callback runs. TrySetResult ignores any
        // later call.
        var done = new TaskCompletionSource<string[]>();
        // The closure captures this variable, which is assigned below before the card is shown, so
        // the callback removes the right card.
        Border box = null;
        var form = Build(spec, top, r =>
        {
            layer.Children.Remove(box);
            // The layer is hidden again only when no other sheet is left on it.
            layer.IsVisible = layer.Children.Count > 0;
            done.TrySetResult(r);
        });
        var bar = new Border
        {
            Background = (IBrush)Application.Current!.FindResource("WinBg")!,
            BorderBrush = (IBrush)Application.Current!.FindResource("Line")!,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 7),
            Child = new TextBlock { Text = spec.Title, FontWeight = FontWeight.SemiBold }
        };
        var content = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        content.Children.Add(bar);
        content.Children.Add(form);
        box = new Border
        {
            Width = 460, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Background = (IBrush)Application.Current!.FindResource("WinBg")!,
            BorderBrush = (IBrush)Application.Current!.FindResource("Line")!, BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 8 28 0 #40000000"),
            Child = content
        };
        layer.Children.Add(box);
        layer.IsVisible = true;
        box.AttachedToVisualTree += (_, _) =>
            box.GetVisualDescendants().OfType<TextBox>().FirstOrDefault()?.Focus();
        return done.Task;
    }

    /// <summary>Builds the form (intro, label/input rows, preview pane, OK/Cancel) and calls
    /// <paramref name="done"/> with the answers on OK or null on cancel.</summary>
    public static Control Build(FormSpec spec, TopLevel top, Action<string[]> done)
    {
        var inputs = new System.Collections.Generic.List<Control>();

        var body = new StackPanel { Margin = new Thickness(16), Spacing = 8 };
        if (!string.IsNullOrEmpty(spec.Intro))
            body.Children.Add(new TextBlock { Text = spec.Intro, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });

        // Labels take a fixed 120-pixel column and inputs fill the rest. Each field gets one
        // auto-height row.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("120,*"), ColumnSpacing = 12, RowSpacing = 8 };
        for (int i = 0; i < spec.Fields.Count; i++)
        {
            var f = spec.Fields[i];
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = new TextBlock { Text = f.Label, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(label, i); grid.Children.Add(label);
            if (f.Check)
            {
                // A checkbox carries its own label and spans both columns, so the grid label is
                // blanked to avoid showing the text twice.
                label.Text = "";
                var l = new StackPanel();
                l.Children.Add(new TextBlock { Text = f.Label, TextWrapping = TextWrapping.Wrap });
                if (!string.IsNullOrEmpty(f.Hint)) l.Children.Add(new TextBlock { Text = f.Hint, Classes = { "dim" }, FontSize = 11, TextWrapping = TextWrapping.Wrap });
                var check = new CheckBox { IsChecked = f.Value == "true", Content = l };
                Grid.SetRow(check, i); Grid.SetColumn(check, 0); Grid.SetColumnSpan(check, 2);
                grid.Children.Add(check); inputs.Add(check); continue;
            }
            if (f.Options != null && f.Options.Count > 0)
            {
                // The option is preselected when the field's value is among the options, otherwise
                // the first one is. For options "a","b" and value "c", "a" is shown.
                var combo = new ComboBox { ItemsSource = f.Options, SelectedItem = f.Options.Contains(f.Value) ? f.Value : f.Options[0], HorizontalAlignment = HorizontalAlignment.Stretch };
                Grid.SetRow(combo, i); Grid.SetColumn(combo, 1); grid.Children.Add(combo); inputs.Add(combo); continue;
            }
            // A PasswordChar of '\0' leaves the text visible. Fields marked Password, or whose
            // label contains "assword", are masked.
            var tb = new TextBox { Text = f.Value, PlaceholderText = f.Hint ?? "", PasswordChar = f.Password ? '•' : '\0' };
            if (f.Label.Contains("assword")) tb.PasswordChar = '•';
            if (f.Multiline)
            {
                tb.AcceptsReturn = true;
                tb.TextWrapping = TextWrapping.Wrap;
                tb.Height = 160;
                tb.MinWidth = 420;
                label.VerticalAlignment = VerticalAlignment.Top;
            }
            Control input = tb;
            // The Browse button is added only if the platform can pick folders. Otherwise a folder
            // field is a plain text box.
            if (f.Folder && top?.StorageProvider.CanPickFolder == true)
            {
                var browse = new Button { Content = "Browse…", Classes = { "btn" }, Margin = new Thickness(6, 0, 0, 0) };
                browse.Click += async (_, _) =>
                {
                    var picked = await top.StorageProvider.OpenFolderPickerAsync(
                        new Avalonia.Platform.Storage.FolderPickerOpenOptions { Title = f.Label });
                    // A cancelled picker returns nothing, and a folder without a local path is
                    // ignored, so the text stays unchanged in both cases.
                    if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } p) tb.Text = p;
                };
                var row = new DockPanel();
                DockPanel.SetDock(browse, Dock.Right);
                row.Children.Add(browse);
                row.Children.Add(tb);
                Grid.SetRow(row, i); Grid.SetColumn(row, 1); grid.Children.Add(row);
                // The text box, not the row, is recorded, so Values reads its text.
                inputs.Add(tb); continue;
            }
            Grid.SetRow(input, i); Grid.SetColumn(input, 1); grid.Children.Add(input); inputs.Add(input);
        }
        // Each field adds exactly one control to inputs, in field order, so answers line up with
        // spec.Fields.
        if (spec.Fields.Count > 0) body.Children.Add(grid);

        var ok = new Button { Content = spec.Ok, Classes = { "btn", "def" }, IsDefault = true, MinWidth = 80 };
        var preview = spec.Preview;
        if (preview != null)
        {
            // Live preview: any input change resets the preview and re-disables OK until a
            // fresh computation confirms the same values.
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var refresh = new Button { Content = "Preview matches", Classes = { "btn" } };
            string[] checkedValues = null;
            void Reset() { checkedValues = null; ok.IsEnabled = false; text.Text = ""; }
            // Only text and combo changes reset the preview. Toggling a checkbox does not.
            foreach (var c in inputs)
            {
                if (c is TextBox tb) tb.TextChanged += (_, _) => Reset();
                else if (c is ComboBox cb) cb.SelectionChanged += (_, _) => Reset();
            }
            // OK starts disabled, so a preview must run before the form can be accepted.
            Reset();
            refresh.Click += async (_, _) =>
            {
                // The values are captured before awaiting, and the result is applied only if the
                // inputs still match afterwards.
                var values = Values(inputs);
                try
                {
                    var result = await preview(values);
                    if (!values.SequenceEqual(Values(inputs))) return; // changed meanwhile
                    text.Text = result; checkedValues = values; ok.IsEnabled = true;
                }
                catch (Exception ex) { Reset(); text.Text = ex.Message; }
            };
            body.Children.Add(refresh); body.Children.Add(text);
            // OK answers with the confirmed values only while they still equal the inputs.
            // Otherwise the click does nothing and the form stays open.
            ok.Click += (_, _) => { if (checkedValues != null && checkedValues.SequenceEqual(Values(inputs))) done(checkedValues); };
        }
        else
        {
            // Suggested last field: until the user edits it, keep it recomputed from the other
            // fields; an unedited suggestion is answered as an empty value.
            var suggest = spec.SuggestLastField;
            // A suggestion is wired only when the last input is a TextBox. Otherwise this is null
            // and OK returns plain values.
            var suggested = suggest != null ? inputs.Last() as TextBox : null;
            bool updating = false, edited = false;
            // Until the user edits the last field, each call overwrites it. The updating flag keeps
            // this programmatic write from counting as a user edit. Once edited, the user's text
            // is kept when other text or combo fields change.
            void Recompute()
            {
                if (edited) return;
                updating = true;
                try { suggested.Text = suggest(Values(inputs)); }
                finally { updating = false; edited = false; }
            }
            if (suggested != null)
            {
                // Any text change that Recompute did not make marks the field as edited, and that
                // stops later recomputation.
                suggested.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty && !updating) edited = true; };
                // Every input except the last feeds the suggestion. Checkbox changes are not
                // hooked.
                foreach (var c in inputs.SkipLast(1))
                {
                    if (c is ComboBox cb) cb.SelectionChanged += (_, _) => Recompute();
                    else if (c is TextBox tb) tb.TextChanged += (_, _) => Recompute();
                }
                // The suggestion is filled once up front, so the last field is not empty when the
                // form opens.
                Recompute();
                // An unedited suggestion is answered as "". For example, a suggested "notes.txt"
                // left untouched comes back as an empty last value.
                ok.Click += (_, _) => { var vals = Values(inputs); if (!edited) vals[^1] = ""; done(vals); };
            }
            else ok.Click += (_, _) => done(Values(inputs));
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(ok);
        // A form with no fields gets only OK. IsCancel lets Escape trigger Cancel, which answers
        // null.
        if (spec.Fields.Count > 0)
        {
            var cancel = new Button { Content = "Cancel", Classes = { "btn" }, IsCancel = true, MinWidth = 80 };
            cancel.Click += (_, _) => done(null);
            buttons.Children.Add(cancel);
        }
        var bar = new Border { Padding = new Thickness(16, 12), BorderBrush = (IBrush)Application.Current!.FindResource("Line")!, BorderThickness = new Thickness(0, 1, 0, 0), Child = buttons };
        var footer = new DockPanel();
        // The button bar is docked first so it stays at the bottom, and the body fills the
        // remaining space above it.
        DockPanel.SetDock(bar, Dock.Bottom);
        footer.Children.Add(bar);
        footer.Children.Add(body);
        return footer;
    }

    /// <summary>
    /// A checkbox answers "true" or "false", an empty combo or text box answers "", and any other
    /// control answers "".
    /// </summary>
    static string[] Values(System.Collections.Generic.List<Control> inputs) => inputs.Select(c => c switch
    {
        TextBox tb => tb.Text ?? "",
        ComboBox cb => cb.SelectedItem?.ToString() ?? "",
        CheckBox ch => ch.IsChecked == true ? "true" : "false",
        _ => ""
    }).ToArray();
}
