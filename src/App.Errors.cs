/*
 * Turns any exception that reaches the UI dispatcher unhandled into a warning dialog instead of a
 * crash, mapping a few exact message keys to specific wording and anything else to a generic
 * message.
 */
using System.Windows;
using System.Windows.Threading;

namespace PDFX;

public partial class App : Application
{
    private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true;
        MessageBox.Show(DocumentFailureMessage(e.Exception), "Pdfix could not open this PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Matches the whole message exactly and case-sensitively, so "Password" or "password required"
    /// gets the generic text.
    /// </summary>
    public static string DocumentFailureMessage(Exception exception) => exception.Message switch
    {
        "password" => "This PDF is password-protected. Enter its password to open it.",
        "incorrect-password" => "The password is incorrect. Please try again.",
        "damaged" => "This PDF appears to be damaged and cannot be rendered safely.",
        "too-large" => "This PDF is too large to open safely.",
        "too-many-pages" => "This PDF contains too many pages to open safely.",
        _ => "Pdfix could not open this PDF. It may be encrypted, damaged, or in an unsupported format."
    };
}
