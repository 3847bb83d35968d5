using System.Diagnostics;
using System.Text;

namespace EvviLix.Client;

/// <summary>Records the screen, and the microphone when one is named, to an .mp4 with ffmpeg: x11grab on Linux
/// (the display in DISPLAY), gdigrab on Windows, avfoundation on macOS, DirectShow for the microphone. A pause ends
/// the current segment and a resume starts the next one; Stop joins the segments with ffmpeg's concat demuxer.</summary>
public sealed class ScreenRecorder(string ffmpeg, string? mic, string dir)
{
    readonly List<string> segments = [];
    // The finished segments' time, and the clock of the one recording now; pauses count towards neither.
    TimeSpan recorded;
    readonly Stopwatch clock = new();
    Process? current;
    StringBuilder? errors;

    public bool Paused { get; private set; }

    /// <summary>Time recorded so far, pauses left out.</summary>
    public TimeSpan Elapsed => recorded + clock.Elapsed;

    public async Task Start()
    {
        Directory.CreateDirectory(dir);
        await Begin();
    }

    public async Task Pause()
    {
        if (Paused || current is null) return;
        await End();
        Paused = true;
    }

    public async Task Resume()
    {
        if (!Paused) return;
        await Begin();
        Paused = false;
    }

    /// <summary>Ends the recording and returns the path of the finished .mp4 in the recording's folder.</summary>
    public async Task<string> Stop()
    {
        if (current is not null) await End();
        Paused = false;
        if (segments.Count == 0) throw new EvviLixException("invalid", "Nothing was recorded");
        var output = Path.Combine(dir, "recording.mp4");
        // One segment is already the recording; only a paused recording needs joining.
        if (segments.Count == 1)
        {
            File.Move(segments[0], output, true);
            return output;
        }
        // The concat demuxer reads a list of files; a quote inside a path is written as '\''.
        var list = Path.Combine(dir, "segments.txt");
        await File.WriteAllLinesAsync(list, segments.Select(s => "file '" + s.Replace("'", "'\\''") + "'"));
        var (code, _, err) = await Tool.Run(ffmpeg,
            ["-hide_banner", "-loglevel", "error", "-y", "-f", "concat", "-safe", "0", "-i", list, "-c", "copy", output],
            TimeSpan.FromMinutes(10));
        if (code != 0) throw new EvviLixException("internal", "ffmpeg could not join the recording: " + LastLine(err));
        foreach (var s in segments) File.Delete(s);
        File.Delete(list);
        return output;
    }

    /// <summary>The capture arguments for this platform, then one encoding shared by every segment, so the
    /// segments can be joined without re-encoding.</summary>
    List<string> Arguments(string file)
    {
        List<string> args = ["-hide_banner", "-loglevel", "error", "-y"];
        if (OperatingSystem.IsWindows())
        {
            args.AddRange(["-f", "gdigrab", "-framerate", "15", "-i", "desktop"]);
            if (mic is not null) args.AddRange(["-f", "dshow", "-i", "audio=" + mic]);
        }
        else if (OperatingSystem.IsMacOS())
            // avfoundation takes "video:audio"; "none" records no sound.
            args.AddRange(["-f", "avfoundation", "-capture_cursor", "1", "-framerate", "15", "-i", "Capture screen 0:" + (mic ?? "none")]);
        else
        {
            var display = Environment.GetEnvironmentVariable("DISPLAY");
            args.AddRange(["-f", "x11grab", "-framerate", "15", "-i", string.IsNullOrEmpty(display) ? ":0" : display]);
        }
        // H.264 in yuv420p needs even dimensions, hence the scale to the nearest even size.
        args.AddRange(["-vf", "scale=trunc(iw/2)*2:trunc(ih/2)*2", "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p"]);
        if (mic is not null) args.AddRange(["-c:a", "aac", "-b:a", "128k"]);
        args.Add(file);
        return args;
    }

    async Task Begin()
    {
        var file = Path.Combine(dir, $"segment-{segments.Count + 1:D3}.mp4");
        var psi = new ProcessStartInfo(ffmpeg)
        {
            RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (var a in Arguments(file)) psi.ArgumentList.Add(a);
        var p = Process.Start(psi) ?? throw new EvviLixException("unreachable", "Cannot run " + ffmpeg);
        clock.Restart();
        var err = new StringBuilder();
        // Both pipes are drained so a chatty ffmpeg never stalls; only the tail of stderr is kept.
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (err)
            {
                err.AppendLine(e.Data);
                if (err.Length > 8000) err.Remove(0, err.Length - 4000);
            }
        };
        p.OutputDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        p.BeginOutputReadLine();
        // An ffmpeg that cannot open the screen or the microphone exits at once; one still running a moment
        // later is recording.
        await Task.WhenAny(p.WaitForExitAsync(), Task.Delay(TimeSpan.FromSeconds(1.5)));
        if (p.HasExited)
        {
            // Waiting again lets the last stderr lines arrive before they are read.
            await p.WaitForExitAsync();
            string text;
            lock (err) text = err.ToString();
            p.Dispose();
            clock.Reset();
            throw new EvviLixException("internal", "ffmpeg could not record the screen: " + LastLine(text));
        }
        current = p;
        errors = err;
        segments.Add(file);
    }

    /// <summary>Ends the current segment the way ffmpeg ends cleanly: "q" on its standard input, so it writes
    /// the file's index. One that does not finish in time is killed, and a segment left unplayable is dropped.</summary>
    async Task End()
    {
        var p = current!;
        current = null;
        recorded += clock.Elapsed;
        clock.Reset();
        try
        {
            await p.StandardInput.WriteAsync('q');
            await p.StandardInput.FlushAsync();
            p.StandardInput.Close();
        }
        catch (IOException) { } // it has already gone
        using (var limit = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
        {
            try { await p.WaitForExitAsync(limit.Token); }
            catch (OperationCanceledException)
            {
                try { p.Kill(true); } catch (InvalidOperationException) { }
                await p.WaitForExitAsync();
            }
        }
        var code = p.ExitCode;
        p.Dispose();
        var file = segments[^1];
        if (code != 0 || !File.Exists(file) || new FileInfo(file).Length == 0)
        {
            segments.RemoveAt(segments.Count - 1);
            if (File.Exists(file)) File.Delete(file);
            string text;
            lock (errors!) text = errors.ToString();
            // The earlier segments are kept; only a recording with nothing at all fails.
            if (segments.Count == 0)
                throw new EvviLixException("internal", "ffmpeg did not finish the recording: " + LastLine(text));
        }
    }

    static string LastLine(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "no message";
}
