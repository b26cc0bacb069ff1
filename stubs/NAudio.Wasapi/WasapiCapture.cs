// Stand-in for NAudio.Wasapi off Windows, where no Windows audio endpoint exists: the default playback device
// plays the WAV file named by STUB_RENDER_WAV, the default microphone the one named by STUB_CAPTURE_WAV.
using System.Diagnostics;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture }

public enum Role { Console, Multimedia, Communications }

public sealed class MMDevice
{
    internal MMDevice(string path) => Path = path;

    internal string Path { get; }
}

public sealed class MMDeviceEnumerator : IDisposable
{
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
    {
        var path = Environment.GetEnvironmentVariable(dataFlow == DataFlow.Render ? "STUB_RENDER_WAV" : "STUB_CAPTURE_WAV");
        return string.IsNullOrEmpty(path) ? throw new InvalidOperationException($"No default {dataFlow} device.") : new(path);
    }

    /// <summary>
    /// This does nothing here, whereas NAudio's enumerator releases its underlying COM object on
    /// dispose.
    /// </summary>
    public void Dispose() { }
}

public class WasapiCapture(MMDevice device) : IDisposable
{
    private readonly WaveFileReader reader = new(device.Path);
    private Thread? thread;
    private volatile bool stopping;
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;
    public WaveFormat WaveFormat => reader.WaveFormat;

    /// <summary>
    /// Calling this while running starts a second reader thread here, whereas NAudio throws
    /// InvalidOperationException when a previous recording is still in progress.
    /// </summary>
    public void StartRecording()
    {
        thread = new(Play) { IsBackground = true };
        thread.Start();
    }

    private void Play()
    {
        Exception? error = null;
        var clock = Stopwatch.StartNew();
        long sent = 0;
        try
        {
            while (!stopping)
            {
                Thread.Sleep(100);
                long due = (long)(clock.Elapsed.TotalSeconds * WaveFormat.AverageBytesPerSecond);
                due -= due % WaveFormat.BlockAlign;
                var buffer = new byte[due - sent];
                int read = reader.Read(buffer, 0, buffer.Length);
                sent = due;
                if (read > 0) DataAvailable?.Invoke(this, new(buffer, read));
            }
        }
        catch (Exception e) { error = e; }
        RecordingStopped?.Invoke(this, new(error));
    }

    public void StopRecording() => stopping = true;

    public void Dispose()
    {
        stopping = true;
        thread?.Join();
        reader.Dispose();
    }
}
