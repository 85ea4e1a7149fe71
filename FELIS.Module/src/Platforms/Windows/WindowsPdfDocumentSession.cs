/*
 * Holds one loaded WinRT PdfDocument and renders one page per call. The constructor stores the
 * path and the page count in Info. RenderPageAsync clamps the index, scales the page size by zoom,
 * and renders the page into an in-memory stream. It then copies that stream into a byte array and
 * returns it with the width, height and the index it used.
 */
using FireDB.Shared.Services.Pdf;
using Microsoft.Maui.ApplicationModel;
using System.Runtime.InteropServices.WindowsRuntime;
using WinPdf = Windows.Data.Pdf;
using WinStorage = Windows.Storage;
using WinStreams = Windows.Storage.Streams;

namespace FELIS.Module.Platforms.Windows;

internal sealed class WindowsPdfDocumentSession : IPdfDocumentSession
{
    private readonly WinPdf.PdfDocument document;

    public WindowsPdfDocumentSession(
        string filePath,
        WinPdf.PdfDocument document)
    {
        this.document = document;

        Info = new PdfDocumentInfo(
            filePath,
            unchecked((int)document.PageCount));
    }

    public PdfDocumentInfo Info
    {
        get;
    }

    public async Task<PdfRenderedPage> RenderPageAsync(
        int pageIndex,
        double zoom,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // An index out of range moves to the nearest page, e.g. 7 in a 5-page file renders index 4
        // and -1 renders 0. The returned page carries the index after clamping.
        pageIndex = Math.Clamp(pageIndex, 0, Info.PageCount - 1);

        using WinPdf.PdfPage page = document.GetPage(unchecked((uint)pageIndex));

        // The target size is page size times zoom, rounded and at least 1. E.g. width 595 at zoom
        // 1.5 gives 892.5, which Math.Round turns to 892, the even neighbour.
        uint width = Math.Max(
            1u,
            unchecked((uint)Math.Round(page.Size.Width * zoom)));

        uint height = Math.Max(
            1u,
            unchecked((uint)Math.Round(page.Size.Height * zoom)));

        WinPdf.PdfPageRenderOptions options =
            new()
            {
                DestinationWidth = width,
                DestinationHeight = height
            };

        using WinStreams.InMemoryRandomAccessStream stream =
            new();

        await page.RenderToStreamAsync(stream, options);

        // Rewinds after rendering; the bytes are then read through a new input stream that starts
        // at offset 0.
        stream.Seek(0);

        byte[] pixels =
            new byte[stream.Size];

        using WinStreams.DataReader reader =
            new(stream.GetInputStreamAt(0));

        await reader.LoadAsync(
            unchecked((uint)stream.Size));

        reader.ReadBytes(pixels);

        return new PdfRenderedPage(
            pixels,
            unchecked((int)width),
            unchecked((int)height),
            pageIndex);
    }

    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }
}
