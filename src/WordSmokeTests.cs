/*
 * Smoke-tests DocumentLoader on Word files: it checks extension filtering and that unsupported or
 * missing paths fail with IOException. When Word automation is registered, it drives Word to write
 * .doc and .docx samples whose names contain non-ASCII text. It then opens them through the loader
 * and checks page count, rendering width, search hits, file identity, unchanged source bytes and
 * copy and print permissions. Any failed check throws, a pass is recorded in word-test-result.txt,
 * and machines without Word get a SKIP line in that file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace PDFX {
 internal static class WordSmokeTests {
  internal static void Run(string folder) {
   Ensure(DocumentLoader.IsSupported("REPORT.DOC") && DocumentLoader.IsSupported("report.Docx") && DocumentLoader.IsSupported("report.pdf") && !DocumentLoader.IsSupported("report.exe"), "Document extension validation");
   // Only IOException is caught, so the acceptance exception thrown after a successful open
   // escapes and fails the run.
   try { using var unsupported = DocumentLoader.OpenAsync(Path.Combine(folder, "unsupported.txt")).GetAwaiter().GetResult(); throw new Exception("Unsupported document was accepted"); } catch (IOException) { }
   if (Type.GetTypeFromProgID("Word.Application") is null) { File.WriteAllText(Path.Combine(folder, "word-test-result.txt"), "SKIP: Microsoft Word is unavailable; conversion integration needs a PC with Word."); return; }
   dynamic? word = null, wordDocument = null, content = null, documents = null;
   try {
    word = Activator.CreateInstance(Type.GetTypeFromProgID("Word.Application")!);
    word.Visible = false; word.DisplayAlerts = 0; word.AutomationSecurity = 3;
    documents = word.Documents;
    wordDocument = documents.Add();
    content = wordDocument.Content;
    // \r starts a new paragraph and \f forces a page break, which is what lets the later check
    // expect at least two pages and two hits for "verification".
    content.Text = "PDFX Word support verification\rSearchable document text, tables and pagination.\rSecond page follows.\fSecond page verification.";
    // Each extension is paired with the format code passed to SaveAs2.
    foreach ((string extension, int format) in new[] { (".doc", 0), (".docx", 16) }) { string saveAs = Path.Combine(folder, "Word sample नमस्ते " + extension); wordDocument.SaveAs2(FileName: saveAs, FileFormat: format, AddToRecentFiles: false); }
   } finally {
    try { if (wordDocument != null) wordDocument.Close(0); } catch { }
    try { if (word != null) word.Quit(0); } catch { }
    // Releasing every runtime-callable wrapper after Quit keeps the Word process from lingering on
    // outstanding COM references.
    foreach (object? item in new object?[] { content, wordDocument, documents, word }) if (item != null && Marshal.IsComObject(item)) Marshal.FinalReleaseComObject(item);
   }
   // The source file is hashed before opening and again after, so the test proves the loader never
   // rewrites the original. Task.Run makes the async open run off the calling thread before
   // blocking on it.
   foreach (string extension in new[] { ".doc", ".docx" }) { string path = Path.Combine(folder, "Word sample नमस्ते " + extension); string firstHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))); using var document = Task.Run(() => DocumentLoader.OpenAsync(path)).GetAwaiter().GetResult(); Ensure(document.PageCount >= 2 && document.Render(0, 320).PixelWidth == 320, "Word pagination and rendering " + extension); Ensure(document.Search("verification", default).Count >= 2, "Word searchable text " + extension); Ensure(document.FilePath == Path.GetFullPath(path) && document.FileSize == new FileInfo(path).Length, "Original Word identity " + extension); Ensure(firstHash == Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), "Original Word bytes preserved " + extension); Ensure(document.CanCopy && document.CanPrint, "Word copy and print permissions " + extension); }
   try { using var document = DocumentLoader.OpenAsync(Path.Combine(folder, "missing.docx")).GetAwaiter().GetResult(); throw new Exception("Missing Word document was accepted"); } catch (IOException) { }
   File.WriteAllText(Path.Combine(folder, "word-test-result.txt"), "PASS: DOC and DOCX conversion; Unicode paths; pagination; rendering; search; original source identity and bytes; copy/print permissions; unsupported and missing files.");
  }
  /// <summary>
  /// Throws with the message as the failure's name, stopping the run at the first failed check.
  /// </summary>
  internal static void Ensure(bool value,string message){ if(!value) throw new Exception(message); }
 }
}
