/*
 * Tests that drive AudioRecorder against the stub devices, which the environment variables point
 * at WAV files. Those files are generated into a fresh temporary folder that is deleted
 * afterwards. xUnit builds a new instance for each test, so each test gets its own folder and
 * files.
 */
using System.Text.Json;
using NAudio.Wave;
using Vitale.Windows;
using Xunit;

namespace Vitale.Tests;

public sealed class AudioRecorderTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public AudioRecorderTests()
    {
        // The two sources differ in rate and channel count, so a track written from the wrong
        // source fails the format check.
        Environment.SetEnvironmentVariable("STUB_RENDER_WAV", MakeWav("render.wav", new(44100, 16, 2)));
        Environment.SetEnvironmentVariable("STUB_CAPTURE_WAV", MakeWav("capture.wav", new(16000, 16, 1)));
    }

    public void Dispose() => Directory.Delete(folder, true);

    private string MakeWav(string name, WaveFormat format)
    {
        var path = Path.Combine(folder, name);
        using var writer = new WaveFileWriter(path, format);
        // This writes five seconds of a repeating 0–255 byte ramp. For the render file that is
        // 44100 × 2 × 2 × 5 = 882000 bytes; for the capture file, 16000 × 2 × 5 = 160000 bytes.
        var audio = Enumerable.Range(0, format.AverageBytesPerSecond * 5).Select(i => (byte)i).ToArray();
        writer.Write(audio, 0, audio.Length);
        return path;
    }

    [Fact]
    public async Task RecordsEachSourceToItsOwnTrack()
    {
        // Leaving this block disposes the recorder, which is the only stop this test issues.
        await using (var recorder = new AudioRecorder())
        {
            await recorder.StartAsync(folder);
            await Task.Delay(1500);
        }
        foreach (var (track, source) in new[] { ("system", "render.wav"), ("microphone", "capture.wav") })
        {
            using var expected = new WaveFileReader(Path.Combine(folder, source));
            using var actual = new WaveFileReader(Path.Combine(folder, track + "-000.wav"));
            Assert.Equal(expected.WaveFormat, actual.WaveFormat);
            // About 1.5 seconds of recording, with a window wide enough to absorb the stub's 100
            // ms pacing and startup delay.
            Assert.InRange(actual.TotalTime.TotalSeconds, 1, 2);
            var audio = new byte[actual.Length];
            // Sized to the recording, so only the source's opening stretch is read and must match
            // byte for byte.
            var head = new byte[actual.Length];
            actual.Read(audio, 0, audio.Length);
            expected.Read(head, 0, head.Length);
            Assert.Equal(head, audio);
            var timing = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, track + "-000-timing.json")));
            Assert.InRange(timing.RootElement.GetProperty("StartSeconds").GetDouble(), 0, 0.5);
        }
    }

    [Fact]
    public async Task StartFailsWithoutADeviceOrWhileRecording()
    {
        var microphone = Environment.GetEnvironmentVariable("STUB_CAPTURE_WAV");
        // Without this variable, the stub's default microphone lookup throws.
        Environment.SetEnvironmentVariable("STUB_CAPTURE_WAV", null);
        await using var recorder = new AudioRecorder();
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => recorder.StartAsync(folder));
        Assert.StartsWith("Could not start Windows audio capture.", missing.Message);
        // Restored so the second start finds a microphone.
        Environment.SetEnvironmentVariable("STUB_CAPTURE_WAV", microphone);
        await recorder.StartAsync(folder);
        var active = await Assert.ThrowsAsync<InvalidOperationException>(() => recorder.StartAsync(folder));
        Assert.Equal("A recording is already active.", active.Message);
    }

    [Fact]
    public async Task ReportsFailedWhenTheFolderIsGone()
    {
        var failed = new TaskCompletionSource<string>();
        await using var recorder = new AudioRecorder();
        // TrySetResult tolerates Failed being raised more than once.
        recorder.Failed += message => failed.TrySetResult(message);
        var gone = Directory.CreateDirectory(Path.Combine(folder, "gone")).FullName;
        await recorder.StartAsync(gone);
        // A non-recursive delete throws if the folder holds anything, so this requires StartAsync
        // to return before any file exists in it.
        Directory.Delete(gone);
        // The delay acts as a five-second timeout; failed.Task must complete first.
        Assert.Same(failed.Task, await Task.WhenAny(failed.Task, Task.Delay(5000)));
        Assert.StartsWith("Audio could not be saved.", await failed.Task);
    }
}
