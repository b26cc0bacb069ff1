/*
 * A window with one button that starts recording into a new timestamped folder under Documents and
 * stops it on the next click. While recording, it shows the elapsed time; once stopped, it shows
 * where the files went. The folder field sets which way a click goes: null means start.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Vitale.Windows;

internal sealed class MainForm : Form
{
    private readonly AudioRecorder recorder = new();
    private readonly Button record = new() { Text = "Record", Dock = DockStyle.Top };
    private readonly Label status = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
    /// <summary>
    /// Refreshes the elapsed-time label five times a second while recording.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 200 };
    private string? folder;

    public MainForm()
    {
        Text = "Vitale";
        Controls.AddRange([status, record]);
        record.Click += async (_, _) => await ToggleAsync();
        timer.Tick += (_, _) => status.Text = recorder.Elapsed.ToString(@"hh\:mm\:ss");
        // BeginInvoke queues the message box onto the form's UI thread, so Failed can be raised
        // from any thread without blocking it.
        recorder.Failed += message => BeginInvoke(() => MessageBox.Show(this, message, Text));
        // Closing waits for disposal. Task.Run runs it without the UI synchronization context, so
        // its awaits need not resume on the blocked UI thread.
        FormClosed += (_, _) => Task.Run(() => recorder.DisposeAsync().AsTask()).Wait();
    }

    private async Task ToggleAsync()
    {
        // Stays disabled across the awaits, so a second click cannot overlap a toggle still in
        // progress.
        record.Enabled = false;
        try
        {
            if (folder is null)
            {
                // The time uses dashes because colons are not allowed in Windows file names.
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Vitale", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
                Directory.CreateDirectory(folder);
                await recorder.StartAsync(folder);
                record.Text = "Stop";
                timer.Start();
            }
            else
            {
                timer.Stop();
                await recorder.StopAsync();
                status.Text = $"Saved to {folder}";
                record.Text = "Record";
                folder = null;
            }
        }
        catch (InvalidOperationException e)
        {
            // Cleared so the next click tries to start again.
            folder = null;
            MessageBox.Show(this, e.Message, Text);
        }
        finally { record.Enabled = true; }
    }
}
