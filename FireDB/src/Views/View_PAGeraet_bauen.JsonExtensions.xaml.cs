using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using FireDB.Models;
using FireDB.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Svg.Skia;
using System.Linq.Expressions;
using FireDB.Client.Services;
using Point = Microsoft.Maui.Graphics.Point;
using SkiaSharp;
using Color = Microsoft.Maui.Graphics.Color;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Storage;


namespace FireDB.Views;



public partial class View_PAGeraet_bauen : ContentView, IOverlayAware
{
    /// <summary>
    /// One row of search results. It starts with an empty text status in red and the assignment
    /// label hidden until the fields are filled in.
    /// </summary>
#if SECOND_COPY
    private sealed class PaSearchVm
    {
        public int Einsatzabrechnung_ID { get; set; }
        
        public string pageraet_id { get; set; } = string.Empty;
        public string pageraetbarcode { get; set; } = string.Empty;
        public string ortswehr_name { get; set; } = string.Empty;
        public string pag_lastchecker { get; set; } = string.Empty;
        /// <summary>
        /// Null when there is no next inspection date.
        /// </summary>
        public DateTime? pag_nextcheck { get; set; } = null;
        public string status_text { get; set; } = string.Empty;
        public Color status_color { get; set; } = Colors.Red;
        public string zugewiesen_label { get; set; } = string.Empty;
        public bool ShowAssignment { get; set; } = false;
        
        
        public object? Ruestsatz { get; set; }
        public object? Pag_Antrieb { get; set; }
        public object? Rohrverbinder { get; set; }
        public object? StartKarabiner { get; set; }
        public object? Schrittlaenge { get; set; }
        public object? BodyHeight { get; set; }
        public object? HandHeight { get; set; }
    }
#endif
}
/// <summary>
/// Sends a PATCH with a JSON body. Serialization uses the System.Text.Json defaults, so property
/// names go out exactly as declared on T, with no camel-casing.
/// </summary>
internal static class HttpClientJsonExtensions
{
    public static Task<HttpResponseMessage> PatchAsJsonAsync<T>(this HttpClient http, string requestUri, T value)
    {
        var content = new StringContent(JsonSerializer.Serialize(value), System.Text.Encoding.UTF8, "application/json");
        // HttpMethod is built from the string "PATCH", so any HttpClient can send it.
        var req = new HttpRequestMessage(new HttpMethod("PATCH"), requestUri) { Content = content };
        // The returned task completes on any HTTP status; callers must check the status code
        // themselves.
        return http.SendAsync(req);
    }
}
