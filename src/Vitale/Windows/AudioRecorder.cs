/*
 * Records the system playback stream and the default communications microphone at once, each into
 * its own series of WAV segment files in one folder. Both tracks share one stopwatch, so their
 * timing files place them on a common timeline. Each Track writes the buffers that capture
 * delivers, fills gaps longer than 0.12 seconds with silence and rolls over to a new segment when
 * one is full. Errors during capture go to the Failed event. StopAsync waits for each capture to
 * stop before disposing it.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Vitale.Core;

namespace Vitale.Windows;

internal sealed class AudioRecorder : IAsyncDisposable
{
    private readonly List<Track> tracks = [];
    private readonly Stopwatch clock = new();
    public event Action<string>? Failed;
    public TimeSpan Elapsed => clock.Elapsed;

    public async Task StartAsync(string folder)
    {
        // A non-empty track list means a recording is running.
        if (tracks.Count > 0) throw new InvalidOperationException("A recording is already active.");
        // Restarting at zero makes every offset count from this start.
        clock.Restart();
        try
        {
            using var devices = new MMDeviceEnumerator();
            tracks.Add(new(new WasapiLoopbackCapture(devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)), "system", folder, clock, Report));
            tracks.Add(new(new WasapiCapture(devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)), "microphone", folder, clock, Report));
            foreach (var track in tracks) track.Start();
        }
        catch
        {
            // Stops and disposes any tracks already created; tracks that never started return at
            // once.
            await StopAsync();
            throw new InvalidOperationException("Could not start Windows audio capture. Check your default playback device and microphone, and allow desktop apps to use the microphone in Windows Privacy settings.");
        }
    }

    private void Report(string message) => Failed?.Invoke(message);

    public async Task StopAsync()
    {
        // Clearing the list before awaiting lets a second StopAsync find nothing and a new start
        // begin.
        var active = tracks.ToArray();
        tracks.Clear();
        try { await Task.WhenAll(active.Select(t => t.StopAsync())); }
        finally { clock.Stop(); foreach (var track in active) track.Dispose(); }
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private sealed class Track : IDisposable
    {
        private readonly WasapiCapture capture;
        private readonly string name;
        private readonly string folder;
        private readonly Stopwatch clock;
        private readonly Action<string> failed;
        private WaveFileWriter? writer;
        private readonly object gate = new();
        /// <summary>
        /// Continuations run asynchronously, so awaiting code does not run on the capture thread
        /// that sets the result.
        /// </summary>
        private readonly TaskCompletionSource stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// offset is the clock time in seconds of the first buffer; bytes counts everything
        /// written, silence included.
        /// </summary>
        private double offset;
        private long bytes, segmentBytes;
        private int segment;
        private bool started, ending, faulted;

        public Track(WasapiCapture capture, string name, string folder, Stopwatch clock, Action<string> failed)
        {
            this.capture = capture;
            this.name = name;
            this.folder = folder;
            this.clock = clock;
            this.failed = failed;
            capture.DataAvailable += Write;
            capture.RecordingStopped += (_, e) =>
            {
                lock (gate) { writer?.Dispose(); writer = null; }
                stopped.TrySetResult();
                if (!ending && e.Exception is not null)
                    failed("Windows audio stopped unexpectedly. The saved recording can be recovered. Check your connected audio devices before recording again.");
            };
        }

        public void Start()
        {
            capture.StartRecording();
            started = true;
        }

        private void Write(object? sender, WaveInEventArgs e)
        {
            if (faulted || e.BytesRecorded == 0) return;
            try
            {
                lock (gate)
                {
                    var format = capture.WaveFormat;
                    // Estimates when this buffer's first sample was captured. At 10.5 s elapsed
                    // with 0.1 s of audio, start is 10.4.
                    double start = Math.Max(0, clock.Elapsed.TotalSeconds - e.BytesRecorded / (double)format.AverageBytesPerSecond);
                    // Only the first buffer sets the offset.
                    if (writer is null && bytes == 0) offset = start;
                    if (clock.Elapsed.TotalHours >= 4) throw new InvalidOperationException("The recording reached the four-hour limit.");
                    // Distance between this buffer's start and the end of the audio written so
                    // far. With offset 1.0, 5 s written and start 6.3, gap is 0.3.
                    double gap = start - offset - bytes / (double)format.AverageBytesPerSecond;
                    if (gap > 0.12)
                    {
                        // A whole number of frames is taken, so the padding stays aligned to
                        // BlockAlign.
                        long zeros = (long)(gap * format.SampleRate) * format.BlockAlign;
                        var silence = new byte[format.BlockAlign * 4096];
                        while (zeros > 0) { int count = (int)Math.Min(silence.Length, zeros); WriteFrames(silence, 0, count); zeros -= count; }
                    }
                    WriteFrames(e.Buffer, 0, e.BytesRecorded);
                    writer?.Flush();
                }
            }
            catch
            {
                // Once set, later buffers are dropped.
                faulted = true;
                failed("Audio could not be saved. End the meeting, check available disk space, and recover the saved recording.");
            }
        }

        private void WriteFrames(byte[] buffer, int start, int count)
        {
            var format = capture.WaveFormat;
            // A segment holds at most 30 minutes of audio or 1,000,000,000 bytes, cut down to
            // whole frames.
            long maxBytes = Math.Min(format.AverageBytesPerSecond * 60L * 30, 1_000_000_000L);
            maxBytes -= maxBytes % format.BlockAlign;
            while (count > 0)
            {
                if (writer is null)
                {
                    var segmentName = $"{name}-{segment:000}";
                    // The timing file records the new segment's start in seconds on the shared
                    // clock.
                    RecordingFiles.WriteJson(Path.Combine(folder, segmentName + "-timing.json"), new TrackTiming(offset + bytes / (double)format.AverageBytesPerSecond));
                    writer = new WaveFileWriter(Path.Combine(folder, segmentName + ".wav"), format);
                }
                // Writes only what fits in the current segment; the loop carries the rest into the
                // next one.
                int chunk = (int)Math.Min(count, maxBytes - segmentBytes);
                writer.Write(buffer, start, chunk);
                bytes += chunk; segmentBytes += chunk; start += chunk; count -= chunk;
                if (segmentBytes == maxBytes) { writer.Dispose(); writer = null; segmentBytes = 0; segment++; }
            }
        }

        public async Task StopAsync()
        {
            // Set before stopping, so the RecordingStopped handler does not report the stop as
            // unexpected.
            ending = true;
            // A capture that never started raises no RecordingStopped, so there is nothing to wait
            // for.
            if (!started) return;
            capture.StopRecording();
            await stopped.Task.WaitAsync(TimeSpan.FromSeconds(15));
        }

        public void Dispose()
        {
            capture.Dispose();
            lock (gate) { writer?.Dispose(); writer = null; }
        }
    }
}
