/*
 * Loads a document as a PdfDocument. PDFs are opened directly. DOC and DOCX files are copied into
 * a fresh temp folder and converted to PDF by a child process: either headless LibreOffice, or
 * this same executable started with "--convert-word" and the input and output paths, which
 * ConvertWithWord handles through Word automation. The conversion gets 90 seconds. On timeout the
 * child tree is killed, and StopConversionWord uses the "word.pid" file that ConvertWithWord
 * writes to kill the Word instance it started. Failures reach the caller as IOException with
 * user-facing text, and the finally block removes the temp folder, ignoring deletion errors.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace PDFX;

static class DocumentLoader
{
    /// <summary>
    /// File-dialog filter string made of display-text and pattern pairs separated by '|'.
    /// </summary>
    internal const string FileFilter = "Supported documents (*.pdf;*.doc;*.docx)|*.pdf;*.doc;*.docx|PDF documents (*.pdf)|*.pdf|Word documents (*.doc;*.docx)|*.doc;*.docx";

    internal static bool IsSupported(string path)
    {
        // Lowercasing makes the check case-insensitive; a path with no extension yields an empty
        // string and is rejected.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".pdf" or ".doc" or ".docx";
    }

    internal static async Task<PdfDocument> OpenAsync(string path, string? password = null)
    {
        path = Path.GetFullPath(path);
        if (!IsSupported(path)) throw new IOException("Choose a PDF, DOC, or DOCX document.");
        // PDFs skip the existence and size checks below; the PdfDocument constructor runs on a
        // thread-pool thread.
        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) return await Task.Run(() => new PdfDocument(path, password));
        if (!File.Exists(path)) throw new IOException("The document could not be found. Check its location and try again.");
        // 1_073_741_824 bytes is 1024³, so a file of exactly 1 GiB passes and one byte more fails.
        if (new FileInfo(path).Length > 1_073_741_824L) throw new IOException("This document exceeds the 1 GB size limit.");

        // The "N" format gives 32 hex digits with no hyphens, so every call gets its own folder
        // and concurrent conversions don't collide.
        var folder = Path.Combine(Path.GetTempPath(), "PDFX", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // With a fixed base name, LibreOffice's --outdir output is also named document.pdf,
            // matching the output path.
            var copy = Path.Combine(folder, "document" + Path.GetExtension(path).ToLowerInvariant());
            await Task.Run(() => File.Copy(path, copy));
            var output = Path.Combine(folder, "document.pdf");
            var libreOffice = FindLibreOffice();
            ProcessStartInfo info;
            if (libreOffice is not null)
            {
                info = new(libreOffice);
                // UserInstallation points LibreOffice at a throwaway profile inside the temp
                // folder, given as a file URI, and it is deleted with the folder.
                foreach (var argument in new[] { "-env:UserInstallation=" + new Uri(Path.Combine(folder, "profile")).AbsoluteUri, "--headless", "--norestore", "--convert-to", "pdf:writer_pdf_Export", "--outdir", folder, copy }) info.ArgumentList.Add(argument);
            }
            else
            {
                // Only the ProgID registration is checked here; Word itself is started inside the
                // child process.
                if (Type.GetTypeFromProgID("Word.Application") is null) throw new IOException("Opening DOC and DOCX files requires Microsoft Word or LibreOffice on this PC. Install either program, then reopen the document in PDFX.");
                info = new(Environment.ProcessPath ?? throw new IOException("Could not start the Word converter."));
                foreach (var argument in new[] { "--convert-word", copy, output }) info.ArgumentList.Add(argument);
            }
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            // Both streams are drained asynchronously before the wait, so the child cannot block
            // on a full pipe.
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using var process = Process.Start(info) ?? throw new IOException("Could not start the document converter.");
            // StopConversionWord only kills a WINWORD process that started at or after this time.
            var workerStart = process.StartTime;
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException)
            {
                // Kill(true) kills the child's process tree, and InvalidOperationException means
                // it had already exited. Word started through COM is not in that tree, which is
                // why a separate kill follows.
                try { process.Kill(true); } catch (InvalidOperationException) { }
                StopConversionWord(folder, workerStart);
                // There is no token here because the process must be fully exited before the
                // folder is deleted.
                await process.WaitForExitAsync();
                throw new IOException("Word conversion took too long. Close any converter prompts and try again, or save the document as a PDF first.");
            }
            await Task.WhenAll(stdout, stderr);
            // The text that ConvertWithWord writes to the ".error.txt" file becomes the inner
            // exception when that file exists.
            if (process.ExitCode != 0 || !File.Exists(output))
                throw new IOException("The Word document could not be converted. It may be damaged, password-protected, or blocked by the installed converter. Open it in Word or LibreOffice and save it as a PDF.", File.Exists(output + ".error.txt") ? new IOException(File.ReadAllText(output + ".error.txt")) : null);
            // The PdfDocument is built before the finally block deletes the folder holding output.
            return await Task.Run(() => new PdfDocument(output, sourcePath: path));
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            throw new IOException("Could not start the installed document converter. Repair Word or LibreOffice and try again.", exception);
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Checks Program Files, Program Files (x86) and the per-user Programs folder in that order,
    /// and the first existing soffice.com wins.
    /// </summary>
    static string? FindLibreOffice() => new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")
    }.Select(root => Path.Combine(root, "LibreOffice", "program", "soffice.com")).FirstOrDefault(File.Exists);

    /// <summary>
    /// Returns 0 on success. On failure it returns 1 and writes the exception to output +
    /// ".error.txt" for OpenAsync to attach.
    /// </summary>
    internal static int ConvertWithWord(string input, string output)
    {
        object? word = null, documents = null, document = null, window = null;
        try
        {
            word = Activator.CreateInstance(Type.GetTypeFromProgID("Word.Application")!)!;
            dynamic app = word;
            app.Visible = false;
            app.DisplayAlerts = 0;
            app.AutomationSecurity = 3;
            documents = app.Documents;
            // A hidden blank document is opened only to get a window handle. The owning process id
            // is saved as word.pid next to output for StopConversionWord, and then the blank
            // document is closed and released.
            document = ((dynamic)documents).Add(Visible: false);
            window = ((dynamic)document).ActiveWindow;
            var hwnd = new IntPtr((int)((dynamic)window).Hwnd);
            GetWindowThreadProcessId(hwnd, out var pid);
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(output)!, "word.pid"), pid.ToString());
            ((dynamic)document).Close(0);
            Marshal.FinalReleaseComObject(window);
            window = null;
            Marshal.FinalReleaseComObject(document);
            document = null;
            // Supplying a dummy password means a protected file fails with an exception instead of
            // prompting.
            document = ((dynamic)documents).Open(FileName: input, ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false, PasswordDocument: "PDFX-no-password", WritePasswordDocument: "PDFX-no-password", Visible: false, OpenAndRepair: false, NoEncodingDialog: true);
            ((dynamic)document).ExportAsFixedFormat(OutputFileName: output, ExportFormat: 17, OpenAfterExport: false, CreateBookmarks: 1);
            return 0;
        }
        catch (Exception exception) { File.WriteAllText(output + ".error.txt", exception.ToString()); return 1; }
        finally
        {
            // Each cleanup step swallows its own error so the later steps still run: close without
            // saving, quit Word, then release every COM reference.
            try { if (document is not null) ((dynamic)document).Close(0); } catch { }
            try { if (word is not null) ((dynamic)word).Quit(0); } catch { }
            foreach (var value in new[] { window, document, documents, word }) if (value is not null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
        }
    }

    static void StopConversionWord(string folder, DateTime workerStart)
    {
        try
        {
            // A missing pid file throws an IOException that the filter below catches, and
            // unparsable text simply returns.
            if (!int.TryParse(File.ReadAllText(Path.Combine(folder, "word.pid")), out var pid)) return;
            using var process = Process.GetProcessById(pid);
            // The name and start-time checks keep a reused pid from killing an unrelated process.
            if (process.ProcessName.Equals("WINWORD", StringComparison.OrdinalIgnoreCase) && process.StartTime >= workerStart) process.Kill();
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// The out parameter receives the id of the process that owns the window.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
}
