using System.Text.RegularExpressions;

namespace EvviLix.Client;

/// <summary>Locating ffmpeg and probing its capabilities, so every caller finds the same binary the same way.</summary>
public static class Ffmpeg
{
    /// <summary>The call to action shown when ffmpeg is neither on PATH nor in any known install location.</summary>
    public const string MissingMessage =
        "Screen recording needs ffmpeg. Install it (Windows: winget install Gyan.FFmpeg) or set EVVILIX_FFMPEG to the path of ffmpeg.exe, then try again.";

    /// <summary>The known/fixed locations we ship guidance for — EVVILIX_FFMPEG, winget's shim dir, chocolatey, scoop,
    /// the classic ffmpeg drop, homebrew, the Linux bins — then the winget package dir and the saved path.</summary>
    public static string? Locate() => Tool.Locate("ffmpeg",
        Brand.Env("EVVILIX_FFMPEG"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links"),
        "C:\\ProgramData\\chocolatey\\bin",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "scoop", "shims"),
        "C:\\ffmpeg\\bin", "C:\\Program Files\\ffmpeg\\bin",
        "/opt/homebrew/bin", "/usr/local/bin", "/usr/bin") ?? WingetPackage() ?? Tool.OnSavedPath("ffmpeg");

    /// <summary>winget put it under a versioned package dir (<c>Gyan.FFmpeg_&lt;ver&gt;_…\..\ffmpeg.exe</c>) — the dir
    /// name carries the version, so we walk the Packages folder instead of hard-coding one; the directories are
    /// tried in descending name order.</summary>
    private static string? WingetPackage()
    {
        if (!OperatingSystem.IsWindows()) return null;
        var packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Packages");
        // Any IO failure yields null, so Locate falls back to the saved path.
        try
        {
            if (!Directory.Exists(packages)) return null;
            foreach (var dir in Directory.EnumerateDirectories(packages, "*FFmpeg*").OrderDescending())
                if (Directory.EnumerateFiles(dir, "ffmpeg.exe", SearchOption.AllDirectories).FirstOrDefault() is { } exe) return exe;
            return null;
        }
        catch { return null; }
    }

    /// <summary>The audio input ffmpeg uses: the user's configured mic (<c>EVVILIX_MIC</c>) if set, else the first
    /// DirectShow audio device that ffmpeg lists.</summary>
    public static async Task<string?> Microphone(string ffmpeg)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var configured = Brand.Env("EVVILIX_MIC");
        // An empty value counts as unset.
        if (configured is { Length: > 0 }) return configured;
        // The exit code is ignored, since the device listing is the only thing used.
        var (_, _, listing) = await Tool.Run(ffmpeg, ["-hide_banner", "-list_devices", "true", "-f", "dshow", "-i", "dummy"], TimeSpan.FromSeconds(15));
        return ParseDshowAudio(listing).FirstOrDefault();
    }

    /// <summary>DirectShow audio device names from <c>ffmpeg -list_devices</c> output (modern builds tag each one
    /// <c>(audio)</c>; older ones list them under a bare section header), skipping the alternative-name lines.</summary>
    public static List<string> ParseDshowAudio(string listing)
    {
        var audio = new List<string>();
        var inAudioSection = false;
        // A trailing '\r' left by the split does not matter, because the match stops at the
        // closing quote.
        foreach (var line in listing.Split('\n'))
        {
            if (line.Contains("DirectShow audio devices")) { inAudioSection = true; continue; }
            if (line.Contains("DirectShow video devices")) { inAudioSection = false; continue; }
            // Alternative-name lines also carry a quoted string and would otherwise add the same
            // device twice.
            if (line.Contains("Alternative name")) continue;
            // Captures the quoted device name in group 1 and an optional type tag in group 3,
            // which stays empty when a line has no tag.
            var m = Regex.Match(line, "\"([^\"]+)\"\\s*(\\((audio|video|none)\\))?");
            if (!m.Success) continue;
            var tag = m.Groups[3].Value;
            // A tag decides on its own; untagged names count only while inside the audio section.
            if (tag == "audio" || (tag.Length == 0 && inAudioSection)) audio.Add(m.Groups[1].Value);
        }
        return audio;
    }

    /// <summary>True when this ffmpeg was compiled with the named filter (e.g. <c>drawtext</c>); not every build carries it.</summary>
    public static async Task<bool> HasFilter(string ffmpeg, string name)
    {
        var (_, listing, _) = await Tool.Run(ffmpeg, ["-hide_banner", "-filters"], TimeSpan.FromSeconds(15));
        // The trailing \s stops prefix matches, so asking for "scale" does not match a
        // "scale_cuda" line.
        return Regex.IsMatch(listing, @"^\s*\S*\s+" + Regex.Escape(name) + @"\s", RegexOptions.Multiline);
    }
}
