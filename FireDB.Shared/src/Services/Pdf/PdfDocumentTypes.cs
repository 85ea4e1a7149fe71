/*
 * Records for a PDF's path and page count, and one PNG-rendered page.
 */
namespace FireDB.Shared.Services.Pdf;

public sealed record PdfDocumentInfo(string FilePath, int PageCount);

public sealed record PdfRenderedPage(byte[] PngBytes, int PixelWidth, int PixelHeight, int PageIndex);
