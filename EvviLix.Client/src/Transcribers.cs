/*
 * Picks a local speech-to-text backend and runs it on a media file. Find asks registered probes
 * first, then tries whisper.cpp (needs both ffmpeg and a ggml model), then the Python whisper
 * command, and last ffmpeg's own whisper filter; it returns null when none fits. Each transcriber
 * makes a fresh scratch directory per call, runs an external tool, reads back the text file it
 * wrote, and passes that through Clean. A nonzero exit or a missing output file becomes an
 * InvalidOperationException carrying the last non-blank stderr line.
 */
using System.Text.RegularExpressions;

namespace EvviLix.Client;

// ---------------- speech to text ----------------

/// <summary>Finds a local speech-to-text tool and turns recorded media into text.</summary>
public static class Transcribers
{
    public const string MissingMessage = "Transcription skipped: no local speech-to-text found. Install whisper.cpp (whisper-cli) or openai-whisper (pip install openai-whisper), or set EVVILIX_WHISPER_MODEL for ffmpeg's whisper filter.";

    /// <summary>
    /// Process-wide, and asked in registration order; the first probe to return a non-null
    /// transcriber ends the search.
    /// </summary>
    private static readonly List<Func<string?, Task<ITranscriber?>>> extra = new();

    /// <summary>Adds a probe that is asked before the built-in tools.</summary>
    public static void Register(Func<string?, Task<ITranscriber?>> probe)
    {
        extra.Add(probe);
    }

    public static async Task<ITranscriber?> Find(string? ffmpeg)
    {
        foreach (var probe in extra)
        {
            var found = await probe(ffmpeg);
            if (found != null) return found;
        }
        var model = Model();
        // whisper.cpp only reads WAV here, so it needs ffmpeg for the conversion as well as a
        // model file.
        if (ffmpeg != null && model != null)
        {
            var cli = WhisperCli();
            if (cli != null) return new WhisperCpp(cli, model, ffmpeg);
        }
        // The Python tool takes the media directly and fetches its own model, so it needs neither
        // ffmpeg nor a located model.
        var python = Tool.Locate("whisper", []);
        if (python != null) return new WhisperPython(python);
        // The filter check runs last because it launches ffmpeg, unlike the cheaper lookups above.
        if (ffmpeg != null && model != null && await Ffmpeg.HasFilter(ffmpeg, "whisper"))
            return new FfmpegWhisper(ffmpeg, model);
        return null;
    }

    /// <summary>The model file to use: the one named in the environment, else the
    /// smallest ggml model in the usual places.</summary>
    public static string? Model()
    {
        var named = Brand.Env("EVVILIX_WHISPER_MODEL");
        // An unset, empty or nonexistent named path falls through to the directory search rather
        // than failing.
        if (named != null && named.Length > 0 && File.Exists(named)) return named;
        var home = Brand.UserHome;
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var dir in new[]
                 {
                     Path.Combine(Brand.LocalData, "whisper"),
                     Path.Combine(home, "whisper"),
                     Path.Combine(local, "whisper.cpp", "models"),
                     Path.Combine(local, "Programs", "whisper.cpp", "models"),
                 })
        {
            if (!Directory.Exists(dir)) continue;
            // Ordered by byte size, so a 75 MB model wins over a 140 MB one. The first directory
            // in the list holding any match wins, even if a later directory has a smaller file.
            var smallest = Directory.GetFiles(dir, "ggml-*.bin").OrderBy(f => new FileInfo(f).Length).FirstOrDefault();
            if (smallest != null) return smallest;
        }
        return null;
    }

    public static string? WhisperCli()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "whisper.cpp");
        var found = Tool.Locate("whisper-cli", [Brand.Env("EVVILIX_WHISPER_CPP"), root, Path.Combine(root, "Release"), Path.Combine(root, "bin")]);
        if (found != null) return found;
        // If the listed places miss, the executable is searched for recursively under the install
        // root, using the platform's file name.
        if (!Directory.Exists(root)) return null;
        var exe = OperatingSystem.IsWindows() ? "whisper-cli.exe" : "whisper-cli";
        return Directory.EnumerateFiles(root, exe, SearchOption.AllDirectories).FirstOrDefault();
    }

    private static string Scratch()
    {
        // A GUID fragment of eight hex characters keeps concurrent transcriptions in separate
        // directories.
        var dir = Path.Combine(Path.GetTempPath(), "evvilix-transcribe-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Extracts the audio as 16 kHz mono PCM, which whisper.cpp expects.</summary>
    private static async Task<string> Wav(string ffmpeg, string media, string dir, CancellationToken ct)
    {
        var wav = Path.Combine(dir, "audio.wav");
        // -vn drops any video stream and -y overwrites an existing audio.wav. The run is allowed
        // up to ten minutes.
        var (code, _, err) = await Tool.Run(ffmpeg,
            ["-hide_banner", "-y", "-i", media, "-vn", "-ar", "16000", "-ac", "1", "-c:a", "pcm_s16le", wav],
            TimeSpan.FromMinutes(10), null, ct);
        // If stderr has no non-blank line, LastOrDefault yields null and the message is just the
        // prefix.
        if (code != 0)
            throw new InvalidOperationException("Could not extract the audio: " + err.Split('\n').LastOrDefault(l => l.Trim().Length > 0));
        return wav;
    }

    /// <summary>Drops empty lines and bracketed noise markers, and the phrases the
    /// models make up out of silence.</summary>
    private static string Clean(string text)
    {
        // Drops lines wholly wrapped in brackets or parentheses, such as "[BLANK_AUDIO]" or
        // "(music)". A line like "(yes) okay" stays, because the pattern must end at the closing
        // bracket.
        var lines = text.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !Regex.IsMatch(l, @"^[\[(][^\])]*[\])]$"))
            .ToList();
        var joined = string.Join("\n", lines).Trim();
        // Compared against the whole cleaned transcript in lower case. "Thank you." alone becomes
        // empty, but "Thank you. Bye." is kept.
        var phantoms = new[] { "you", "you.", "thank you.", "thank you", "thanks for watching!", "thanks for watching." };
        return phantoms.Contains(joined.ToLowerInvariant()) ? "" : joined;
    }

    private sealed class WhisperCpp : ITranscriber
    {
        private readonly string exe;
        private readonly string model;
        private readonly string ffmpeg;

        public WhisperCpp(string exe, string model, string ffmpeg)
        {
            this.exe = exe;
            this.model = model;
            this.ffmpeg = ffmpeg;
        }

        public string Name => "whisper.cpp";

        public async Task<string> Transcribe(string media, CancellationToken ct = default)
        {
            var dir = Scratch();
            var wav = await Wav(ffmpeg, media, dir, ct);
            // -nt omits timestamps, and -otxt with -of writes plain text to out.txt in the scratch
            // directory.
            var (code, _, err) = await Tool.Run(exe,
                ["-m", model, "-f", wav, "-nt", "-otxt", "-of", Path.Combine(dir, "out")],
                TimeSpan.FromMinutes(30), null, ct);
            var output = Path.Combine(dir, "out.txt");
            if (code != 0 || !File.Exists(output))
                throw new InvalidOperationException("whisper.cpp failed: " + err.Split('\n').LastOrDefault(l => l.Trim().Length > 0));
            return Clean(await File.ReadAllTextAsync(output, ct));
        }
    }

    private sealed class WhisperPython : ITranscriber
    {
        private readonly string exe;

        public WhisperPython(string exe)
        {
            this.exe = exe;
        }

        public string Name => "openai-whisper";

        public async Task<string> Transcribe(string media, CancellationToken ct = default)
        {
            var dir = Scratch();
            // Defaults to the "base" model size when the variable is unset.
            var size = Brand.Env("EVVILIX_WHISPER_SIZE") ?? "base";
            var (code, _, err) = await Tool.Run(exe,
                [media, "--model", size, "--output_format", "txt", "--output_dir", dir, "--fp16", "False"],
                TimeSpan.FromMinutes(60), null, ct);
            // The output file is named after the media file, so it is found by globbing for *.txt
            // rather than by a fixed name.
            var output = Directory.GetFiles(dir, "*.txt").FirstOrDefault();
            if (code != 0 || output == null)
                throw new InvalidOperationException("whisper failed: " + err.Split('\n').LastOrDefault(l => l.Trim().Length > 0));
            return Clean(await File.ReadAllTextAsync(output, ct));
        }
    }

    private sealed class FfmpegWhisper : ITranscriber
    {
        private readonly string ffmpeg;
        private readonly string model;

        public FfmpegWhisper(string ffmpeg, string model)
        {
            this.ffmpeg = ffmpeg;
            this.model = model;
        }

        public string Name => "ffmpeg whisper filter";

        public async Task<string> Transcribe(string media, CancellationToken ct = default)
        {
            var dir = Scratch();
            // destination is a relative name, and the result is read back from dir, the directory
            // handed to Tool.Run. "-f null -" discards the decoded audio, so only the transcript
            // file is kept.
            var filter = "whisper=model=" + EscapeFilterValue(model) + ":language=auto:queue=10:destination=out.txt:format=text";
            var (code, _, err) = await Tool.Run(ffmpeg,
                ["-hide_banner", "-i", media, "-vn", "-af", filter, "-f", "null", "-"],
                TimeSpan.FromMinutes(30), dir, ct);
            var output = Path.Combine(dir, "out.txt");
            if (code != 0 || !File.Exists(output))
                throw new InvalidOperationException("ffmpeg whisper failed: " + err.Split('\n').LastOrDefault(l => l.Trim().Length > 0));
            return Clean(await File.ReadAllTextAsync(output, ct));
        }

        /// <summary>Makes a path safe to stand as a value inside an ffmpeg filter graph.</summary>
        internal static string EscapeFilterValue(string p) =>
            p.Replace("\\", "/").Replace(":", "\\:").Replace("'", "\\'");
    }
}
