/*
 * Runs the recording window as the application's main form on an STA thread.
 */
using System.Windows.Forms;
using Vitale.Windows;

namespace Vitale;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
