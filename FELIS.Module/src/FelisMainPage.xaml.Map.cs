/*
 * Drives the map side of the main page. It builds the URL of the map page from the map store's
 * base address and loads it into a small and a big WebView, plus an optional separate consulting
 * window. After a view reports JavaScript ready, it geocodes the current Einsatz through
 * _mapStore, places the marker with window.setEinsatz and pushes overlays. The last geocoded
 * position is cached in _lastLat/_lastLon/_lastLabel so the big map can reuse it without another
 * lookup. _navReadySmall and _navReadyBig gate every script call. In parallel, a tool palette is
 * assembled from a fixed list, the tactical-sign catalog and the active vehicles, then filtered by
 * category and search text.
 */
using FELIS.Module;
using FELIS.Module.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using static Microsoft.Maui.ApplicationModel.Permissions;

namespace FELIS.Module
{
	public partial class FelisMainPage : ContentPage
	{
		/// <summary>
		/// Opens the consulting map in its own window, at most one at a time, because
		/// _consultingWindow acts as the guard. It throws if the store has no base address.
		/// </summary>
		private async Task OpenConsultingWindowAsync(string einsatznummer)
		{
			if (_consultingWindow != null)
				return;

			var baseAddr = _mapStore.BaseAddress?.AbsoluteUri?.TrimEnd('/');
			if (string.IsNullOrWhiteSpace(baseAddr))
				throw new InvalidOperationException("Api BaseAddress fehlt (MapStore).");

			// The tick count changes the query string on every open, so a cached copy of the page
			// is not reused.
			var url = $"{baseAddr}/static/einsatz_map.html?v={DateTime.UtcNow.Ticks}";

			var wv = new WebView
			{
				HorizontalOptions = LayoutOptions.Fill,
				VerticalOptions = LayoutOptions.Fill,
				Source = new UrlWebViewSource { Url = url }
			};
			// Shares the Navigating handler with the main views, so "#log=" messages from this
			// page reach the debug output as well.
			wv.Navigating += WebView_Navigating;

			var closeBtn = new Button
			{
				Text = "?",
				Padding = new Thickness(8, 4),
				BackgroundColor = Color.FromArgb("#2A2A2A"),
				TextColor = Colors.White,
				CornerRadius = 10,
				HeightRequest = 34
			};

			var title = new Label
			{
				Text = "Einsatzkarte – Beratung",
				TextColor = Colors.White,
				FontSize = 16,
				FontAttributes = FontAttributes.Bold,
				VerticalTextAlignment = TextAlignment.Center
			};

			var header = new Grid
			{
				Padding = new Thickness(12, 10),
				BackgroundColor = Color.FromArgb("#EE111111"),
				ColumnDefinitions =
				{
					new ColumnDefinition { Width = GridLength.Star },
					new ColumnDefinition { Width = GridLength.Auto }
				}
			};
			header.Add(title);
			// Title sits in the star column and the button in the auto-width column 1 of row 0.
			header.Add(closeBtn, 1, 0);

			var grid = new Grid
			{
				BackgroundColor = Color.FromArgb("#111111"),
				RowDefinitions =
				{
					new RowDefinition { Height = GridLength.Auto },
					new RowDefinition { Height = GridLength.Star }
				}
			};
			grid.Add(header);
			// Row 1 is star-sized, so the map fills all height below the auto-sized header.
			grid.Add(wv, 0, 1);

			var page = new ContentPage
			{
				BackgroundColor = Color.FromArgb("#111111"),
				Content = grid
			};

			_consultingWindow = new Window(page)
			{
				Title = "FELIS – Beratung"
			};

			// The field is cleared in finally, so a failing CloseWindow still lets the next call
			// open a fresh window.
			closeBtn.Clicked += (_, __) =>
			{
				try
				{
					if (_consultingWindow != null)
						Application.Current?.CloseWindow(_consultingWindow);
				}
				catch
				{
					// ignore
				}
				finally
				{
					_consultingWindow = null;
				}
			};

			// Covers closing through the window's own frame, which bypasses the button handler.
			_consultingWindow.Destroying += (_, __) =>
			{
				_consultingWindow = null;
			};

			// Runs after each navigation of this view. Nothing is sent until the page's script
			// reports ready.
			wv.Navigated += async (_, __) =>
			{
				try
				{
					if (!await WaitForJsReadyAsync(wv))
						return;

					var res = await _mapStore.GetMapAsync(einsatznummer);
					if (res != null && res.found)
					{
						// Writes the shared marker cache too, so the main page's big map will
						// later show this position.
						_lastLat = res.lat;
						_lastLon = res.lon;
						_lastLabel = res.display_name ?? einsatznummer;
						await SetMarkerAsync(wv, res.lat, res.lon, _lastLabel, true);
					}

					// A null result becomes an empty list, so setOverlays still runs and receives
					// [] instead of being skipped.
					var overlays = await _mapStore.GetOverlaysAsync(einsatznummer) ?? new List<FelisEinsatzMapStore.FelisMapOverlayDto>();
					NormalizeOverlayListInPlace(overlays);
					// The serialized JSON is inserted directly as a JavaScript literal argument.
					var overlaysJson = System.Text.Json.JsonSerializer.Serialize(overlays, OverlayJson);

					await EvalJsAsync(wv, $"window.setOverlays({overlaysJson});", tries: 3);
					// Each call is guarded with "&&", so a page without that function just
					// evaluates to false.
					await EvalJsAsync(wv, "window.invalidateMapSize && window.invalidateMapSize();", tries: 2);
					await EvalJsAsync(wv, "window.fitToAll && window.fitToAll();", tries: 2);
				}
				catch (Exception)
				{
					// ignore
				}
			};

			// The window is opened only after every handler is attached, so no early event is
			// missed.
			Application.Current?.OpenWindow(_consultingWindow);
		}

		// ------------------------------------------------------------
		// Tool Katalog
		// ------------------------------------------------------------

		private void BuildToolCatalogStatic()
		{
			// Clearing first keeps repeated calls from duplicating the fixed tools.
			_allTools.Clear();

			// Reihenfolge wie gewünscht:
			// Hydrant, Gefahr, Feuer, Sammelplatz, Absperrung, Patientenablage, Wasserentnahmestelle, PA-Überwachung
			_allTools.AddRange(new[]
			{
				new MapToolItem { Title="Hydrant", IconKey="hydrant", Category=ToolCategory.All, IconSource="hydrant.png", Size=1.0 },
				new MapToolItem { Title="Gefahr", IconKey="danger", Category=ToolCategory.All, IconSource="danger.png", Size=1.0 },
				new MapToolItem { Title="Feuer", IconKey="feuer", Category=ToolCategory.All, IconSource="feuer.png", Size=1.0 },

				new MapToolItem { Title="Sammelplatz", IconKey="sammelplatz", Category=ToolCategory.All, IconSource="sammelplatz.png", Size=1.0 },
				new MapToolItem { Title="Absperrung", IconKey="absperrung", Category=ToolCategory.All, IconSource="absperrung.png", Size=1.0 },
				new MapToolItem { Title="Patientenablage", IconKey="patablage", Category=ToolCategory.All, IconSource="patablage.png", Size=1.0 },

				new MapToolItem { Title="Wasserentnahme", IconKey="wasserentnahme", Category=ToolCategory.All, IconSource="wasserentnahme.png", Size=1.0 },
				new MapToolItem { Title="PA-Überwachung", IconKey="pa_ueberwach", Category=ToolCategory.All, IconSource="pa_ueberwach.png", Size=1.0 },
			});
		}

		// ------------------------------------------------------------
		// Aktive Fahrzeuge -> Tools
		// ------------------------------------------------------------

		private void Fahrzeuge_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
		{
			// Rebuilds immediately with the current catalog. The forced refresh started next
			// rebuilds again and reapplies the filter once the new catalog arrives.
			RebuildVehicleToolsFromVm();

			_ = RefreshTaktikzeichenCatalogAsync(force: true);

			// Shows the interim vehicle list without waiting for the catalog fetch.
			ApplyToolFilter();
		}

		private void RebuildVehicleToolsFromVm()
		{
			try
			{
				// A snapshot, so later changes to the collection do not affect this loop.
				var fahrzeugeList = _vm.Fahrzeuge?.ToList() ?? new List<FahrzeugStatusItemVm>();

				// mapping: fahrzeugId -> png key aus Katalog
				// Katalog enthält: FahrzeugId (optional), PngUrl
				// Wir nutzen nur Taktikzeichen-Fahrzeuge (FahrzeugId != "")
				var vehicleIconMap = _taktikCatalog
					.Where(x => !string.IsNullOrWhiteSpace(x.FahrzeugId))
					.Where(x => !string.IsNullOrWhiteSpace(x.PngUrl))
					.GroupBy(x => x.FahrzeugId.Trim(), StringComparer.OrdinalIgnoreCase)
					.ToDictionary(
						g => g.Key,
						g => NormalizeIconKeyForMap(g.First().PngUrl),
						StringComparer.OrdinalIgnoreCase);

				var list = new List<MapToolItem>();

				// Missing fields become empty strings. Every vehicle yields exactly one tool, from
				// either the catalog branch or the fallback branch.
				foreach (var f in fahrzeugeList.OrderBy(x => x.FahrzeugKennung))
				{
					var fid = (f.FahrzeugId ?? "").Trim();
					var typ = (f.FahrzeugTyp ?? "").Trim();
					var kennung = (f.FahrzeugKennung ?? "").Trim();

					// Icon aus Katalog, sonst Fallback anhand Typ
					if (!string.IsNullOrWhiteSpace(fid) && vehicleIconMap.TryGetValue(fid, out var key))
					{
						// Catalog icons are server paths, so IconSource is made absolute for
						// display.
						list.Add(new MapToolItem
						{
							Category = ToolCategory.Vehicles,
							Title = $"{kennung} • {typ}",
							IconKey = key,
							IconSource = ToAbsoluteApiUrl(key),   // <- für Anzeige im UI
							Size = 1.15,
							FahrzeugId = fid,
							FahrzeugKennung = kennung,
							FahrzeugTyp = typ
						});
					}
					else
					{
						// Fallback: wenn FahrzeugId nicht im Katalog ist, raten anhand Typ
						var fallbackKey = GuessVehicleIconKey(typ);

						// Unlike the catalog branch, an empty Kennung drops the " • " separator
						// and the title is just the type.
						list.Add(new MapToolItem
						{
							Category = ToolCategory.Vehicles,
							Title = string.IsNullOrWhiteSpace(kennung) ? typ : $"{kennung} • {typ}",
							IconKey = fallbackKey,                  // z.B. "fz_hlf"
							IconSource = $"{fallbackKey}.png",
							Size = 1.15,
							FahrzeugId = fid,
							FahrzeugKennung = kennung,
							FahrzeugTyp = typ
						});
					}
				}

				// The field is replaced only with a complete list. Any exception leaves an empty
				// vehicle list instead.
				_vehicleTools = list;
			}
			catch
			{
				_vehicleTools = new List<MapToolItem>();
			}
		}

		/// <summary>
		/// Matching is by substring on the upper-cased type, and order matters. "HLF 20" and "TLF
		/// 3000" both contain "LF", so the plain "LF" test runs last. "LF 10" gives "fz_lf", while
		/// null or unmatched types give "fzg_default".
		/// </summary>
		private static string GuessVehicleIconKey(string fahrzeugTyp)
		{
			var t = (fahrzeugTyp ?? "").Trim().ToUpperInvariant();

			if (t.Contains("HLF")) return "fz_hlf";
			if (t.Contains("DLK")) return "fz_dlk";
			if (t.Contains("TLF")) return "fz_tlf";
			if (t.Contains("ELW")) return "fz_elw";
			if (t.Contains("MTW")) return "fz_mtw";
			if (t.Contains("LF")) return "fz_lf";

			// fallback: wenn nix matcht
			return "fzg_default";
		}


		// ------------------------------------------------------------
		// Filter + Bind
		// ------------------------------------------------------------

		private void ApplyToolFilter()
		{
			try
			{
				// An empty or whitespace query applies no text filter.
				var q = (EntryToolSearch?.Text ?? "").Trim();

				IEnumerable<MapToolItem> src;

				// Vehicles and DV102 show their own lists. Every other category shows the fixed
				// tools tagged All.
				if (_activeCat == ToolCategory.Vehicles)
				{
					src = _vehicleTools;
				}
				else if (_activeCat == ToolCategory.Dv102)
				{
					src = _dv102Tools;
				}
				else
				{
					src = _allTools.Where(x => x.Category == ToolCategory.All);
				}

				if (!string.IsNullOrWhiteSpace(q))
				{
					// Case-insensitive substring search over four fields. For example, "hlf"
					// matches the title "1/46-1 • HLF" as well as the key "fz_hlf".
					src = src.Where(x =>
						(x.Title ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
						(x.IconKey ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
						(x.FahrzeugKennung ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
						(x.FahrzeugTyp ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));
				}

				// Materialized so the view gets a fixed list, not a query re-evaluated against
				// changing fields.
				CvMapTools.ItemsSource = src.ToList();
			}
			catch
			{
				// On any failure the palette falls back to the fixed tools.
				CvMapTools.ItemsSource = _allTools.Where(x => x.Category == ToolCategory.All).ToList();
			}
		}

		// ------------------------------------------------------------
		// Helpers
		// ------------------------------------------------------------

		private string ToAbsoluteApiUrl(string urlOrPath)
		{
			var raw = (urlOrPath ?? "").Trim();
			if (string.IsNullOrWhiteSpace(raw))
				return "";

			if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
				raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				return raw;

			var baseAddr = _mapStore.BaseAddress?.AbsoluteUri?.TrimEnd('/') ?? "";
			if (string.IsNullOrWhiteSpace(baseAddr))
				return raw;

			if (raw.StartsWith("/"))
				return baseAddr + raw;

			return baseAddr + "/" + raw;
		}

		// ------------------------------------------------------------
		// Katalog laden
		// ------------------------------------------------------------

		private async Task RefreshTaktikzeichenCatalogAsync(bool force)
		{
			try
			{
				var now = DateTime.UtcNow;
				// Unless forced, a catalog loaded less than 30 seconds ago is kept.
				// DateTime.MinValue means it was never loaded.
				if (!force &&
					_taktikCatalogLoadedUtc != DateTime.MinValue &&
					(now - _taktikCatalogLoadedUtc) < TimeSpan.FromSeconds(30))
				{
					return;
				}

				var list = await _mapStore.GetTaktikzeichenDv102CatalogAsync();
				_taktikCatalog = list;
				// The timestamp is set only after a successful fetch. A failure leaves the old
				// catalog and time in place, so the next call retries.
				_taktikCatalogLoadedUtc = now;

				// DV102 Tools (FahrzeugId ist leer => Missionszeichen)
				_dv102Tools = _taktikCatalog
					.Where(x => string.IsNullOrWhiteSpace(x.FahrzeugId))
					.Where(x => !string.IsNullOrWhiteSpace(x.PngUrl))
					.Select(x =>
					{
						var key = NormalizeIconKeyForMap(x.PngUrl);

						return new MapToolItem
						{
							Category = ToolCategory.Dv102,
							Title = (x.Name ?? "").Trim(),
							IconKey = key,
							IconSource = ToAbsoluteApiUrl(key), // <- für UI absolut rendern
							Size = 1.0
						};
					})
					.ToList();

				// Fahrzeug-Tools hängen vom Katalog ab (Icons) -> neu bauen
				RebuildVehicleToolsFromVm();
				// Vehicle icons depend on the new catalog, so the vehicles are rebuilt before the
				// filter is reapplied.
				ApplyToolFilter();
			}
			catch (Exception)
			{
				// ignore
			}
		}

		/// <summary>
		/// Highlights exactly the button that matches _activeCat and resets the other two.
		/// </summary>
		private void UpdateCategoryButtonStyles()
		{
			SetCatButtonStyle(BtnCatAll, _activeCat == ToolCategory.All);
			SetCatButtonStyle(BtnCatVehicles, _activeCat == ToolCategory.Vehicles);
			SetCatButtonStyle(BtnCatDv102, _activeCat == ToolCategory.Dv102);
		}

		private async void Page_Loaded(object sender, EventArgs e)
		{
			// The flag is set before any work, so a failed load is not retried on later Loaded
			// events.
			if (_htmlSet) return;
			_htmlSet = true;

			try
			{
				LblMapStatus.Text = "Karte lädt";

				var baseAddr = _mapStore.BaseAddress?.AbsoluteUri?.TrimEnd('/');
				if (string.IsNullOrWhiteSpace(baseAddr))
				{
					LblMapStatus.Text = "Fehler Api BaseAddress fehlt";
					return;
				}

				var mapUrl = $"{baseAddr}/static/einsatz_map.html?v={DateTime.UtcNow.Ticks}";

				// Clearing both flags lets the Navigated handlers run their readiness checks for
				// the new page.
				_navReadySmall = false;
				_navReadyBig = false;

				var source = new UrlWebViewSource { Url = mapUrl };
				EinsatzMapWebView.Source = source;
				// Both views load the same cache-busted URL.
				EinsatzMapWebViewBig.Source = source;
			}
			catch (Exception ex)
			{
				LblMapStatus.Text = "Fehler " + ex.Message;
			}
		}

		/// <summary>
		/// Only views already ready receive script. resetForNewEinsatz is preferred, with
		/// clearOverlays as the fallback.
		/// </summary>
		private async Task ResetMapsForNewEinsatzAsync()
		{
			try
			{
				if (_navReadySmall)
					await EvalJsAsync(EinsatzMapWebView, "window.resetForNewEinsatz ? window.resetForNewEinsatz() : (window.clearOverlays && window.clearOverlays());", tries: 2);

				if (_navReadyBig)
					await EvalJsAsync(EinsatzMapWebViewBig, "window.resetForNewEinsatz ? window.resetForNewEinsatz() : (window.clearOverlays && window.clearOverlays());", tries: 2);

				// Dropping the cached marker forces EnsureBigMapShownAsync to geocode the new
				// Einsatz instead of showing the old spot.
				_lastLat = null;
				_lastLon = null;
				_lastLabel = "";

				_overlaysLoadedForCurrentEinsatz = false;
				// Records which Einsatz the overlay state belongs to and marks its overlays as not
				// yet loaded.
				_overlaysEinsatzKey = (_vm.Einsatznummer ?? "").Trim();
			}
			catch (Exception)
			{
			}
		}

		private async void VmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			// A new Einsatznummer only resets. Loading is triggered by MapRefreshToken.
			if (e.PropertyName == nameof(FelisMainViewModel.Einsatznummer))
			{
				await ResetMapsForNewEinsatzAsync();
				return;
			}

			if (e.PropertyName == nameof(FelisMainViewModel.MapRefreshToken))
			{
				// Geocodes onto the small map first, which also fills the marker cache the big map
				// reuses.
				await RefreshMapAsync(MapTarget.Small);

				await LoadAndApplyOverlaysAsync(forceReload: true);

				if (_vm.IsMapOverlayVisible)
					await EnsureBigMapShownAsync();

				return;
			}
		}

		private async void VmOnOverlayChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != nameof(FelisMainViewModel.IsMapOverlayVisible))
				return;

			// Opening the overlay shows the big map and reloads overlays. Closing it saves them.
			if (_vm.IsMapOverlayVisible)
			{
				SetOverlayStatus("Overlay geöffnet");

				await EnsureBigMapShownAsync();
				await LoadAndApplyOverlaysAsync(forceReload: true);

				SetOverlayStatus("Bereit");
				return;
			}

			// The suppress flag skips exactly one save and is cleared when used.
			if (_suppressNextOverlayCloseSave)
			{
				_suppressNextOverlayCloseSave = false;
				SetOverlayStatus("");
				return;
			}

			SetOverlayStatus("Speichere Overlays");
			await SaveOverlaysFromBigMapAsync();
			SetOverlayStatus("");
		}

		private void WebView_Navigating(object? sender, WebNavigatingEventArgs e)
		{
			var url = e.Url ?? "";

			// The page reports log text through a "#log=" URL fragment. For example,
			// "...#log=ready%20ok" is printed as "WV: ready ok". The navigation itself is not
			// cancelled.
			var logIdx = url.IndexOf("#log=", StringComparison.OrdinalIgnoreCase);
			if (logIdx >= 0)
			{
				try
				{
					var msg = Uri.UnescapeDataString(url.Substring(logIdx + 5));
					System.Diagnostics.Debug.WriteLine("WV: " + msg);
				}
				catch
				{
					// ignore
				}
			}
		}

		private async void SmallWebView_Navigated(object? sender, WebNavigatedEventArgs e)
		{
			// Once ready, further navigations are ignored. While not ready, each Navigated event
			// retries the check.
			if (_navReadySmall)
				return;

			_navReadySmall = await WaitForJsReadyAsync(EinsatzMapWebView);
			if (!_navReadySmall)
			{
				LblMapStatus.Text = "Karte noch nicht bereit";
				return;
			}

			await RefreshMapAsync(MapTarget.Small);
			await LoadAndApplyOverlaysAsync(forceReload: true);
		}

		private async void BigWebView_Navigated(object? sender, WebNavigatedEventArgs e)
		{
			if (_navReadyBig)
				return;

			_navReadyBig = await WaitForJsReadyAsync(EinsatzMapWebViewBig);
			if (!_navReadyBig)
			{
				SetOverlayStatus("Fehler Karte nicht bereit");
				return;
			}

			// Shows the cached marker first. Overlays load only while the overlay is visible, and
			// without forcing a reload.
			await ApplyLastMarkerAsync(EinsatzMapWebViewBig, invalidateSize: true);

			if (_vm.IsMapOverlayVisible)
				await LoadAndApplyOverlaysAsync(forceReload: false);
		}

		private async Task RefreshMapAsync(MapTarget target)
		{
			try
			{
				// Only the small target requires the small view to be ready. A Big-only refresh
				// proceeds regardless.
				if ((target == MapTarget.Small || target == MapTarget.Both) && !_navReadySmall)
				{
					LblMapStatus.Text = "Karte noch nicht bereit";
					return;
				}

				var einsatznummer = (_vm.Einsatznummer ?? "").Trim();
				if (einsatznummer.Length == 0)
				{
					if (target == MapTarget.Small || target == MapTarget.Both)
						LblMapStatus.Text = "Kein Einsatz gewählt";
					return;
				}

				if (target == MapTarget.Small || target == MapTarget.Both)
					LblMapStatus.Text = "Geocoding";

				// Status texts are written only when the small map is a target, so a Big-only
				// refresh stays silent.
				var res = await _mapStore.GetMapAsync(einsatznummer);

				if (res == null)
				{
					if (target == MapTarget.Small || target == MapTarget.Both)
						LblMapStatus.Text = "Einsatz nicht gefunden";
					return;
				}

				if (!res.found)
				{
					var aq = res.address_query ?? "";
					if (target == MapTarget.Small || target == MapTarget.Both)
						LblMapStatus.Text = aq.Length > 0 ? ("Nicht gefunden " + aq) : (res.reason ?? "Adresse nicht gefunden");
					return;
				}

				// Label fallback order is display name, then the address query, then the
				// Einsatznummer.
				var label = res.display_name ?? res.address_query ?? einsatznummer;

				// The cache is updated for any target, so a later big-map open can skip geocoding.
				_lastLat = res.lat;
				_lastLon = res.lon;
				_lastLabel = label;

				if (target == MapTarget.Small || target == MapTarget.Both)
				{
					await SetMarkerAsync(EinsatzMapWebView, res.lat, res.lon, label, invalidateSize: false);
					LblMapStatus.Text = "OK";
				}

				// The big view gets the marker only if it is already ready. Otherwise
				// BigWebView_Navigated applies the cache later.
				if ((target == MapTarget.Big || target == MapTarget.Both) && _navReadyBig)
					await SetMarkerAsync(EinsatzMapWebViewBig, res.lat, res.lon, label, invalidateSize: true);
			}
			catch (Exception ex)
			{
				if (target == MapTarget.Small || target == MapTarget.Both)
					LblMapStatus.Text = "Fehler " + ex.Message;
			}
		}

		private async Task EnsureBigMapShownAsync()
		{
			try
			{
				// Waits 120 ms before checking or using the big view.
				await Task.Delay(120);

				if (!_navReadyBig)
					_navReadyBig = await WaitForJsReadyAsync(EinsatzMapWebViewBig);

				if (_navReadyBig)
				{
					// With no cached position, RefreshMapAsync geocodes and places the big marker
					// in one step.
					if (_lastLat == null || _lastLon == null)
					{
						await RefreshMapAsync(MapTarget.Big);
						return;
					}

					await ApplyLastMarkerAsync(EinsatzMapWebViewBig, invalidateSize: true);
				}
			}
			catch (Exception)
			{
			}
		}

		private async Task SetMarkerAsync(WebView wv, double lat, double lon, string label, bool invalidateSize)
		{
			// Invariant culture keeps "." as the decimal separator. Under German culture 48.137
			// would print as "48,137" and split into two script arguments.
			var inv = CultureInfo.InvariantCulture;
			// The label is escaped because it is embedded inside a double-quoted JavaScript
			// string.
			var jsLabel = JsonEscape(label);

			if (invalidateSize)
				await EvalJsAsync(wv, "if(window.invalidateMapSize){window.invalidateMapSize();}", tries: 2);

			var js =
				$"window.setEinsatz({lat.ToString(inv)}, {lon.ToString(inv)}, \"{jsLabel}\");";

			await EvalJsAsync(wv, js, 5, false);
		}

		private async Task ApplyLastMarkerAsync(WebView wv, bool invalidateSize)
		{
			// Does nothing until a position has been cached. A missing label becomes empty.
			if (_lastLat == null || _lastLon == null)
				return;

			await SetMarkerAsync(wv, _lastLat.Value, _lastLon.Value, _lastLabel ?? "", invalidateSize);
		}
	}
}
