using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using Avalonia.Headless.XUnit;
using EvviLix.Client;
using EvviLix.UI.Shell;

namespace EvviLix.Tests;

/// <summary>Screen recording of an issue (ffmpeg's x11grab on an Xvfb display of the test's own) and local
/// transcription through whisper.cpp's command line (stubs/whisper/whisper-cli, recognising with pocketsphinx).
/// Needs Debian's ffmpeg, xvfb, espeak-ng, pocketsphinx and pocketsphinx-en-us. The class runs after the others, on
/// its own, so the suite's servers, agents and builds do not hold up ffmpeg while it records.</summary>
[Collection(nameof(MediaTests))]
public class MediaTests : IClassFixture<MediaTests.Screen>
{
    [CollectionDefinition(nameof(MediaTests), DisableParallelization = true)]
    public sealed class Alone;

    /// <summary>An Xvfb display for the recordings, and the transcriber stand-in set up as whisper.cpp.</summary>
    public sealed class Screen : IDisposable
    {
        readonly Process xvfb;

        public Screen()
        {
            var n = Enumerable.Range(140, 60).First(i => !File.Exists($"/tmp/.X{i}-lock") && !File.Exists($"/tmp/.X11-unix/X{i}"));
            xvfb = Process.Start(new ProcessStartInfo("Xvfb", [$":{n}", "-screen", "0", "640x480x24", "-nolisten", "tcp"]) { RedirectStandardError = true })!;
            for (var i = 0; i < 100 && !File.Exists($"/tmp/.X11-unix/X{n}"); i++) Thread.Sleep(50);
            Environment.SetEnvironmentVariable("DISPLAY", $":{n}");
            Environment.SetEnvironmentVariable("EVVILIX_WHISPER_CPP", Whisper);
            Environment.SetEnvironmentVariable("EVVILIX_WHISPER_MODEL", Path.Combine(Whisper, "ggml-pocketsphinx-en-us.bin"));
        }

        public void Dispose() => xvfb.Kill();
    }

    static string Whisper => Path.GetFullPath(Path.Combine(Here(), "..", "..", "..", "stubs", "whisper"));
    static string Here([CallerFilePath] string path = "") => path;
    static string Ffmpeg => EvviLix.Client.Ffmpeg.Locate()!;

    [AvaloniaFact]
    public async Task RecordingAnIssueAttachesAPlayableVideo()
    {
        using var s = new StandIn();
        var (server, hello) = await s.SignIn();
        var item = await server.ItemCreate(new ItemEdit { Kind = "bug", Title = "Crash on save", Body = "Steps: save twice." });
        var vm = new ShellViewModel(server, hello);
        await vm.OpenCaseCommand.ExecuteAsync(new ItemRowVm(item));
        await vm.StartRecordingCommand.ExecuteAsync(null);
        Assert.True(vm.Recording, vm.StatusText);
        await Task.Delay(1500);
        await vm.PauseRecordingCommand.ExecuteAsync(null);
        Assert.Equal("Resume", vm.RecordPauseText);
        await vm.PauseRecordingCommand.ExecuteAsync(null);
        await Task.Delay(1500);
        await vm.ToggleRecordingCommand.ExecuteAsync(null);
        Assert.False(vm.Recording);

        var it = (await server.Case(item.Number)).Item;
        var att = Assert.Single(it.Attachments ?? []);
        Assert.Matches(@"^recording-\d{8}-\d{6}\.mp4$", att.Name);
        Assert.Equal("video/mp4", att.Type);
        Assert.True(it.Body.Contains($"](attachment:{att.Id})"), vm.StatusText);
        Assert.StartsWith("Steps: save twice.\n\n### Recording (", it.Body);
        var video = Path.Combine(Directory.CreateTempSubdirectory("evvilix-att").FullName, att.Name);
        await File.WriteAllBytesAsync(video, await server.ItemAttachmentBytes(item.Number, att.Id));
        Assert.True(await Seconds(video) > 1);
    }

    [Fact]
    public async Task SpeechIsTranscribedLocally()
    {
        var dir = Directory.CreateTempSubdirectory("evvilix-speech").FullName;
        var wav = Path.Combine(dir, "speech.wav");
        Process.Start("espeak-ng", ["-v", "en-us+m3", "-s", "120", "-w", wav, "hello world"]).WaitForExit();
        var transcriber = await Transcribers.Find(Ffmpeg);
        Assert.Equal("whisper.cpp", transcriber!.Name);
        // pocketsphinx hears espeak-ng's "hello world" as that or near it ("the art world" after some resampling).
        Assert.Contains("world", await transcriber.Transcribe(wav));
    }

    [Fact]
    public async Task APausedRecordingIsJoinedWithoutThePause()
    {
        var dir = Directory.CreateTempSubdirectory("evvilix-rec").FullName;
        var recorder = new ScreenRecorder(Ffmpeg, null, dir);
        await recorder.Start();
        await Task.Delay(4000);
        await recorder.Pause();
        var paused = recorder.Elapsed;
        await Task.Delay(12000);
        Assert.Equal(paused, recorder.Elapsed);
        await recorder.Resume();
        await Task.Delay(4000);
        var file = await recorder.Stop();
        Assert.Equal([file], Directory.GetFiles(dir));
        // Two parts of about 5.5 s each (1.5 s of the start check, then the wait); the pause is not counted.
        var recorded = recorder.Elapsed.TotalSeconds;
        Assert.InRange(recorded, 10.5, 12.5);
        // The file holds both parts and not the pause. An ffmpeg held up on a busy machine when "q" reaches it
        // grabs one more frame when it runs again, so the file runs on by as long as it was held at each of the
        // two stops: 6 s over is let pass, still 6 s short of a file that holds the 12 s pause. An ffmpeg slow to
        // start makes the file short by as much: 3.5 s under is let pass, 2 s short of one part alone.
        Assert.InRange(await Seconds(file), recorded - 3.5, recorded + 6);
    }

    [Fact]
    public async Task TranscribersAreChosenInOrder()
    {
        // A registered probe comes first; this one answers only for its own ffmpeg path.
        var mine = new Fake();
        Transcribers.Register(f => Task.FromResult<ITranscriber?>(f == "/nowhere/ffmpeg" ? mine : null));
        Assert.Same(mine, await Transcribers.Find("/nowhere/ffmpeg"));
        Assert.Equal("whisper.cpp", (await Transcribers.Find(Ffmpeg))!.Name);
        // whisper.cpp reads the WAV that ffmpeg makes: without ffmpeg there is no transcriber here.
        Assert.Null(await Transcribers.Find(null));
    }

    sealed class Fake : ITranscriber
    {
        public string Name => "fake";
        public Task<string> Transcribe(string media, CancellationToken ct = default) => Task.FromResult("");
    }

    static async Task<double> Seconds(string media)
    {
        var (code, output, _) = await Tool.Run("ffprobe", ["-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", media], TimeSpan.FromSeconds(30));
        Assert.Equal(0, code);
        return double.Parse(output.Trim(), CultureInfo.InvariantCulture);
    }
}
