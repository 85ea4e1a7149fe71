/*
 * Lets the user choose the AAO category and items for the current editor element in a dialog and
 * writes the choice back. The button handler seeds an AAOAuswahlViewModel from
 * EditorElementAuswahl and gives it a confirm command. ShowAAODialog shows the dialog, then runs
 * that command when the TaskCompletionSource completes.
 */
using FELIS.ViewModels;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FELIS.Models;
using FELIS.ViewModels.AAOInput;
using FELIS.Services;
using FireDB.ViewModels;
using FELIS;
using FELIS.Components;
using FireDB.Client;
using FireDB.Client.Models;
using System.Text.Json;
using FireDB.Shared;
using FireDB.Components;

namespace FireDB.Views
{
    public partial class View_AAO : ContentView, INotifyPropertyChanged
    {
        private void EditorAddAaoButton_Click(object sender, EventArgs e)
        {
            var vm = new AAOAuswahlViewModel();
            vm.SelectedUeberkategorie = this.EditorElementAuswahl.AAOKategorie;
            vm.GewaehlteItems.Replace(this.EditorElementAuswahl.AAOItems);

            // The category is taken from the view model and the items from the command argument.
            vm.BestätigenCommand = new Command<AAOItem[]>(items =>
            {
                this.EditorElementAuswahl.AAOKategorie = vm.SelectedUeberkategorie;
                this.EditorElementAuswahl.AAOItems.Replace(items);
            });
            ShowAAODialog(vm);
        }

        private void ShowAAODialog(AAOAuswahlViewModel viewModel)
        {
            // The dialog appears only if the host page is a ContentPage whose Content is a
            // View.IDialogHost; otherwise tcs never completes. The continuation runs on the UI
            // context and only on success, so a cancelled or faulted dialog leaves the element
            // unchanged.
            var tcs = new TaskCompletionSource<object>();
            ((AaoDialogHost.Current as ContentPage)?.Content as View.IDialogHost)?.ShowDialog(new AcceptableView_AAO_Auswahl(viewModel), tcs);

            // Result
            tcs.Task.ContinueWith(e => viewModel.BestätigenCommand.Execute(viewModel.GewaehlteItems.ToArray()), new CancellationToken(), TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public new event PropertyChangedEventHandler PropertyChanged
        {
            add => base.PropertyChanged += value;
            remove => base.PropertyChanged -= value;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => base.OnPropertyChanged(propertyName);
    }
}
