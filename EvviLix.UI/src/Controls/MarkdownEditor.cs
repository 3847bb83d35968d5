using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace EvviLix.UI.Controls;

/// <summary>
/// The hub's writing surface: Markdown typed on the left, the rendered
/// document on the right, and a strip of tools above them. The source
/// is always honest text - every tool acts on it at the caret and is
/// undoable as a single step - so a conversation pasted in is yours to
/// keep, edit and save rather than somebody else's block of markup.
/// </summary>
public sealed partial class MarkdownEditor : DockPanel
{
	private static readonly IBrush Dim = Brush.Parse("#7A7F87");
	private static readonly IBrush Rule = Brush.Parse("#E3E5E8");
	private static readonly IBrush Bar = Brush.Parse("#F5F6F8");

	public static readonly DirectProperty<MarkdownEditor, string> TextProperty =
		AvaloniaProperty.RegisterDirect<MarkdownEditor, string>(nameof(Text),
			o => o.Text, (o, v) => o.Text = v, "", defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

	public static readonly DirectProperty<MarkdownEditor, string> SavedProperty =
		AvaloniaProperty.RegisterDirect<MarkdownEditor, string>(nameof(Saved),
			o => o.Saved, (o, v) => o.Saved = v, "");

	/// <summary>
	/// The titles the <c>[[</c> completion offers: the other documents in
	/// the collection. Null hides the completion and the toolbar button it
	/// makes sense of, so a surface without a collection is unchanged.
	/// </summary>
	public static readonly StyledProperty<IEnumerable<string>?> LinkTargetsProperty =
		AvaloniaProperty.Register<MarkdownEditor, IEnumerable<string>?>(nameof(LinkTargets));

	/// <summary>
	/// The titles <c>[[</c> links can resolve to, passed through to the
	/// preview.
	/// </summary>
	public static readonly StyledProperty<IEnumerable<string>?> KnownPagesProperty =
		AvaloniaProperty.Register<MarkdownEditor, IEnumerable<string>?>(nameof(KnownPages));

	/// <summary>The Markdown source itself.</summary>
	public TextBox Source { get; }

	private readonly MarkdownView preview = new();
	private readonly ScrollViewer previewScroll;
	private readonly Grid panes;
	private readonly GridSplitter divider = new() { Width = 5, Background = Rule, ResizeDirection = GridResizeDirection.Columns };
	private readonly ToggleButton[] modes;
	private readonly TextBlock position = new() { Foreground = Dim, FontSize = 11.5 };
	private readonly TextBlock words = new() { Foreground = Dim, FontSize = 11.5 };
	private readonly TextBlock saved = new() { Foreground = Dim, FontSize = 11.5 };
	private readonly DispatcherTimer render = new() { Interval = TimeSpan.FromMilliseconds(250) };
	private readonly Button wikiLinkTool;

	private ScrollViewer? sourceScroll;
	private TextPresenter? presenter;
	private MarkdownEditorMode mode;
	private string lastText = "";

	/// <summary>The find-and-replace bar and the link completion.</summary>
	private readonly Border findBar;
	private readonly TextBox find = new() { Width = 200, FontSize = 12, Padding = new Avalonia.Thickness(6, 2), MinHeight = 0, Watermark = "Find" };
	private readonly TextBox replace = new() { Width = 200, FontSize = 12, Padding = new Avalonia.Thickness(6, 2), MinHeight = 0, Watermark = "Replace with" };
	private readonly TextBlock findCount = new() { Foreground = Dim, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, MinWidth = 64 };
	private readonly ToggleButton matchCase = new() { Content = "Aa", Padding = new Avalonia.Thickness(6, 1), FontSize = 11.5, Focusable = false };
	private readonly StackPanel replaceTools = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
	private readonly Popup completion;
	private readonly ListBox completionList = new() { MaxHeight = 220, MinWidth = 240, FontSize = 12.5, Focusable = false };
	private int completionStart = -1;
	private List<int> matches = [];

	public MarkdownEditor()
	{
		panes = new Grid { ColumnDefinitions = new("*,Auto,*") };

		Source = new TextBox
		{
			AcceptsReturn = true,
			AcceptsTab = false,
			TextWrapping = TextWrapping.Wrap,
			FontSize = 13.5,
			Padding = new Avalonia.Thickness(14, 12),
			MinHeight = 160,
			BorderThickness = new Avalonia.Thickness(0),
			VerticalContentAlignment = VerticalAlignment.Top,
			ClearSelectionOnLostFocus = false,
			Watermark = "Think it through in Markdown. Everything you type is saved as you go; Ctrl+Enter sends the document."
		};
		ScrollViewer.SetVerticalScrollBarVisibility(Source, ScrollBarVisibility.Auto);
		Source.AttachedToVisualTree += (_, _) =>
		{
			// The resource is looked up once attached, because resources are reachable only from
			// within the tree.
			if (this.TryFindResource("Mono", out var mono) && mono is FontFamily family)
				Source.FontFamily = family;
		};
		Source.TemplateApplied += (_, e) =>
		{
			// Either part may be absent from a template; every use checks for null.
			presenter = e.NameScope.Find<TextPresenter>("PART_TextPresenter");
			sourceScroll = e.NameScope.Find<ScrollViewer>("PART_ScrollViewer");
			if (sourceScroll is not null)
				sourceScroll.ScrollChanged += (_, _) => SyncPreview();
		};
		// Tunnel handlers run before the TextBox's own key handling, so setting Handled stops the
		// box from also acting on Tab, Enter and the shortcuts.
		Source.AddHandler(KeyDownEvent, Keys, RoutingStrategies.Tunnel);
		Source.AddHandler(InputElement.TextInputEvent, Typed, RoutingStrategies.Tunnel);
		Source.TextChanged += (_, _) => Edited();
		Source.PropertyChanged += (_, e) =>
		{
			if (e.Property == TextBox.TextProperty)
				Edited();
			if (e.Property == TextBox.CaretIndexProperty ||
			    e.Property == TextBox.SelectionEndProperty || e.Property == TextBox.SelectionStartProperty)
				Position();
			// Posted at Input priority, so the completion is refreshed after the caret change has
			// settled.
			if (e.Property == TextBox.CaretIndexProperty && completion.IsOpen)
				Dispatcher.UIThread.Post(Complete, DispatcherPriority.Input);
		};
		Source.LostFocus += (_, _) => completion.IsOpen = false;

		// Typing only starts the clock, so a fast typist does not reparse the
		// whole document on every keystroke.
		render.Tick += (_, _) => { render.Stop(); Render(); };

		var actions = new DockPanel { Background = Bar, LastChildFill = false };

		var format = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Avalonia.Thickness(4, 3) };
		format.Children.Add(Tool("B", "Bold (Ctrl+B)", () => Wrap("**", "**"), FontWeight.Bold));
		format.Children.Add(Tool("I", "Italic (Ctrl+I)", () => Wrap("*", "*"), style: FontStyle.Italic));
		format.Children.Add(Tool("S", "Strikethrough (Ctrl+Shift+X)", () => Wrap("~~", "~~"), strike: true));
		format.Children.Add(Tool("</>", "Inline code (Ctrl+E)", () => Wrap("`", "`")));
		format.Children.Add(Separator());
		var heading = Tool("H ▾", "Heading level (Ctrl+1 to Ctrl+4; the same level again makes it plain text)", () => { });
		var headingMenu = new MenuFlyout();
		headingMenu.Items.Add(MenuTool("Heading 1", "Ctrl+1", () => Heading(1)));
		headingMenu.Items.Add(MenuTool("Heading 2", "Ctrl+2", () => Heading(2)));
		headingMenu.Items.Add(MenuTool("Heading 3", "Ctrl+3", () => Heading(3)));
		headingMenu.Items.Add(MenuTool("Heading 4", "Ctrl+4", () => Heading(4)));
		headingMenu.Items.Add(new Separator());
		headingMenu.Items.Add(MenuTool("Plain text", "", () => Heading(0)));
		heading.Flyout = headingMenu;
		format.Children.Add(heading);
		format.Children.Add(Tool("•", "Bulleted list", () => Prefix(_ => "- ", ListItem())));
		format.Children.Add(Tool("1.", "Numbered list", () => Prefix(i => $"{i + 1}. ", ListItem())));
		format.Children.Add(Tool("☐", "Task list", () => Prefix(_ => "- [ ] ", ListItem())));
		format.Children.Add(Tool("❝", "Quote", () => Prefix(_ => "> ", QuoteLine())));
		format.Children.Add(Separator());
		format.Children.Add(Tool("{ }", "Code block", CodeBlock));
		format.Children.Add(Tool("▦", "Table: Tab moves to the next cell and lines the columns up", InsertTable));
		format.Children.Add(Tool("―", "Horizontal rule", InsertRule));
		format.Children.Add(Tool("🔗", "Link (Ctrl+K). Pasting a web address over selected text links it too.", Link));
		wikiLinkTool = Tool("[[ ]]", "Link to a wiki page: type [[ and pick a page", WikiLink);
		wikiLinkTool.IsVisible = false;
		format.Children.Add(wikiLinkTool);
		format.Children.Add(Separator());
		format.Children.Add(Tool("Find", "Find (Ctrl+F) and replace (Ctrl+H); F3 and Shift+F3 step through the matches", () => OpenFind(false), focusSource: false));
		var outline = Tool("Outline ▾", "Jump to a heading", () => { });
		var outlineMenu = new MenuFlyout();
		outlineMenu.Opening += (_, _) => FillOutline(outlineMenu);
		outline.Flyout = outlineMenu;
		format.Children.Add(outline);
		DockPanel.SetDock(format, Dock.Left);
		actions.Children.Add(format);

		var layout = new StackPanel { Orientation = Orientation.Horizontal };
		layout.Margin = new Avalonia.Thickness(4, 3, 6, 3);
		layout.VerticalAlignment = VerticalAlignment.Center;
		modes =
		[
			ModeButton("Write", MarkdownEditorMode.Write, "The Markdown source only"),
			ModeButton("Split", MarkdownEditorMode.Split, "The source with the rendered document beside it, scrolling together"),
			ModeButton("Preview", MarkdownEditorMode.Preview, "The rendered document only"),
		];
		foreach (var button in modes) layout.Children.Add(button);
		DockPanel.SetDock(layout, Dock.Right);
		actions.Children.Add(layout);

		var toolbar = new Border { BorderBrush = Rule, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1), Child = actions };
		DockPanel.SetDock(toolbar, Dock.Top);
		Children.Add(toolbar);

		var findTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
		findTools.Margin = new Avalonia.Thickness(8, 3);
		ToolTip.SetTip(matchCase, "Match case");
		matchCase.IsCheckedChanged += (_, _) => Search();
		findTools.Children.Add(find);
		findTools.Children.Add(matchCase);
		findTools.Children.Add(Tool("↑", "Previous match (Shift+F3)", () => FindNext(-1), focusSource: false));
		findTools.Children.Add(Tool("↓", "Next match (F3 or Enter)", () => FindNext(1), focusSource: false));
		findTools.Children.Add(findCount);
		replaceTools.Children.Add(replace);
		replaceTools.Children.Add(Tool("Replace", "Replace this match and go to the next", ReplaceOne, focusSource: false));
		replaceTools.Children.Add(Tool("Replace all", "Replace every match (one Undo takes it back)", ReplaceAll, focusSource: false));
		findTools.Children.Add(replaceTools);
		findTools.Children.Add(Tool("✕", "Close (Esc)", CloseFind));
		findBar = new Border { Background = Bar, BorderBrush = Rule, BorderThickness = new Avalonia.Thickness(0, 0, 0, 1), Child = findTools, IsVisible = false };
		find.PropertyChanged += (_, e) =>
		{
			if (e.Property == TextBox.TextProperty && findBar.IsVisible) Search();
		};
		find.AddHandler(KeyDownEvent, FindKeys, RoutingStrategies.Tunnel);
		replace.AddHandler(KeyDownEvent, FindKeys, RoutingStrategies.Tunnel);
		DockPanel.SetDock(findBar, Dock.Top);
		Children.Add(findBar);

		var status = new DockPanel { Background = Bar };
		status.Margin = new Avalonia.Thickness(0);
		var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
		left.Margin = new Avalonia.Thickness(10, 3);
		left.Children.Add(position);
		left.Children.Add(words);
		left.Children.Add(new TextBlock { Text = "Markdown", Foreground = Dim, FontSize = 11.5 });
		DockPanel.SetDock(left, Dock.Left);
		status.Children.Add(left);
		saved.Margin = new Avalonia.Thickness(10, 3);
		saved.HorizontalAlignment = HorizontalAlignment.Right;
		status.Children.Add(saved);
		var statusBar = new Border { BorderBrush = Rule, BorderThickness = new Avalonia.Thickness(0, 1, 0, 0), Child = status };
		DockPanel.SetDock(statusBar, Dock.Bottom);
		Children.Add(statusBar);

		previewScroll = new ScrollViewer { Content = new Border { Padding = new Avalonia.Thickness(16, 12), Child = preview } };
		previewScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

		// The completion sits where in-line editors put it: under the caret, in
		// a popup that names the text being typed and lets the arrow keys pick.
		// It is a ListBox, not routed keys alone, so a click on an entry lands
		// on the entry and not on the document underneath it.
		completion = new Popup
		{
			// It places itself just below its PlacementRect, which Complete
			// gives the caret, so it floats over the source instead of
			// claiming a row of the grid the source is laid out in.
			PlacementTarget = Source,
			Placement = PlacementMode.AnchorAndGravity,
			PlacementAnchor = Avalonia.Controls.Primitives.PopupPositioning.PopupAnchor.BottomLeft,
			PlacementGravity = Avalonia.Controls.Primitives.PopupPositioning.PopupGravity.BottomRight,
			IsLightDismissEnabled = false,
			Child = new Border { Background = Brushes.White, BorderBrush = Brush.Parse("#8A8A8A"), BorderThickness = new Avalonia.Thickness(1), Child = completionList }
		};
		// Registered with handledEventsToo because the list item may already have marked the
		// release handled. A click still picks the entry.
		completionList.AddHandler(PointerReleasedEvent, (_, e) =>
		{
			if ((e.Source as Control)?.DataContext is string target)
			{
				completionList.SelectedItem = target;
				AcceptCompletion();
				e.Handled = true;
			}
		}, RoutingStrategies.Bubble, handledEventsToo: true);

		// Both panes, the divider between them and the floating completion
		// share one grid, which is what lets Write, Split and Preview be
		// nothing more than column widths to animate between.
		Grid.SetColumn(Source, 0);
		Grid.SetColumn(divider, 1);
		Grid.SetColumn(previewScroll, 2);
		panes.Children.Add(Source);
		panes.Children.Add(divider);
		panes.Children.Add(previewScroll);
		panes.Children.Add(completion);
		Children.Add(new Border { BorderBrush = Rule, BorderThickness = new Avalonia.Thickness(0), Child = panes });

		Layout();
		Position();
		Render();
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == LinkTargetsProperty)
		{
			wikiLinkTool.IsVisible = LinkTargets is not null;
			return;
		}
		if (change.Property == KnownPagesProperty)
			preview.KnownPages = KnownPages;
	}

	public string Text
	{
		get => Source.Text ?? "";
		// An echo of the same text from the two-way binding is ignored, so the box is not
		// rewritten under the caret.
		set { if ((Source.Text ?? "") != (value ?? "")) Source.Text = value ?? ""; }
	}

	/// <summary>Which panes are shown.</summary>
	public MarkdownEditorMode Mode
	{
		get => mode;
		set { mode = value; Layout(); }
	}

	public bool ShowPreview
	{
		get => mode != MarkdownEditorMode.Write;
		// True means Split; Preview is only reached through Mode.
		set => Mode = value ? MarkdownEditorMode.Split : MarkdownEditorMode.Write;
	}

	public string Saved
	{
		get => saved.Text ?? "";
		set
		{
			var previous = saved.Text ?? "";
			saved.Text = value;
			// Saved is a direct property backed by the TextBlock, so the change is raised here by
			// hand.
			RaisePropertyChanged(SavedProperty, previous, value ?? "");
		}
	}

	public string Watermark { get => Source.Watermark; set => Source.Watermark = value; }

	/// <summary>The titles the wiki-link completion offers; see <see cref="LinkTargetsProperty"/>.</summary>
	public IEnumerable<string>? LinkTargets
	{
		get => GetValue(LinkTargetsProperty);
		set => SetValue(LinkTargetsProperty, value);
	}

	/// <summary>The titles <c>[[</c> links resolve against; see <see cref="KnownPagesProperty"/>.</summary>
	public IEnumerable<string>? KnownPages
	{
		get => GetValue(KnownPagesProperty);
		set => SetValue(KnownPagesProperty, value);
	}

	public event Action? TextChanged;

	/// <summary>Ctrl+S; a surface without its own save simply does not subscribe.</summary>
	public event Action? SaveRequested;

	private void Edited()
	{
		var current = Text;
		// Both TextChanged and the Text property change call this. Comparing with lastText makes
		// the second call a no-op, so listeners hear each edit once.
		if (current == lastText) return;
		var previous = lastText;
		lastText = current;

		// The timer is not restarted by later keystrokes. While typing goes on, the preview
		// renders at most once every 250 ms.
		if (!render.IsEnabled) render.Start();

		RaisePropertyChanged(TextProperty, previous, current);
		TextChanged?.Invoke();
		if (findBar?.IsVisible == true) Search();
		// Posted, because the caret has not yet moved past the newly typed text when this runs.
		Dispatcher.UIThread.Post(Complete, DispatcherPriority.Input);
	}

	// ---------------------------------------------------------------
	// Layout
	// ---------------------------------------------------------------

	private Button Tool(string label, string tip, Action run,
		FontWeight? weight = null, FontStyle style = FontStyle.Normal, bool strike = false, bool focusSource = true)
	{
		var button = new Button
		{
			Content = new TextBlock { Text = label, FontWeight = weight ?? FontWeight.Normal, FontStyle = style, FontSize = 12, TextDecorations = strike ? TextDecorations.Strikethrough : null },
			Padding = new Avalonia.Thickness(8, 2),
			MinWidth = 28,
			Background = Brushes.Transparent,
			Focusable = false,
		};
		ToolTip.SetTip(button, tip);
		button.Click += (_, _) =>
		{
			run();
			// Focus stays with a flyout a button opens and with the find tools that set
			// focusSource to false.
			if (focusSource && button.Flyout is null) Source.Focus();
		};
		return button;
	}

	/// <summary>An item of a dropdown: the toolbar's own, by name.</summary>
	private MenuItem MenuTool(string label, string gesture, Action run)
	{
		var item = new MenuItem { Header = label, InputGesture = gesture.Length > 0 ? KeyGesture.Parse(gesture) : null };
		// InputGesture only shows the shortcut text; Keys does the real handling.
		item.Click += (_, _) => { run(); Source.Focus(); };
		return item;
	}

	private static Border Separator() => new()
	{
		Width = 1,
		Background = Rule,
		Margin = new Avalonia.Thickness(4, 4)
	};

	private ToggleButton ModeButton(string label, MarkdownEditorMode target, string tip)
	{
		var button = new ToggleButton { Content = label };
		button.Classes.Add("seg");
		button.Padding = new Avalonia.Thickness(9, 2);
		button.FontSize = 11.5;
		button.Focusable = false;
		button.Tag = target;
		ToolTip.SetTip(button, tip + " (Ctrl+Shift+V switches)");
		button.Click += (_, _) => { Mode = target; if (target != MarkdownEditorMode.Preview) Source.Focus(); };
		return button;
	}

	private void Layout()
	{
		foreach (var button in modes)
			button.IsChecked = (MarkdownEditorMode)(button.Tag ?? MarkdownEditorMode.Write) == mode;

		var writing = mode != MarkdownEditorMode.Preview;
		var reading = mode != MarkdownEditorMode.Write;

		Source.IsVisible = writing;
		previewScroll.IsVisible = reading;
		divider.IsVisible = writing && reading;

		// A hidden pane takes a zero-width column, so the other fills the grid.
		panes.ColumnDefinitions[0].Width = writing ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
		panes.ColumnDefinitions[2].Width = reading ? new GridLength(1, GridUnitType.Star) : new GridLength(0);

		if (!writing) completion.IsOpen = false;
		// Render skips the preview while it is hidden, so showing it renders straight away.
		if (reading) Render();
	}

	// ---------------------------------------------------------------
	// The preview, which only needs to be as fresh as the eye can tell
	// ---------------------------------------------------------------

	private void Render()
	{
		var text = Text;
		var count = WordPattern().Count(text);
		words.Text = $"{count:N0} {(count == 1 ? "word" : "words")} · {text.Length:N0} characters" +
		             (count >= 200 ? $" · {Math.Max(1, (int)Math.Round(count / 230.0))} min read" : "");

		// Words are counted even while the preview is hidden; only the rendering is skipped.
		if (!ShowPreview) return;

		preview.Markdown = text;
		// Posted at Background so the preview's new extent is measured before syncing.
		Dispatcher.UIThread.Post(SyncPreview, DispatcherPriority.Background);
	}

	/// <summary>
	/// Keeps the rendered side roughly level with the source while both
	/// are showing, without building a source line to rendered block map.
	/// </summary>
	private void SyncPreview()
	{
		if (mode != MarkdownEditorMode.Split || sourceScroll is null) return;

		var from = sourceScroll.Extent.Height - sourceScroll.Viewport.Height;
		var to = previewScroll.Extent.Height - previewScroll.Viewport.Height;
		if (to <= 0) return;
		// The preview scrolls by the same fraction as the source. A source scrolled 250 of 1000
		// puts a preview with 2000 of scroll range at 500.
		previewScroll.Offset = new Vector(0, from <= 0 ? 0 : Math.Clamp(sourceScroll.Offset.Y / from, 0, 1) * to);
	}

	/// <summary>Line and column of the caret and of any selection, in the status line.</summary>
	private void Position()
	{
		var text = Text;
		var caret = Math.Clamp(Source.CaretIndex, 0, text.Length);
		var start = text.LastIndexOf('\n', Math.Max(0, caret - 1)) + 1;
		// A caret at 0 is always column 1. LastIndexOf would otherwise find a leading newline at
		// index 0 itself.
		if (caret == 0) start = 0;
		var line = 1;
		for (var i = 0; i < start; i++) if (text[i] == '\n') line++;
		var (a, b) = Selection();
		// For "ab\ncd" with the caret at 4, this shows "Ln 2, Col 2".
		position.Text = $"Ln {line}, Col {caret - start + 1}" + (b > a ? $" ({b - a} selected)" : "");
	}

	// ---------------------------------------------------------------
	// Positions: where the text on screen falls in the document
	// ---------------------------------------------------------------

	/// <summary>The character's bounds within the source box, or null before the first layout.</summary>
	private Rect? CharBounds(int index)
	{
		if (presenter is null) return null;
		try
		{
			var rect = presenter.TextLayout.HitTestTextPosition(
				Math.Clamp(index, 0, Text.Length));
			var point = presenter.TranslatePoint(rect.TopLeft, Source);
			// The rectangle is moved into the Source's coordinates because the popup is placed
			// against Source.
			return point is not { } p ? null : new Avalonia.Rect(p, rect.Size);
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>Scrolls the source so the character at <paramref name="index"/> is on screen.</summary>
	private void Reveal(int index)
	{
		if (presenter is null || sourceScroll is null) return;
		try
		{
			var rect = presenter.TextLayout.HitTestTextPosition(Math.Clamp(index, 0, Text.Length));
			var view = sourceScroll.Viewport.Height;
			var top = sourceScroll.Offset.Y;
			// Scrolls only when the target is within 8 pixels of an edge or beyond, and then puts
			// it a third of the way down.
			if (rect.Top < top + 8 || rect.Bottom > top + view - 8)
				sourceScroll.Offset = new Vector(sourceScroll.Offset.X, Math.Max(0, rect.Top - view / 3));
		}
		catch (Exception)
		{
		}
	}

	// ---------------------------------------------------------------
	// Keys
	// ---------------------------------------------------------------

	private void Keys(object? sender, KeyEventArgs e)
	{
		var alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
		var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
		var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);

		// While the completion is open, arrows, Tab, Enter and Escape belong to it before any
		// other binding.
		if (completion.IsOpen && !alt && !ctrl)
		{
			switch (e.Key)
			{
				case Key.Down: MoveCompletion(1); e.Handled = true; return;
				case Key.Up: MoveCompletion(-1); e.Handled = true; return;
				case Key.Escape: completion.IsOpen = false; e.Handled = true; return;
				case Key.Tab:
				case Key.Enter: AcceptCompletion(); e.Handled = true; return;
			}
		}

		if (alt)
		{
			// Alt is only taken for Alt+Up and Alt+Down. Every other Alt chord passes through
			// untouched.
			if (ctrl || shift || !(e.Key is Key.Up or Key.Down)) return;
			MoveLines(e.Key == Key.Up ? -1 : 1);
			e.Handled = true;
			return;
		}

		switch (e.Key)
		{
			case Key.Tab:
				if (ctrl) return;
				if (TableTab(!shift)) break;
				Indent(!shift);
				break;

			case Key.Enter:
				// Ctrl+Enter and Shift+Enter are left unhandled, and so is Enter outside a list,
				// so the host and the TextBox see them as usual.
				if (ctrl || shift || !ContinueList()) return;
				break;

			case Key.Escape: if (!findBar.IsVisible) return; CloseFind(); break;
			case Key.B: if (!ctrl || shift) return; Wrap("**", "**"); break;
			case Key.I: if (!ctrl || shift) return; Wrap("*", "*"); break;
			case Key.E: if (!ctrl || shift) return; Wrap("`", "`"); break;
			case Key.K: if (!ctrl || shift) return; Link(); break;
			case Key.F: if (!ctrl || shift) return; OpenFind(false); break;
			case Key.H: if (!ctrl || shift) return; OpenFind(true); break;
			case Key.D1 or Key.NumPad1: if (!ctrl || shift) return; Heading(1); break;
			case Key.D2 or Key.NumPad2: if (!ctrl || shift) return; Heading(2); break;
			case Key.D3 or Key.NumPad3: if (!ctrl || shift) return; Heading(3); break;
			case Key.D4 or Key.NumPad4: if (!ctrl || shift) return; Heading(4); break;
			case Key.X: if (!(shift && ctrl)) return; Wrap("~~", "~~"); break;

			case Key.S:
				if (!ctrl || shift || SaveRequested is null) return;
				SaveRequested();
				break;

			case Key.F3:
				if (ctrl) return;
				if (!findBar.IsVisible) OpenFind();
				else FindNext(shift ? -1 : 1);
				break;

			case Key.V:
				// Casting to int and taking % 3 cycles through the enum's underlying values 0, 1
				// and 2.
				if (ctrl && shift) { Mode = (MarkdownEditorMode)(((int)mode + 1) % 3); break; }
				if (!ctrl || shift) return;

				// Paste only takes the address over a selection: over a
				// caret it is an ordinary paste.
				var (from, to) = Selection();
				if (to <= from) return;
				var inside = Text[from..to];
				if (inside.Contains('\n')) return;
				if (Avalonia.Controls.TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return;
				// Handled is set at once while the paste finishes asynchronously. The TextBox's
				// own paste never runs, and PasteOver falls back to it itself.
				_ = PasteOver(clipboard);
				break;

			default:
				return;
		}
		e.Handled = true;
	}

	// Typing an opening mark over a selection wraps the selection in the
	// pair: this belongs to the surface, not to every editor.
	private void Typed(object? sender, TextInputEventArgs e)
	{
		var (a, b) = Selection();
		// Only a single character typed over a non-empty selection wraps it. Typing "*" twice over
		// "word" gives "**word**", and the selection stays on "word".
		if (b == a || e.Text is not { Length: 1 } typed) return;

		var partner = typed[0] switch
		{
			'*' => "*", '_' => "_", '`' => "`", '~' => "~",
			'[' => "]", '(' => ")", '"' => "\"",
			_ => null,
		};
		if (partner is null) return;

		var inner = Text[a..b];
		Replace(a, b, typed + inner + partner, a + 1, inner.Length);
		e.Handled = true;
	}

	/// <summary>
	/// Pastes the clipboard over the selection; if the clipboard holds an
	/// address and the selection does not, the pair becomes a link.
	/// </summary>
	private async Task PasteOver(IClipboard clipboard)
	{
		string? pasted = null;
		try { pasted = await clipboard.TryGetTextAsync(); }
		catch (Exception) { }

		// The selection is read again after the await, because it may have changed while the
		// clipboard was read.
		var (a, b) = Selection();
		var value = pasted?.Trim() ?? "";
		// Only a web address pasted over text that is not itself one becomes a link: "docs" with
		// an address on the clipboard becomes "[docs](address)", with the caret after it.
		if (b > a && UrlPattern().IsMatch(value) && !UrlPattern().IsMatch(Text[a..b].Trim()))
		{
			var link = $"[{Text[a..b]}]({value})";
			Replace(a, b, link, a + link.Length, 0);
			return;
		}

		Source.Paste();
	}

	/// <summary>The selection as an ordered half-open range.</summary>
	private (int start, int end) Selection()
	{
		var text = Text;
		var anchor = Math.Clamp(Source.SelectionStart, 0, text.Length);
		var focus = Math.Clamp(Source.SelectionEnd, 0, text.Length);
		// SelectionStart exceeds SelectionEnd after a backwards selection, so both ends are
		// ordered here.
		return anchor <= focus ? (anchor, focus) : (focus, anchor);
	}

	/// <summary>
	/// Replaces a range, keeps the document's scroll position, and selects
	/// the given span - which is how an inserted template leaves its
	/// placeholder ready to be typed over.
	/// </summary>
	private void Replace(int start, int end, string with, int select, int length = 0)
	{
		Source.SelectionStart = start;
		Source.SelectionEnd = end;

		// Setting SelectedText rather than Text leaves the edit to the TextBox as a single step.
		// An empty replacement over an empty range changes nothing.
		if (with.Length > 0) Source.SelectedText = with;
		else if (end > start) Source.SelectedText = "";

		// The caret is set before the range, so the selection set afterwards is what remains.
		Source.CaretIndex = select + length;
		Source.SelectionStart = select;
		Source.SelectionEnd = select + length;
	}

	/// <summary>
	/// Wraps the selection in a pair of marks, or - if it is already
	/// wrapped - takes them off again. The pair is the one the caller
	/// names, so the same gesture toggles bold, italic, code and
	/// strikethrough according to which way it was rung.
	/// </summary>
	internal void Wrap(string left, string right)
	{
		var text = Text;
		var (a, b) = Selection();

		// "Around" means the marks sit just outside the selection. With "bold" selected in
		// "**bold**", Ctrl+B leaves "bold".
		var around = a >= left.Length && b + right.Length <= text.Length &&
		             text.AsSpan(a - left.Length, left.Length).SequenceEqual(left.AsSpan()) &&
		             text.AsSpan(b, right.Length).SequenceEqual(right.AsSpan());

		// Ctrl+I inside **bold** is the same gesture as outside it: the
		// stars around the wrap are not the user's own to be half-removed.
		if (around && left == "*" && a >= 2 && text[a - 2] == '*' && b + 1 < text.Length && text[b + 1] == '*')
			around = false;

		if (around)
		{
			var middle = text[a..b];
			Replace(a - left.Length, b + right.Length, middle, a - left.Length, middle.Length);
		}
		else
		{
			var middle = text[a..b];
			Replace(a, b, left + middle + right, a + left.Length, middle.Length);
		}
	}

	/// <summary>
	/// [text](url). A selected address becomes the link target, with the
	/// placeholder text highlighted, ready to be typed over.
	/// </summary>
	private void Link()
	{
		var (a, b) = Selection();
		var text = Text[a..b];
		if (UrlPattern().IsMatch(text.Trim()))
		{
			// "text" starts one past the opening bracket and is four characters long.
			Replace(a, b, $"[text]({text.Trim()})", a + 1, 4);
			return;
		}

		if (text.Length == 0) text = "text";
		var link = $"[{text}](url)";

		// url is left selected so the address is one keystroke away.
		Replace(a, b, link, a + text.Length + 3, 3);
	}

	/// <summary>
	/// [[title]] to the direction through the collection: what is selected
	/// becomes the title, and with nothing selected the brackets open for
	/// the completion to offer the documents that exist already.
	/// </summary>
	private void WikiLink()
	{
		var (a, b) = Selection();
		var text = Text[a..b];
		if (text.Length > 0)
		{
			// The caret rests after the closing "]]": four bracket characters beyond the title.
			Replace(a, b, $"[[{text}]]", a + text.Length + 4);
			return;
		}

		Replace(a, b, "[[", a + 2);
		Complete();
	}

	/// <summary>
	/// A fenced block around the selection, which stays selected inside
	/// it; a multi-line paste keeps its lines, which is what turns a
	/// pasted program into a readable code block.
	/// </summary>
	private void CodeBlock()
	{
		var (a, b) = Selection();
		var text = Text;
		var on = text[a..b];
		var fence = a > 0 && text[a - 1] != '\n' ? "\n" : "";
		var block = $"{fence}```\n{on}\n```\n";
		// The selection starts past the optional newline and the "```\n" line. With nothing
		// selected, the caret sits on the empty line inside the fence.
		Replace(a, b, block, a + fence.Length + 4, on.Length);
	}

	/// <summary>A rule on its own lines, with a blank line either side.</summary>
	private void InsertRule()
	{
		var (a, b) = Selection();
		var text = Text;
		// The start of the document needs no newline. Mid-line needs two. At a line start after a
		// non-blank line it needs one, and after a blank line none.
		var before = a == 0 ? "" : text[a - 1] != '\n' ? "\n\n" : a >= 2 && text[a - 2] != '\n' ? "\n" : "";
		var rule = $"{before}---\n\n";
		Replace(a, b, rule, a + rule.Length);
	}

	// ---------------------------------------------------------------
	// Lines
	// ---------------------------------------------------------------

	/// <summary>The span of whole lines the selection touches, half-open.</summary>
	private (int start, int end) Lines()
	{
		var text = Text;
		var (a, b) = Selection();

		// A selection ending at the start of a line does not claim that
		// line: triple-clicking a paragraph must not indent the next one.
		if (b > a && text[b - 1] == '\n') b--;

		// The guard keeps LastIndexOf away from index -1 at the start of the document.
		var start = a == 0 ? 0 : text.LastIndexOf('\n', a - 1) + 1;
		var next = text.IndexOf('\n', b);
		return (start, next < 0 ? text.Length : next);
	}

	/// <summary>
	/// Rewrites every line the selection touches through <paramref name="change"/>,
	/// which is also given the line's 0-based position within the selection
	/// so a numbered list can count from one.
	/// </summary>
	private void EditLines(Func<string, int, string> change)
	{
		var (start, end) = Lines();
		var text = Text;
		// The line index handed to change is its 0-based position in the split, and the rewritten
		// block stays selected.
		var edited = string.Join('\n', text[start..end].Split('\n').Select(change));
		Replace(start, end, edited, start, edited.Length);
	}

	/// <summary>
	/// A prefix on every line the selection touches, or off them if they
	/// already carry a marker - writing a selection twice is how
	/// one turns a list off rather than on. A caret alone changes its own
	/// line and puts itself after the prefix, ready to write.
	/// </summary>
	private void Prefix(Func<int, string> prefix, Regex existing)
	{
		var (start, end) = Lines();
		var lines = Text[start..end].Split('\n');
		// A blank line never matches a marker, so a selection containing one always adds markers
		// rather than removing them.
		var all = lines.All(l => existing.IsMatch(l));

		var n = 0;
		EditLines((line, _) =>
		{
			var match = existing.Match(line);
			// Removing keeps the indentation captured in group 1 and drops only the marker.
			if (all) return line[..match.Groups[1].Length] + line[match.Length..];
			if (line.Trim().Length == 0 && lines.Length > 1) return line;

			var indent = line.Length - line.TrimStart().Length;
			// An existing marker of another kind is swapped: "- a" under the numbered button
			// becomes "1. a".
			var rest = match.Success ? line[match.Length..] : line[indent..];
			// n counts only lines that actually get a prefix. Blank lines in "a", "", "b" leave
			// "1. a", "", "2. b".
			return line[..indent] + prefix(n++) + rest;
		});

		if (lines.Length == 1)
			Source.SelectionStart = Source.SelectionEnd = Source.CaretIndex = Lines().end;
	}

	/// <summary>Exactly this heading level, or 0 for plain text.</summary>
	internal void Heading(int level)
	{
		var (start, end) = Lines();
		var text = Text;

		// One empty line gets its marker typed straight away, ready for the
		// heading to go where the user's hands already are. Empty lines in a
		// paste or a multi-line promotion are left as they were given.
		var single = text.IndexOf('\n', start, end - start) < 0;

		EditLines((line, _) =>
		{
			var has = HeadingLine().Match(line);
			var rest = has.Success ? line[has.Length..] : line;
			// The same level again makes plain text, and another level replaces the old one: "##
			// T" with Ctrl+3 becomes "### T".
			if (level == 0 || (has.Success && has.Groups[1].Length == level)) return rest;
			return line.Trim().Length == 0 && !single ? line : new string('#', level) + " " + rest;
		});

		if (single) Source.SelectionStart = Source.SelectionEnd = Source.CaretIndex = Lines().end;
	}

	/// <summary>
	/// Tab on nothing and in a paragraph: two spaces at the caret. Tab on
	/// a list item or across several lines: the whole range moves, the
	/// list staying one list.
	/// </summary>
	private void Indent(bool deeper)
	{
		var (a, b) = Selection();
		var text = Text;
		var (start, end) = Lines();
		var several = text.IndexOf('\n', start, end - start) >= 0;
		var listed = ListItem().IsMatch(text[start..end]);

		if (deeper && !several && !listed)
		{
			Replace(a, b, "  ", a + 2);
			return;
		}

		// A list item (or a selection of them, which is one decision) moves
		// as one indent and is only ever given back down to the margin,
		// whatever the backtab keys were pressed over.
		if (!several)
		{
			var line = text[start..end];
			// Backtab removes at most two leading spaces. A line already at the margin is left
			// alone.
			var strip = deeper ? 0 : Math.Min(2, line.Length - line.TrimStart(' ').Length);
			if (!deeper && strip == 0) return;
			var moved = deeper ? "  " + line : line[strip..];
			var delta = deeper ? 2 : -strip;
			// The selection follows the text but never starts before the line. Its length is kept.
			Replace(start, end, moved, Math.Max(start, a + delta), Math.Max(0, b - a));
			return;
		}

		// Across several lines, empty lines are not indented, and each line loses up to two spaces
		// on Backtab.
		EditLines((line, _) => deeper
			? line.Length > 0 ? "  " + line : line
			: line[Math.Min(2, line.Length - line.TrimStart(' ').Length)..]);
	}

	/// <summary>
	/// Moves the whole lines the selection touches up or down one line,
	/// carrying the selection with the text - the way every editor does
	/// it, and what a task list wants as much as a paragraph does.
	/// </summary>
	private void MoveLines(int by)
	{
		var text = Text;
		var (start, end) = Lines();

		if (by < 0)
		{
			if (start == 0) return;
			var before = start >= 2 ? text.LastIndexOf('\n', start - 2) + 1 : 0;
			var above = text[before..(start - 1)];
			var block = text[start..end];
			// The block swaps with the line above: "x\ny" with the caret on "y" becomes "y\nx",
			// and all of "y" is selected.
			Replace(before, end, block + "\n" + above, before, block.Length);
		}
		else
		{
			// The last line has nothing below it to swap with.
			if (end >= text.Length) return;
			var next = text.IndexOf('\n', end + 1);
			if (next < 0) next = text.Length;
			var below = text[(end + 1)..next];
			var block = text[start..end];
			Replace(start, next, below + "\n" + block, start + below.Length + 1, block.Length);
		}
	}

	/// <summary>
	/// Enter on a list, a quote or a task line continues it: the next
	/// marker goes down, a numbered list counts up, and Enter on a marker
	/// with nothing after it takes the marker off instead - the way out
	/// of a list is to press Enter where the list stands empty.
	/// </summary>
	internal bool ContinueList()
	{
		var text = Text;
		var (a, b) = Selection();
		var line = a == 0 ? 0 : text.LastIndexOf('\n', a - 1) + 1;
		var end = text.IndexOf('\n', a);
		if (end < 0) end = text.Length;

		var marker = Continuation().Match(text[line..end]);
		// Enter with the caret inside the marker itself inserts a plain newline.
		if (!marker.Success || a - line < marker.Length) return false;

		var rest = text[(line + marker.Length)..end];
		// An empty item ends the list only when nothing is selected. The line loses its marker and
		// its indentation too.
		if (rest.Trim().Length == 0 && b == a)
		{
			// Nothing typed after the marker: Enter on an empty item ends the
			// list and leaves the caret on a bare line, the way every editor
			// does - not one that carries indentation the user never typed.
			Replace(line, end, "", line);
			return true;
		}

		var quote = marker.Groups["quote"].Value;
		var next = marker.Groups["indent"].Value + (marker.Groups["quote"].Success
			? $"{quote} "
			: marker.Groups["number"].Success
				? $"{(long.TryParse(marker.Groups["number"].Value, out var n) ? n + 1 : 1)}{marker.Groups["dot"].Value} "
				: $"{marker.Groups["bullet"].Value} ");

		// A ticked task continues as an unticked one: "- [x] a" is followed by "- [ ] ".
		if (marker.Groups["task"].Success) next += "[ ] ";

		// Text after the caret moves down into the new item.
		Replace(a, b, "\n" + next, a + 1 + next.Length);
		return true;
	}

	// ---------------------------------------------------------------
	// Tables
	// ---------------------------------------------------------------

	private void InsertTable()
	{
		var (a, b) = Selection();
		var text = Text;
		var before = a == 0 ? "" : text[a - 1] != '\n' ? "\n\n" : a >= 2 && text[a - 2] != '\n' ? "\n" : "";

		var table = $"{before}| Column 1 | Column 2 | Column 3 |\n| --- | --- | --- |\n|  |  |  |\n";
		// "Column 1" is selected, two characters past the leading "| ".
		Replace(a, b, table, a + before.Length + 2, "Column 1".Length);
	}

	/// <summary>The cells of one table row, without the outer bars or the padding.</summary>
	private static string[] Cells(string row)
	{
		// "| a | b |" gives ["a", "b"]. Without outer bars, "a | b" gives the same.
		var trimmed = row.Trim();
		if (trimmed.StartsWith('|')) trimmed = trimmed[1..];
		if (trimmed.EndsWith('|')) trimmed = trimmed[..^1];
		return trimmed.Split('|').Select(c => c.Trim()).ToArray();
	}

	/// <summary>
	/// Every row of a table, lined up: each column as wide as its widest
	/// cell, the rule rebuilt from the same widths. Ragged rows survive -
	/// a table is allowed to be - and are padded with empty cells.
	/// </summary>
	internal static string[] FormatTable(IReadOnlyList<string> lines)
	{
		var rows = lines.Select(Cells).ToList();
		// Max throws on an empty list; TableTab only calls this with at least two lines.
		var cols = rows.Max(r => r.Length);
		var rule = rows.Count > 1 && rows[1].All(c => TableRule().IsMatch(c));

		var widths = new int[cols];
		for (var r = 0; r < rows.Count; r++)
			if (!rule || r != 1)
				for (var c = 0; c < rows[r].Length; c++)
					widths[c] = Math.Max(widths[c], rows[r][c].Length);
		// No column is narrower than three, so the rule can always hold "---".
		for (var c = 0; c < cols; c++) widths[c] = Math.Max(3, widths[c]);

		return rows.Select((cells, r) =>
		{
			var sb = new StringBuilder("|");
			for (var c = 0; c < cols; c++)
			{
				var cell = c < cells.Length ? cells[c] : "";
				if (rule && r == 1)
				{
					// Alignment colons survive the rebuild. With width 4, ":-" becomes ":---",
					// "-:" becomes "---:" and ":-:" becomes ":--:". A lone ":" counts as left
					// only.
					var left = cell.StartsWith(':');
					var right = cell.EndsWith(':') && cell.Length > 1;
					cell = (left ? ":" : "") + new string('-', widths[c] - (left ? 1 : 0) - (right ? 1 : 0)) + (right ? ":" : "");
				}
				// Each cell becomes " " + padded text + " |". With the leading "|", a row of
				// widths w1..wn is 1 + the sum of (wi + 3) long.
				sb.Append(' ').Append(cell.PadRight(widths[c])).Append(" |");
			}
			return sb.ToString();
		}).ToArray();
	}

	/// <summary>
	/// Tab and Backtab inside a table move the caret between cells (adding
	/// a row when Tab runs off the end) and keep the columns lined up, as
	/// in every notes app. Returns false outside a table.
	/// </summary>
	internal bool TableTab(bool forward)
	{
		var text = Text;
		var (a, b) = Selection();
		var line = a == 0 ? 0 : text.LastIndexOf('\n', a - 1) + 1;
		// A selection over several lines, or a caret on a line not starting with "|", leaves Tab
		// to indenting.
		if (text.IndexOf('\n', a, b - a) >= 0 || !Row(line)) return false;

		int Next(int from)
		{
			var n = text.IndexOf('\n', from);
			return n < 0 ? text.Length : n;
		}

		bool Row(int from) => text[from..Next(from)].TrimStart().StartsWith('|');

		var start = line;
		// The table is the unbroken run of lines starting with "|" around the caret's line, walked
		// upwards first and then downwards.
		while (start > 0)
		{
			var above = start >= 2 ? text.LastIndexOf('\n', start - 2) + 1 : 0;
			if (!Row(above)) break;
			start = above;
		}

		var end = Next(line);
		while (end < text.Length && Row(end + 1)) end = Next(end + 1);

		var lines = text[start..end].Split('\n');
		// A run of lines starting with "|" is a table only when its second line is a rule. Other
		// such blocks keep their ordinary Tab.
		if (lines.Length < 2 || !Cells(lines[1]).All(c => TableRule().IsMatch(c))) return false;

		// The caret's row within the table, and its cell: the bars to the
		// left of it, counted in.
		var row = text[start..line].Count(ch => ch == '\n');
		// The bars before the caret, less the opening one, give the cell. In "| a | b" with the
		// caret after "b", two bars mean cell 1. A caret before the first bar still counts as cell
		// 0.
		var cell = Math.Max(0, text[line..a].Count(ch => ch == '|') - 1);

		var formatted = FormatTable(lines).ToList();
		var cells = Cells(formatted[0]).Length;
		cell = Math.Min(cell, cells - 1);

		// Tab wraps within a row onto the next, Backtab onto the previous;
		// the rule under the header is never a cell to stop in.
		do
		{
			cell += forward ? 1 : -1;
			if (cell >= cells) { cell = 0; row++; }
			else if (cell < 0) { cell = cells - 1; row--; }
		} while (row == 1);

		// Backtab from the header's first cell would leave the table, so it stops on that cell
		// instead.
		if (row < 0) { row = 0; cell = 0; }
		// Tab past the last row appends an empty row. It is formatted again below so its cells
		// take the column widths.
		if (row >= formatted.Count) formatted.Add("|" + string.Concat(Enumerable.Repeat(" |", cells)));

		formatted = FormatTable(formatted).ToList();
		// Widths are read back from the formatted rows. The rule row's cells are all dashes at
		// full width, so each column's maximum is its padded width.
		var widths = Cells(formatted[0]).Select((_, c) => formatted.Select(Cells).Where(r => c < r.Length).Max(r => r[c].Length)).ToArray();
		// The caret lands on the first character of the target cell. The opening "| " counts two,
		// and every column before it adds its width plus three for " | ". With widths 3 and 5,
		// cell 2 of row 0 starts at start + 2 + 6 + 8 = start + 16.
		var caret = start + formatted.Take(row).Sum(l => l.Length + 1) + 2;
		for (var c = 0; c < cell; c++) caret += Math.Max(3, widths[c]) + 3;
		// The whole content of the target cell is selected, so typing replaces it and an empty
		// cell just takes the caret.
		var chosen = Cells(formatted[row])[cell].Length;

		Replace(start, end, string.Join('\n', formatted), caret, chosen);
		return true;
	}

	// ---------------------------------------------------------------
	// The document outline
	// ---------------------------------------------------------------

	/// <summary>
	/// The headings of a document, with their 0-based source offset. A
	/// heading inside code block is not one.
	/// </summary>
	internal static List<(int level, string title, int offset)> Outline(string text)
	{
		var outline = new List<(int, string, int)>();
		var code = false;
		var offset = 0;
		foreach (var raw in text.Split('\n'))
		{
			var line = raw.TrimEnd('\r');
			var trimmed = line.Trim();
			// Any line starting with "```" toggles code, so headings between fences are skipped.
			if (trimmed.StartsWith("```")) code = !code;
			else if (!code)
			{
				var match = HeadingLine().Match(trimmed);
				// A bare "#" with no title is not listed.
				if (match is not null && match.Success && trimmed.Length > match.Length)
					outline.Add((match.Groups[1].Length, trimmed[match.Length..].Trim(), offset));
			}
			// raw still holds any "\r", so offsets stay true positions in the source.
			offset += raw.Length + 1;
		}

		return outline;
	}

	/// <summary>
	/// The Outline dropdown, built when it opens from the headings at the
	/// moment: indented to their level, jumping the caret to the heading
	/// and scrolling it into view.
	/// </summary>
	private void FillOutline(MenuFlyout menu)
	{
		menu.Items.Clear();
		var headings = Outline(Text);
		if (headings.Count == 0)
		{
			menu.Items.Add(new MenuItem { Header = "No headings yet: start a line with #", IsEnabled = false });
			return;
		}

		var shallowest = headings.Min(h => h.level);
		foreach (var (level, title, offset) in headings)
		{
			// Each level below the shallowest indents four spaces. Underscores are doubled because
			// a menu header treats a single "_" as an access-key marker.
			var item = new MenuItem { Header = new string(' ', (level - shallowest) * 4) + title.Replace("_", "__") };
			item.Click += (_, _) =>
			{
				// In Preview there is nothing to put the caret in, so the
				// source pane comes back alongside it for just this jump.
				if (mode == MarkdownEditorMode.Preview) Mode = MarkdownEditorMode.Split;
				var newline = Text.IndexOf('\n', offset);
				// The caret goes to the end of the heading's line.
				Source.SelectionStart = Source.SelectionEnd = Source.CaretIndex = newline < 0 ? Text.Length : newline;
				Source.Focus();
				// Posted at Background so the reveal runs after any layout caused by switching to
				// Split.
				Dispatcher.UIThread.Post(() => Reveal(offset), DispatcherPriority.Background);
			};
			menu.Items.Add(item);
		}
	}

	// ---------------------------------------------------------------
	// Find and replace
	// ---------------------------------------------------------------

	/// <summary>
	/// Ctrl+F on a selection fills the search with it, the way every
	/// editor does, and keeps the focus in the document on Escape.
	/// </summary>
	private void OpenFind(bool withReplace = false)
	{
		var (a, b) = Selection();
		// Only a single-line selection of at most 200 characters seeds the search box.
		if (b > a && b - a <= 200 && !Text[a..b].Contains('\n'))
			find.Text = Text[a..b];

		// This reads findBar.IsVisible before it is set below. Ctrl+F on an open bar keeps a
		// visible replace row, while Ctrl+F on a closed bar opens without it.
		replaceTools.IsVisible = withReplace || (findBar.IsVisible && replaceTools.IsVisible);
		findBar.IsVisible = true;
		if (mode == MarkdownEditorMode.Preview) Mode = MarkdownEditorMode.Split;
		Search();

		find.Focus();
		find.SelectAll();
	}

	private void CloseFind()
	{
		findBar.IsVisible = false;
		Source.Focus();
	}

	/// <summary>Wired to the two boxes in the constructor.</summary>
	private void FindKeys(object? sender, KeyEventArgs e)
	{
		var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
		var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
		switch (e.Key)
		{
			case Key.Escape: CloseFind(); break;
			case Key.Enter:
				// In the replace box, Enter replaces one match. Ctrl+Enter in either box replaces
				// all. Enter in the find box steps, and Shift steps back.
				if (sender == replace && !ctrl) ReplaceOne();
				else if (ctrl) ReplaceAll();
				else FindNext(shift ? -1 : 1);
				break;
			case Key.F3:
				FindNext(shift ? -1 : 1);
				break;
			case Key.H:
				if (!ctrl) return;
				replaceTools.IsVisible = true;
				replace.Focus();
				break;
			case Key.S:
				if (!ctrl || SaveRequested is null) return;
				SaveRequested();
				break;
			default: return;
		}
		e.Handled = true;
	}

	private StringComparison Comparison => matchCase.IsChecked == true ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

	private void Search()
	{
		matches = [];
		var needle = find.Text ?? "";
		var text = Text;
		if (needle.Length > 0)
		{
			var at = text.IndexOf(needle, Comparison);
			while (at >= 0)
			{
				matches.Add(at);
				// Matches do not overlap: "aa" in "aaa" is found once, at 0. The list stays in
				// ascending order.
				at = text.IndexOf(needle, at + needle.Length, Comparison);
			}
		}

		ShowCount();
	}

	private void ShowCount()
	{
		var needle = find.Text ?? "";
		var (a, b) = Selection();
		var on = matches.IndexOf(a);
		// "n of m" shows only while the selection covers exactly one match; otherwise the total is
		// shown.
		findCount.Text = needle.Length == 0 ? "" :
			matches.Count == 0 ? "No matches" :
			on >= 0 && b - a == needle.Length ? $"{on + 1} of {matches.Count}" :
			$"{matches.Count} {(matches.Count == 1 ? "match" : "matches")}";
	}

	/// <summary>After the caret when going forward, before it going back, wrapping.</summary>
	internal void FindNext(int direction)
	{
		if (matches.Count == 0) { ShowCount(); return; }

		var (a, b) = Selection();
		var length = (find.Text ?? "").Length;
		int selected;
		if (direction > 0)
		{
			// Only the character the caret left is stepped past: selecting a
			// word from inside itself lands on the document's own copy of it.
			var from = matches.Contains(a) && b - a == length ? a + 1 : a;
			// Forward search takes the first match at or after the caret and wraps to the first
			// match. If the selection already is a match, it starts one past it. With matches [3,
			// 10, 20] and 10..13 selected, forward gives 20 and backward gives 3.
			selected = matches.FirstOrDefault(m => m >= from, matches[0]);
		}
		else
		{
			// Backward takes the last match strictly before the selection's start and wraps to the
			// last match.
			selected = matches.LastOrDefault(m => m < a, matches[^1]);
		}

		// Caret at the end, selection under it, so typing carries on from the match.
		Source.CaretIndex = selected + length;
		Source.SelectionStart = selected;
		Source.SelectionEnd = selected + length;
		Reveal(selected);
		ShowCount();
	}

	internal void ReplaceOne()
	{
		var needle = find.Text ?? "";
		var (a, b) = Selection();
		// Only a selection that is exactly a current match is replaced. Any other Replace just
		// moves to the next match.
		if (needle.Length > 0 && b - a == needle.Length && matches.Contains(a))
		{
			var with = replace.Text ?? "";
			Replace(a, b, with, a + with.Length);
			Search();
		}

		// The caret rests after the replacement, so the next match at or after it is found, never
		// the replaced text.
		FindNext(1);
	}

	/// <summary>
	/// The whole document is rewritten as one selection over the work, so
	/// one Undo puts every match back.
	/// </summary>
	internal void ReplaceAll()
	{
		var needle = find.Text ?? "";
		if (needle.Length == 0 || matches.Count == 0) return;

		var count = matches.Count;
		// The count is taken before replacing. The message set after Search overwrites the count
		// that Search shows.
		var text = Text.Replace(needle, replace.Text ?? "", Comparison);
		// The whole document is replaced in one Replace call, which is what makes one Undo restore
		// every match.
		Replace(0, Text.Length, text, 0);
		Search();
		findCount.Text = $"Replaced {count}";
	}

	// ---------------------------------------------------------------
	// Wiki-link completion
	// ---------------------------------------------------------------

	/// <summary>
	/// The completion under the caret: open while `[[` is being typed on
	/// its line, suggesting the titles that fit what was typed.
	/// </summary>
	private void Complete()
	{
		if (LinkTargets is null || !Source.IsFocused || mode == MarkdownEditorMode.Preview)
		{
			completion.IsOpen = false;
			return;
		}

		var text = Text;
		var caret = Math.Clamp(Source.CaretIndex, 0, text.Length);
		var (selectionStart, selectionEnd) = Selection();
		var lineStart = caret == 0 ? 0 : text.LastIndexOf('\n', caret - 1) + 1;
		// The completion opens only when "[[" appears on the caret's own line before the caret,
		// and the last such pair counts.
		var open = text[lineStart..caret].LastIndexOf("[[", StringComparison.Ordinal);
		var start = lineStart + open;

		// A brace put around a selection is someone naming what they
		// selected, not the start of a completion.
		if (selectionStart != selectionEnd || open < 0)
		{
			completion.IsOpen = false;
			return;
		}

		var typed = text[(start + 2)..caret];
		// A bracket between "[[" and the caret means the link is closed or nested, so nothing is
		// offered.
		if (typed.Contains(']') || typed.Contains('['))
		{
			completion.IsOpen = false;
			return;
		}

		var words = typed.Trim();
		// With nothing typed, every title matches. Titles starting with the typed words come
		// first, then the rest, each group ordered alphabetically without case, at most 12.
		var offered = LinkTargets
			.Where(t => t.Contains(words, StringComparison.OrdinalIgnoreCase))
			.OrderBy(t => t.StartsWith(words, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
			.ThenBy(t => t, StringComparer.OrdinalIgnoreCase)
			.Take(12)
			.ToList();

		// The completion also hides when the only offer is exactly what was typed and "]]" already
		// follows, because the link is complete.
		if (offered.Count == 0 || (offered.Count == 1 && offered[0] == typed &&
		                           text.AsSpan(caret).StartsWith("]]")))
		{
			completion.IsOpen = false;
			return;
		}

		completionStart = start + 2;
		var keep = completionList.SelectedItem as string;
		completionList.ItemsSource = offered;
		// The highlighted title stays highlighted while the list refreshes. If it has dropped out,
		// IndexOf gives -1, so the first entry is highlighted.
		completionList.SelectedIndex = Math.Max(0, keep is null ? 0 : offered.IndexOf(keep));
		// The popup is anchored under the "[[" itself. Without layout bounds it keeps its previous
		// rectangle.
		if (CharBounds(start) is { } bounds)
			completion.PlacementRect = bounds;
		completion.IsOpen = true;
	}

	private void MoveCompletion(int by)
	{
		var count = completionList.ItemCount;
		if (count == 0) return;
		// Moving wraps: Up on the first entry goes to the last.
		completionList.SelectedIndex = (completionList.SelectedIndex + by + count) % count;
		if (completionList.SelectedItem is { } chosen) completionList.ScrollIntoView(chosen);
	}

	/// <summary>
	/// Replaces the partial title with the chosen one and rests the caret
	/// after the closing `]]` - skipping a pair that is already there, so
	/// accepting with Tab over `Target]]` does not leave `]]` twice.
	/// </summary>
	private void AcceptCompletion()
	{
		completion.IsOpen = false;
		if (completionList.SelectedItem is not string title || completionStart < 0) return;

		var text = Text;
		// The caret is clamped to no earlier than completionStart, so the replaced range is never
		// inverted.
		var caret = Math.Clamp(Source.CaretIndex, completionStart, text.Length);
		var closed = text.AsSpan(caret).StartsWith("]]");
		// "[[Pro" with "Project" chosen becomes "[[Project]]" with the caret after "]]". If "]]"
		// already follows, only "Pro" is replaced, and the caret lands after the existing pair.
		Replace(completionStart, caret, title + (closed ? "" : "]]"), completionStart + title.Length + 2);
		completion.IsOpen = false;
	}

	/// <summary>The titles the completion is showing, in order; for the persona.</summary>
	internal IReadOnlyList<string> Offered => completion.IsOpen && completionList.ItemsSource is IEnumerable<string> offered
		? offered.ToList() : Array.Empty<string>();

	/// <summary>
	/// Opens the completion for the text at the caret; for the persona,
	/// which answers what the user sees.
	/// </summary>
	internal void OfferCompletions() => Complete();

	/// <summary>Takes the highlighted title, exactly as Enter or a click would; for the persona.</summary>
	internal void AcceptOffered() => AcceptCompletion();

	internal bool FindOpen => findBar.IsVisible;
	internal TextBox FindBox => find;
	internal TextBox ReplaceBox => replace;
	internal string FindStatus => findCount.Text ?? "";

	[System.Text.RegularExpressions.GeneratedRegex(@"\S+")]
	private static partial Regex WordPattern();

	/// <summary>
	/// Group 1 is the indentation, which Prefix keeps when it removes a marker.
	/// </summary>
	[System.Text.RegularExpressions.GeneratedRegex(@"^(\s*)(?:[-*+]|\d+[.)])\s+(?:\[[ xX]\]\s+)?")]
	private static partial Regex ListItem();

	[System.Text.RegularExpressions.GeneratedRegex(@"^(\s*)>\s?")]
	private static partial Regex QuoteLine();

	[System.Text.RegularExpressions.GeneratedRegex(@"^(#{1,6})\s+")]
	private static partial Regex HeadingLine();

	/// <summary>
	/// Matches a rule cell such as "---", ":--", "--:" or ":-:".
	/// </summary>
	[System.Text.RegularExpressions.GeneratedRegex(@"^:?-{1,}:?$")]
	private static partial Regex TableRule();

	/// <summary>
	/// Matches a whole string with no spaces, so a sentence that contains an address is not a URL.
	/// </summary>
	[System.Text.RegularExpressions.GeneratedRegex(@"^https?://\S+$")]
	private static partial Regex UrlPattern();

	[System.Text.RegularExpressions.GeneratedRegex(@"^(?<indent>\s*)(?:(?<quote>>)|(?<bullet>[-*+])|(?<number>\d+)(?<dot>[.)]))\s+(?<task>\[[ xX]\]\s+)?")]
	private static partial Regex Continuation();
}
