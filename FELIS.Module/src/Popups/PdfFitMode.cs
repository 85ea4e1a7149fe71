/*
 * Fit modes for the PDF view: no fit, fit the whole page, or fit the width.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using FireDB.Client.Api;
using FireDB.Shared.Services.Pdf;

namespace FELIS.Module.Popups;

internal enum PdfFitMode
{
    None,
    Page,
    Width
}
