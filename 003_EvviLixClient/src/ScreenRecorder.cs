namespace EvviLix.Client;

/// <summary>FIRST FORM: records the screen with ffmpeg. To be written.</summary>
public sealed class ScreenRecorder
{
    public ScreenRecorder(string ffmpeg, string? mic, string dir) { }
    public bool Paused { get; private set; }
    public TimeSpan Elapsed { get; private set; }
    public Task Start() => throw new NotImplementedException();
    public Task Pause() => throw new NotImplementedException();
    public Task Resume() => throw new NotImplementedException();
    public Task<string> Stop() => throw new NotImplementedException();
}
