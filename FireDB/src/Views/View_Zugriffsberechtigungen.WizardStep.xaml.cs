/*
 * Backs a wizard step that, once a firefighter is selected in the shared wizard context, fetches
 * that person's diary card for today and uses it to decide where the next step's data comes from.
 * The constructor starts the fetch in the background. The continue handler awaits that fetch and
 * retries it once if it failed. It then fills Context.Lrs and Context.DienstSummaryString either
 * from the offline helper's tables or from web service calls, and only then advances the wizard.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace FireDB.Views
{
    public partial class View_Zugriffsberechtigungen : ContentView
    {
        public EinsatzWizardContext Context { get; set; }

        public View_Personal_Summary PersonalSummary { get; }

        /// <summary>
        /// Starts as a completed task, so awaiting it in OnContinueClicked does nothing when no
        /// firefighter was set at construction time.
        /// </summary>
        private Task _dairyCardLoad = Task.CompletedTask;

        public View_Zugriffsberechtigungen(EinsatzWizardContext context)
        {
            Context = context;
            PersonalSummary = new View_Personal_Summary(Context);

            InitializeComponent();

            // Runs in the background, so the constructor returns before DairyCard is loaded;
            // OnContinueClicked awaits it and reads it to choose between the offline store
            // and the web service.
            if (Context.FMHead != null)
            {
                _dairyCardLoad = Task.Run(LoadDairyCardAsync);
            }
        }

        private async Task LoadDairyCardAsync()
        {
            // The same UTC date fills both date segments, so the query covers a single day. The
            // kind value and the firefighter id are encrypted before they go into the URL.
            DateTime limit = DateTime.UtcNow.Date;
            DairyCard = await FireDB_Helpers.ApiClientProvider.Instance.CurrentHttp
                .GetFromJsonAsync<DairyCardModel>($"api/Dairy/open-fm-on-date/{FireDB_Helpers.EncryptString(((int)KVPs.KemType.Feuerwehrmann).ToString())}/{limit:yyyy-MM-dd}/{limit:yyyy-MM-dd}/12/0/{FireDB_Helpers.EncryptString($"{Context.FMHead.FMID}")}");
        }

        private async void OnContinueClicked(object sender, EventArgs e)
        {
            if (Context.FMHead == null)
            {
                await Application.Current.MainPage.DisplayAlert(
                    "Fehler",
                    "Es wurde noch kein Feuerwehrmann ausgewählt.",
                    "OK");
                return;
            }

            try
            {
                // Errors from the background load are swallowed here; a failure just leaves
                // DairyCard null and leads to the retry below.
                await _dairyCardLoad;
            }
            catch (Exception)
            {
            }

            if (DairyCard == null)
            {
                try
                {
                    // Second and last attempt; if it also fails or yields null, the alert below
                    // ends the handler before the context is touched.
                    await LoadDairyCardAsync();
                }
                catch (Exception)
                {
                }
            }

            if (DairyCard == null)
            {
                await Application.Current.MainPage.DisplayAlert(
                    "Fehler",
                    "Die Tagebuchkarte konnte nicht geladen werden.",
                    "OK");
                return;
            }

            // Both fields are reset before filling, so a repeated click does not append the open
            // tasks twice or keep regions from an earlier run.
            Context.DienstSummaryString = "";

            Context.Lrs =
                [
                ];

            if (DairyCard.IsFromNetPIM)
            {
                var dienstsHelper = DienstearthenHelper.DienstsManager.OfflineInstance;

                // Each LR from the offline tables gets the LGs whose LandratsamtsId equals its
                // LrId; numeric ids are turned into strings for LrModel and LgModel.
                Context.Lrs = [
                    .. dienstsHelper.ReferenceTables.Lrs.ConvertAll(x => new LrModel
                    {
                        LrID = $"{x.LrId}",
                        LrTitle = x.LrName,
                        Lgs = [.. dienstsHelper.ReferenceTables.Lgs
                            .FindAll(lg => lg.LandratsamtsId == x.LrId)
                            .ConvertAll(lg => new LgModel
                            {
                                LgID = $"{lg.LgId}",
                                LgTitle = lg.Name
                            })]
                    })];

                foreach (var t in dienstsHelper.OpenTodosFor($"{Context.FMHead?.FMID}"))
                {
                    // Offline lines show the leader's name, or "Zusatzdienst" when no leader is
                    // set, whereas the online branch prints only the leader's id.
                    Context.DienstSummaryString += $"--> Aktueller Tätigkeitsbericht:\n (von {t.VonDate:dd-MM-yyyy}, {t.FireAlarmType.FireAlarmTypeTitle}, offen, verantwortlicher Offizier: {t.LeaderOfDuty?.FMName ?? "Zusatzdienst"})\n";
                }
            }
            else
            {
                var ApiClient = FireDB_Helpers.ApiClientProvider.Instance.CurrentHttp;

                var s = $"api/LR/all";

                // A null response becomes an empty list, so Context.Lrs is never null after this
                // branch.
                var lrs = await ApiClient.GetFromJsonAsync<List<LrModel>>(s) ?? [];

                Context.Lrs = lrs;

                var open_tasks_of_dairy_card = await ApiClient.GetFromJsonAsync<DairyCardOTATModel>($"api/Dairy/open-by-start/{FireDB_Helpers.EncryptString(Context.FMHead.FMID.ToString())}");

                // OpenTasks is walked as dynamic, so VonDate and FireAlarmType are resolved only
                // at run time and a missing member throws there.
                var TodosJson = (dynamic?)open_tasks_of_dairy_card.OpenTasks;
                foreach (var t in TodosJson)
                {
                    Context.DienstSummaryString += $"--> Aktueller Tätigkeitsbericht:\n (von {t.VonDate:dd-MM-yyyy}, {t.FireAlarmType.FireAlarmTypeTitle}, offen, verantwortlicher Offizier: {t.LeaderOfDutyId})\n";
                }
            }

            // Reached only after Lrs and the summary text have both been set.
            await Context.GoNextAsync();
        }

        private async void OnGoBackClicked(object sender, EventArgs e)
        {
            await Context.GoBackAsync();
        }
    }
}
