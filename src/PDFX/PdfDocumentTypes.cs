/*
 * Defines the exception raised when pdfium cannot open a document, which turns pdfium's error code
 * into a short message key, plus small records for text spans, search hits, links and outline
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace PDFX;

public sealed partial class PdfOpenException(uint pdfiumError) : Exception(PdfErrorMessage(pdfiumError))
{
    /// <summary>
    /// Keeps the raw code because codes 3 and 6 both become "damaged" and every unlisted code
    /// becomes "unreadable".
    /// </summary>
    public uint Code { get; } = pdfiumError;

    // pdfium's FPDF_GetLastError codes, as the keys App.DocumentFailureMessage reads.
    private static string PdfErrorMessage(uint error) => error switch
    {
        4 => "password",
        3 or 6 => "damaged",
        _ => "unreadable"
    };
}

public record TextRange(string Text, IReadOnlyList<Rect> Rectangles);
public record SearchMatch(int Page, int Start, int Count);
public record PdfLink(Rect Bounds, int? Page, string Url, double Fraction = 0);
public record PdfBookmark(string Title, int Page, int Depth);
