/*
 * Declares the calls this program makes into the native PDFium library, bound at build time
 * through source-generated LibraryImport stubs. Documents, pages, bitmaps, text pages, searches,
 * bookmarks, links, actions and destinations all travel as opaque nint handles. Handles from Load,
 * Create or FindStart calls are owned by the caller and must be released with the matching Close
 * or Destroy call. Text pages and searches are derived from a page handle, and bookmark, link and
 * destination lookups take the document handle. PDFium expects FPDF_InitLibrary to run before any
 * other call.
 */
using System.Runtime.InteropServices;

namespace PDFX;

#pragma warning disable SYSLIB1054

/// <summary>PDFium declarations.</summary>
static partial class PdfNative {
 /// <summary>
 /// The runtime's native library probing resolves this bare name, adding the platform's usual
 /// prefix and extension.
 /// </summary>
 const string Dll="pdfium";
 /// <summary>
 /// Sequential layout keeps the four floats in the native field order left, top, right, bottom;
 /// reordering them would swap coordinates read back from FPDFLink_GetAnnotRect.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)] internal struct PdfRect{internal float Left,Top,Right,Bottom;}

 #region Document management
 [LibraryImport(Dll)] internal static partial void FPDF_InitLibrary();
 /// <summary>
 /// PDFium reads the document straight from this memory, so the buffer must stay valid until
 /// FPDF_CloseDocument. A zero handle means failure, and FPDF_GetLastError then gives the reason.
 /// </summary>
 [LibraryImport(Dll,StringMarshalling=StringMarshalling.Utf8)] internal static partial nint FPDF_LoadMemDocument64(nint data,nuint size,string? password);
 [LibraryImport(Dll)] internal static partial uint FPDF_GetLastError();
 [LibraryImport(Dll)] internal static partial void FPDF_CloseDocument(nint doc);
 [LibraryImport(Dll)] internal static partial uint FPDF_GetDocPermissions(nint doc);
 [LibraryImport(Dll)] internal static partial int FPDF_GetFileVersion(nint doc,out int version);
 [LibraryImport(Dll)] internal static partial int FPDF_GetSecurityHandlerRevision(nint doc);
 /// <summary>
 /// The return value is the byte count the value needs, so a caller can ask first with an empty
 /// buffer and then fill one of that size. PDFium writes UTF-16LE text with a terminator.
 /// </summary>
 [LibraryImport(Dll)] internal static partial uint FPDF_GetMetaText(nint doc,[MarshalAs(UnmanagedType.LPStr)] string tag,[Out] byte[] buffer,uint length);
 #endregion

 #region Page management and rendering
 [LibraryImport(Dll)] internal static partial int FPDF_GetPageCount(nint doc);
 [LibraryImport(Dll)] internal static partial nint FPDF_LoadPage(nint doc,int index);
 [LibraryImport(Dll)] internal static partial void FPDF_ClosePage(nint page);
 [LibraryImport(Dll)] internal static partial float FPDF_GetPageWidthF(nint page);
 [LibraryImport(Dll)] internal static partial float FPDF_GetPageHeightF(nint page);
 /// <summary>
 /// A nonzero alpha argument gives a four-channel bitmap.
 /// </summary>
 [LibraryImport(Dll)] internal static partial nint FPDFBitmap_Create(int width,int height,int alpha);
 [LibraryImport(Dll)] internal static partial void FPDFBitmap_Destroy(nint bitmap);
 /// <summary>
 /// The color is packed ARGB, so 0xFFFFFFFF fills with opaque white, which is the usual fill before
 /// rendering.
 /// </summary>
 [LibraryImport(Dll)] internal static partial void FPDFBitmap_FillRect(nint bitmap,int left,int top,int width,int height,uint color);
 [LibraryImport(Dll)] internal static partial nint FPDFBitmap_GetBuffer(nint bitmap);
 /// <summary>
 /// Rows may be padded, so pixel rows must be stepped by this stride rather than by width times
 /// four.
 /// </summary>
 [LibraryImport(Dll)] internal static partial int FPDFBitmap_GetStride(nint bitmap);
 [LibraryImport(Dll)] internal static partial void FPDF_RenderPageBitmap(nint bitmap,nint page,int x,int y,int width,int height,int rotate,int flags);
 /// <summary>
 /// Rotate counts quarter turns from 0 to 3 and must match the value used when rendering, or the
 /// mapped points will not line up with the drawn page.
 /// </summary>
 [LibraryImport(Dll)] internal static partial int FPDF_PageToDevice(nint page,int x,int y,int width,int height,int rotate,double px,double py,out int dx,out int dy);
 [LibraryImport(Dll)] internal static partial int FPDF_DeviceToPage(nint page,int x,int y,int width,int height,int rotate,int dx,int dy,out double px,out double py);
 #endregion

 #region Text extraction and searching
 [LibraryImport(Dll)] internal static partial nint FPDFText_LoadPage(nint page);
 [LibraryImport(Dll)] internal static partial void FPDFText_ClosePage(nint text);
 [LibraryImport(Dll)] internal static partial int FPDFText_CountChars(nint text);
 /// <summary>
 /// PDFium writes a trailing terminator after the characters, so the buffer needs count plus one
 /// UTF-16 units.
 /// </summary>
 [LibraryImport(Dll)] internal static partial int FPDFText_GetText(nint text,int start,int count,[Out] ushort[] buffer);
 /// <summary>
 /// The last two arguments are hit tolerances in page units around the point.
 /// </summary>
 [LibraryImport(Dll)] internal static partial int FPDFText_GetCharIndexAtPos(nint text,double x,double y,double xt,double yt);
 [LibraryImport(Dll)] internal static partial int FPDFText_CountRects(nint text,int start,int count);
 [LibraryImport(Dll)] internal static partial int FPDFText_GetRect(nint text,int index,out double left,out double top,out double right,out double bottom);
 /// <summary>
 /// The query must be UTF-16 with a terminating zero, and start gives the character index where the
 /// search begins.
 /// </summary>
 [LibraryImport(Dll)] internal static partial nint FPDFText_FindStart(nint text,[In] ushort[] query,uint flags,int start);
 [LibraryImport(Dll)] internal static partial int FPDFText_FindNext(nint search);
 [LibraryImport(Dll)] internal static partial int FPDFText_GetSchResultIndex(nint search);
 [LibraryImport(Dll)] internal static partial int FPDFText_GetSchCount(nint search);
 [LibraryImport(Dll)] internal static partial void FPDFText_FindClose(nint search);
 #endregion

 #region Bookmarks, links and navigation
 [LibraryImport(Dll)] internal static partial nint FPDFBookmark_GetFirstChild(nint doc,nint bookmark);
 [LibraryImport(Dll)] internal static partial nint FPDFBookmark_GetNextSibling(nint doc,nint bookmark);
 /// <summary>
 /// The title arrives as UTF-16LE bytes, and the return value is the length it needs, terminator
 /// included.
 /// </summary>
 [LibraryImport(Dll)] internal static partial uint FPDFBookmark_GetTitle(nint bookmark,[Out] byte[] buffer,uint length);
 [LibraryImport(Dll)] internal static partial nint FPDFBookmark_GetDest(nint doc,nint bookmark);
 [LibraryImport(Dll)] internal static partial nint FPDFBookmark_GetAction(nint bookmark);
 [LibraryImport(Dll)] internal static partial nint FPDFAction_GetDest(nint doc,nint action);
 /// <summary>
 /// start is advanced in place, so repeated calls with the same variable walk through the page's
 /// links one by one until the call returns zero.
 /// </summary>
 [LibraryImport(Dll)] internal static partial int FPDFLink_Enumerate(nint page,ref int start,out nint link);
 [LibraryImport(Dll)] internal static partial int FPDFLink_GetAnnotRect(nint link,out PdfRect rectangle);
 [LibraryImport(Dll)] internal static partial nint FPDFLink_GetDest(nint doc,nint link);
 [LibraryImport(Dll)] internal static partial nint FPDFLink_GetAction(nint link);
 [LibraryImport(Dll)] internal static partial uint FPDFAction_GetType(nint action);
 [LibraryImport(Dll)] internal static partial uint FPDFAction_GetURIPath(nint doc,nint action,[Out] byte[] buffer,uint length);
 /// <summary>
 /// Each has flag is nonzero only when the matching value is present in the destination.
 /// </summary>
 [LibraryImport(Dll)] internal static partial int FPDFDest_GetLocationInPage(nint destination,out int hasX,out int hasY,out int hasZoom,out float x,out float y,out float zoom);
 [LibraryImport(Dll)] internal static partial int FPDFDest_GetDestPageIndex(nint doc,nint dest);
 #endregion
}
