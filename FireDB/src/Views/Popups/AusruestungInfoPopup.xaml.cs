/*
 * Shows one equipment item from an AusruestungInfoVM and lets the user send it to the laundry,
 * report it defective, order a replacement or just close. The closing actions send an
 * AusruestungActionMessage through WeakReferenceMessenger with the item key and the chosen action,
 * then close the popup. The _isClosing flag is shared by all four handlers, so once a close has
 * started, further clicks do nothing. The laundry path checks the barcode, builds a
 * WaescheCreateDto from the view model and the session user, and posts it through StoresHub.
 * Ordering opens a BestellungPopup on the hosting page and leaves this popup open.
 */
using System;
using System.Net;
using System.Net.Http;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Mvvm.Messaging;
using FireDB.Helpers;
using FireDB.Services;

namespace FireDB.Views.Popups
{
    public partial class AusruestungInfoPopup
    {
        public const string MessageChannel = "AusruestungInfoPopup.Result";

        /// <summary>
        /// Set just before CloseAsync in each closing path and checked first in every handler, so a
        /// second tap while the close is pending sends no second message and no second close.
        /// </summary>
        bool _isClosing;

        public AusruestungInfoPopup(AusruestungInfoVM vm)
        {
            BindingContext = vm;
            InitializeComponent();

            // The button is disabled and dimmed to 0.4 for items already in the laundry; the
            // laundry handler sets the same state after the server accepts the item or reports a
            // conflict.
            BtnWaesche.IsEnabled = !vm.IsInWaesche;
            BtnWaesche.Opacity = vm.IsInWaesche ? 0.4 : 1.0;
        }

        private Page? GetHostingPage()
        {
            return UiHost.GetHostPage(this);
        }

        private async void OnWaescheClicked(object? sender, EventArgs e)
        {
            if (_isClosing) return;

            if (BindingContext is AusruestungInfoVM vmCheck && vmCheck.IsInWaesche)
            {
                await UiHost.DisplayAlertAsync("Wäsche", "Dieses Teil ist bereits in der Wäsche.", "OK");
                return;
            }

            try
            {
                var ctx = BindingContext;
                if (ctx is not AusruestungInfoVM vm)
                {
                    await UiHost.DisplayAlertAsync("Fehler", "Kein Datensatz im Kontext.", "OK");
                    return;
                }

                // A dash counts as no barcode, just as a dash for Hersteller or Modell below
                // becomes null in the DTO.
                if (string.IsNullOrWhiteSpace(vm.Barcode) || vm.Barcode == "—")
                {
                    await UiHost.DisplayAlertAsync("Wäsche", "Kein Barcode vorhanden – Übergabe an die Wäscherei nicht möglich.", "OK");
                    return;
                }

                var stores = ServiceHelper.GetService<FireDB.Services.StoresHub>();
                if (stores?.Waschmaschine == null)
                {
                    await UiHost.DisplayAlertAsync("Fehler", "Wäscherei-Store nicht verfügbar.", "OK");
                    return;
                }

                // Blank or missing session values become null, so the DTO never carries an empty
                // name or user id.
                var vorname = string.IsNullOrWhiteSpace(SessionState.CurrentUser?.Vorname) ? null : SessionState.CurrentUser!.Vorname;
                var nachname = string.IsNullOrWhiteSpace(SessionState.CurrentUser?.Nachname) ? null : SessionState.CurrentUser!.Nachname;
                var userId = string.IsNullOrWhiteSpace(SessionState.UserUuid) ? null : SessionState.UserUuid;

                // Known keys pass through unchanged; any other key, for example "guertel", is sent
                // as "schutzkleidung".
                var itemType = vm.Key switch
                {
                    "helm" => "helm",
                    "jacke" => "jacke",
                    "handschuhe_th" => "handschuhe_th",
                    "handschuhe_pa" => "handschuhe_pa",
                    "hose" => "hose",
                    "stiefel" => "stiefel",
                    _ => "schutzkleidung"
                };

                var dto = new FireDB.Services.WaschmaschineStore.WaescheCreateDto(
                    kleidung_typ: itemType,
                    barcode: vm.Barcode,
                    hersteller: vm.Hersteller == "—" ? null : vm.Hersteller,
                    modell: vm.Modell == "—" ? null : vm.Modell,
                    mitgliedvorname: vorname,
                    mitgliednachname: nachname,
                    mitglied_id: userId
                );

                try
                {
                    await stores.Waschmaschine.CreateAsync(dto);
                }
                catch (HttpRequestException hre) when (hre.StatusCode == HttpStatusCode.Conflict)
                {
                    await UiHost.DisplayAlertAsync("Wäsche", $"Das Teil ({vm.Barcode}) befindet sich bereits in der Wäscherei.", "OK");
                    vm.IsInWaesche = true;
                    BtnWaesche.IsEnabled = false;
                    BtnWaesche.Opacity = 0.4;
                    WeakReferenceMessenger.Default.Send(
                        new AusruestungActionMessage(new AusruestungActionResult(vm.Key, AusruestungAktion.Waesche))
                    );
                    return;
                }

                await UiHost.DisplayAlertAsync("OK", "Teil wurde in die Wäscherei gegeben.", "OK");
                
                vm.IsInWaesche = true;
                BtnWaesche.IsEnabled = false;
                BtnWaesche.Opacity = 0.4;
                
                WeakReferenceMessenger.Default.Send(
                    new AusruestungActionMessage(new AusruestungActionResult(vm.Key, AusruestungAktion.Waesche))
                );

                _isClosing = true;
                await CloseAsync();
            }
            catch (Exception ex)
            {
                await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
            }
        }

        private async void OnDefektClicked(object? sender, EventArgs e)
        {
            if (_isClosing) return;

            _isClosing = true;
            // With no view model the Defekt message is still sent, but with an empty key.
            var key = (BindingContext as AusruestungInfoVM)?.Key ?? string.Empty;

            WeakReferenceMessenger.Default.Send(
                new AusruestungActionMessage(new AusruestungActionResult(key, AusruestungAktion.Defekt))
            );

            await CloseAsync();
        }

        private async void OnCloseClicked(object? sender, EventArgs e)
        {
            if (_isClosing) return;

            _isClosing = true;
            // AusruestungAktion.None with an empty key tells listeners the popup closed without a
            // choice.
            WeakReferenceMessenger.Default.Send(
                new AusruestungActionMessage(new AusruestungActionResult(string.Empty, AusruestungAktion.None))
            );
            await CloseAsync();
        }

		private async void OnBestellenClicked(object? sender, EventArgs e)
		{
		    if (_isClosing) return;
		
		    try
		    {
		        if (BindingContext is not AusruestungInfoVM ctx)
		        {
		            await UiHost.DisplayAlertAsync("Fehler", "Kein Datensatz im Kontext.", "OK");
		            return;
		        }
		
		        var hosting = GetHostingPage();
		        // With no hosting page found, the click does nothing and shows no alert.
		        if (hosting is null)
		            return;
		
		        // The order popup gets the same view model; _isClosing is not set, so this popup
		        // stays usable after the order popup returns.
		        var popup = new Views.Popups.BestellungPopup(ctx);
		
		        await hosting.ShowPopupAsync(popup);
		    }
		    catch (Exception ex)
		    {
		        await UiHost.DisplayAlertAsync("Fehler", ex.Message, "OK");
		    }
		}
    }
}
