/*
 * Chooses a startup mode from the arguments: a hidden Word conversion whose result becomes the
 * exit code, a self-test that exits with 0 or 1, or the main window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace PDFX;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Hidden worker mode: convert a Word document and exit without showing any UI.
        if (e.Args.Length == 3 && e.Args[0] == "--convert-word")
        {
            // Three exact arguments are required, and the converter's return value is passed to
            // Shutdown as the process exit code.
            Shutdown(DocumentLoader.ConvertWithWord(e.Args[1], e.Args[2]));
            return;
        }
        if (!SystemParameters.ClientAreaAnimation)
            Resources["MotionDuration"] = new Duration(TimeSpan.Zero);

        if (e.Args.Contains("--self-test"))
        {
            try
            {
                SmokeTests.Run();
                Shutdown(0);
            }
            catch (Exception ex)
            {
                // With no UI shown, the failure details go to a file beside the executable.
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory,
                    "self-test-failure.txt"), ex.ToString());
                Shutdown(1);
            }
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show($"PDFX encountered a problem.\n\n{args.Exception.Message}",
                "PDFX", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the app running after the message.
            args.Handled = true;
        };

        bool verifyUi = e.Args.Contains("--verify-ui");
        // The app then stays alive after its windows close until Shutdown is called.
        if (verifyUi) ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var window = new MainWindow(verifyUi);
        MainWindow = window;
        // The first argument not starting with "--" is the file, but --verify-ui takes precedence
        // over opening it.
        string? path = e.Args.FirstOrDefault(a => !a.StartsWith("--"));
        if (verifyUi)
            window.Loaded += async (_, _) => await window.VerifyUiAsync();
        else if (path != null)
            window.Loaded += async (_, _) => await window.OpenFileAsync(path);
        window.Show();
    }
}
