/*
 * Shows startup progress by polling the view model's startup steps every 200 ms and rebuilding the
 * whole step list on each tick. The window cancels any close until done is set. That happens
 * through the Close button, or automatically once startup completes with steps and no failure. On
 * a failure, or on completion with no steps, polling stops and the Close button appears, so the
 * result stays on screen.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using EvviLix.UI.Shell;

namespace EvviLix.UI.Views;

/// <summary>
/// The small progress window shown while the workbench starts. It lists the view model's startup steps.
/// </summary>
public sealed class StartupWindow : Window
{
    private readonly ShellViewModel vm;
    private readonly ProgressBar bar;
    private readonly TextBlock now;
    private readonly StackPanel list;
    private readonly Button close;
    private readonly DispatcherTimer timer;
    /// <summary>
    /// Gates the Closing handler: until this is true, every close attempt is cancelled, including
    /// the title-bar close button.
    /// </summary>
    private bool done;

    public StartupWindow(ShellViewModel vm, string server)
    {
        this.vm = vm;
        Title = "Starting EvviLix";
        Width = 500;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (IBrush)Application.Current!.FindResource("WinBg")!;

        // Maximum 1 is only a starting value; Update resets it to the step count.
        bar = new ProgressBar { Height = 6, Minimum = 0, Maximum = 1 };
        now = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
        list = new StackPanel { Spacing = 6 };
        close = new Button { Content = "Close", Classes = { "btn", "def" }, MinWidth = 80, IsVisible = false, HorizontalAlignment = HorizontalAlignment.Right };
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };

        Content = new StackPanel
        {
            Margin = new Thickness(18, 16),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = $"Opening the workbench for {server}", FontSize = 15, FontWeight = FontWeight.SemiBold },
                bar,
                now,
                new Border { BorderBrush = (IBrush)Application.Current!.FindResource("Line")!, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 10, 0, 0), Child = list },
                close,
            }
        };

        close.Click += (_, _) =>
        {
            // Set before Close so the Closing handler lets this close through.
            done = true;
            Close();
        };
        Closing += (_, e) =>
        {
            if (!done)
            {
                e.Cancel = true;
            }
        };
        timer.Tick += (_, _) => Update();
        Opened += (_, _) =>
        {
            // The first Update runs on open, so the window doesn't wait a full 200 ms tick before
            // showing anything.
            Update();
            timer.Start();
        };
        Closed += (_, _) => timer.Stop();
    }

    private void Update()
    {
        // Takes one snapshot so that the counts, the headline and the rows all come from the same
        // enumeration.
        var steps = vm.StartupSteps.ToList();
        var finished = steps.Count(s => s.Finished);
        // Keeps the range at least 1 when there are no steps yet.
        bar.Maximum = Math.Max(1, steps.Count);
        // A running step counts as half done: 2 finished of 4 with one running gives 2.5 of 4.
        bar.Value = finished + (steps.Any(s => s.State == "running") ? 0.5 : 0);

        var running = steps.FirstOrDefault(s => s.State == "running");
        var failed = steps.FirstOrDefault(s => s.State == "failed");
        // Priority is failed, then running, then complete, then connecting; only the first failed
        // or running step is named.
        now.Text = failed != null ? "Could not finish: " + failed.Title.ToLowerInvariant() + "."
            : running != null ? running.Title + "… " + Seconds(running.Elapsed)
            : vm.StartupComplete ? "Ready"
            : "Connecting…";
        now.Foreground = failed != null ? Native.Error : Native.Ink;

        list.Children.Clear();
        foreach (var s in steps)
        {
            var row = new DockPanel();
            var glyph = new TextBlock { Text = s.Glyph, Foreground = s.Brush, Width = 20, FontWeight = FontWeight.Bold };
            DockPanel.SetDock(glyph, Dock.Left);
            row.Children.Add(glyph);
            // Only steps that have started get an elapsed time; waiting steps show none.
            if (s.State is "done" or "running" or "failed")
            {
                var time = new TextBlock { Text = Seconds(s.Elapsed), Foreground = Native.Dim, FontSize = 11, Margin = new Thickness(8, 0, 0, 0) };
                DockPanel.SetDock(time, Dock.Right);
                row.Children.Add(time);
            }

            var labels = new StackPanel();
            labels.Children.Add(new TextBlock { Text = s.Title, TextWrapping = TextWrapping.Wrap, Foreground = s.State == "waiting" ? Native.Dim : Native.Ink, FontWeight = s.State == "running" ? FontWeight.SemiBold : FontWeight.Normal });
            if (s.Detail.Length > 0)
            {
                labels.Children.Add(new TextBlock { Text = s.Detail, TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = s.State == "failed" ? Native.Error : Native.Dim });
            }

            // Labels are added last so they take the space left between the glyph and the time.
            row.Children.Add(labels);
            list.Children.Add(row);
        }

        // Leave a failure on screen so it can be read; close a connection that went through.
        if (!vm.StartupComplete)
        {
            return;
        }

        // Completing with no steps is treated like a failure: the window stays open for the user
        // to close.
        if (failed != null || steps.Count == 0)
        {
            close.IsVisible = true;
            timer.Stop();
        }
        else
        {
            done = true;
            Close();
        }
    }

    /// <summary>
    /// Under 10 s one decimal is shown, so 3.24 gives "3.2 s". From 10 s on, the value is
    /// truncated, so 12.8 gives "12 s".
    /// </summary>
    private static string Seconds(TimeSpan t) => t.TotalSeconds < 10 ? $"{t.TotalSeconds:0.0} s" : $"{(int)t.TotalSeconds} s";
}
