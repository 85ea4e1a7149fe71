/*
 * Builds three inventory screens on the Inventory view base. The stock view shows either a list of
 * stock positions or one position's detail, depending on whether a stock id was set. From the
 * detail, receipts, issues and corrections are booked through prompt dialogs and then redrawn. The
 * location view draws a collapsible tree of locations. The search view shows assets, articles and
 * stock matching a free-text query. Every view clears and rebuilds its Body on each Render and
 * delegates loading to its view model.
 */
using FireDB.Client.Inventory.ViewModels;
using FireDB.PIM.Controls;
using FireDB.PIM.Navigation;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Colors=Microsoft.Maui.Graphics.Colors;
using FireDB.Shared.DTOs.Inventory;

namespace FireDB.PIM.Views;

public sealed class InventoryStockView : InventoryViewBase<StockViewModel>{
 /// <summary>
 /// The search entry is created once and reused across renders, so typed text survives every list
 /// rebuild and feeds the next list load.
 /// </summary>
 Guid? stockId; readonly Entry search; public InventoryStockView(StockViewModel vm,IPimNavigationService nav):base(vm,nav,"Bestand"){search=new Entry{Placeholder="Artikel oder Kategorie suchen",MinimumHeightRequest=44,BackgroundColor=Colors.White};}
 /// <summary>
 /// LoadAsync picks detail mode once SetStockId has been called; otherwise it loads the first 100
 /// items sorted by name ascending, filtered by the search text. IsEmpty is true only in list mode
 /// when a loaded page has zero items; a null page does not count as empty.
 /// </summary>
 public void SetStockId(Guid id){stockId=id;} protected override async Task LoadAsync(CancellationToken ct){if(stockId is{} id)await ViewModel.LoadDetailAsync(id,ct);else await ViewModel.LoadAsync(new(search.Text,null,null,"name","asc",0,100),ct);} protected override bool IsEmpty()=>stockId is null&&ViewModel.Page?.Items is{Count:0};
 /// <summary>
 /// In detail mode with no selected stock yet, the Body stays cleared and nothing is drawn.
 /// </summary>
 protected override void Render(){InventoryVisual.Clear(Body);if(stockId is null){RenderList();return;}InventoryStockSummaryDto? s=ViewModel.SelectedStock;if(s is null)return;
 Workspace.SetHeader(new InventoryManagementHeader(s.ArticleName,$"Bestand · {s.CategoryName}",null,RefreshAction()));
 InventorySection position=new("Bestandsposition","Mengenbasierter Bestand; Eigentümer, Ortswehr und Standort bleiben eigenständige Dimensionen.");
 position.Fields.Add(new InventoryFieldDisplay("Artikel",s.ArticleName));position.Fields.Add(new InventoryFieldDisplay("Kategorie",s.CategoryName));position.Fields.Add(new InventoryFieldDisplay("Aktueller Bestand",$"{s.Quantity:N4} {s.Unit}"));position.Fields.Add(new InventoryFieldDisplay("Eigentümer",s.OwnerName));position.Fields.Add(new InventoryFieldDisplay("Ortswehr",s.OrtswehrName??"–"));position.Fields.Add(new InventoryFieldDisplay("Standort",s.LocationName));Body.Add(position);
 InventorySection booking=new("Bestandsbewegung","Zugang, Entnahme und Korrektur erzeugen jeweils eine append-only Bestandsbewegung.");
 // Each of the three buttons passes all three to BookAsync so that any booking can disable the
 // whole group while it runs.
 if(ViewModel.CanManageStock){var receive=InventoryVisual.Action("Zugang buchen");var issue=InventoryVisual.Action("Entnahme buchen",false);var adjust=InventoryVisual.Action("Bestandskorrektur",false);foreach(var b in new[]{receive,issue,adjust})b.IsEnabled=!ViewModel.IsBusy;receive.Clicked+=async(_,_)=>await BookAsync("receive",receive,issue,adjust);issue.Clicked+=async(_,_)=>await BookAsync("issue",receive,issue,adjust);adjust.Clicked+=async(_,_)=>await BookAsync("adjust",receive,issue,adjust);booking.Actions.Add(receive);booking.Actions.Add(issue);booking.Actions.Add(adjust);}else booking.Fields.Add(new InventoryFieldDisplay("Aktionen","Keine Berechtigung für Bestandsbewegungen"));Body.Add(booking);
 InventorySection timeline=new("Letzte Bewegungen","Die vollständige Bewegungshistorie bleibt serverseitig unveränderlich erhalten.");
 timeline.Fields.Add(new InventoryFieldDisplay("Letzter Zugang",s.LastReceiptAt?.LocalDateTime.ToString("g")??"–"));timeline.Fields.Add(new InventoryFieldDisplay("Letzter Abgang",s.LastIssueAt?.LocalDateTime.ToString("g")??"–"));Body.Add(timeline);
 // The paging buttons await the view model and then call Render themselves, because the page of
 // movements changes without going through LoadAsync.
 if(ViewModel.Timeline is not null){Body.Add(Text("Bewegungsverlauf",true));AddTimeline(Body,ViewModel.Timeline);var navigation=new HorizontalStackLayout{Spacing=8};var previous=InventoryVisual.Action("Zurück",false);previous.IsEnabled=ViewModel.CanLoadPreviousTimeline&&!ViewModel.IsBusy;var next=InventoryVisual.Action("Weiter",false);next.IsEnabled=ViewModel.CanLoadNextTimeline&&!ViewModel.IsBusy;previous.Clicked+=async(_,_)=>{await ViewModel.LoadPreviousTimelineAsync();Render();};next.Clicked+=async(_,_)=>{await ViewModel.LoadNextTimelineAsync();Render();};navigation.Add(previous);navigation.Add(next);Body.Add(navigation);}
 }
 /// <summary>
 /// Removing the handler before adding it keeps exactly one subscription. Otherwise every list
 /// render would attach another handler, and one Enter press would trigger several reloads.
 /// </summary>
 void RenderList(){search.Style=InventoryVisual.Resource<Style>("PimSearchEntry");search.Completed-=SearchCompleted;search.Completed+=SearchCompleted;
 var select=InventoryVisual.HeaderAction("Bestand auswählen",false);select.Clicked+=async(_,_)=>await ReloadAsync();Workspace.SetHeader(new InventoryManagementHeader("Kein Bestand ausgewählt","Mengenbasierter Bestand",search,select,RefreshAction()));
 // Quantity and unit get fixed widths of 95 and 75; the other five columns share the remaining
 // space by star weight. Clicking a row navigates to that row's StockId.
 var table=new InventoryDataTable(new[]{"Artikel","Kategorie","Menge","Einheit","Eigentümer","Ortswehr","Standort"},new[]{new GridLength(1.7,GridUnitType.Star),new GridLength(1.2,GridUnitType.Star),new GridLength(95),new GridLength(75),new GridLength(1.3,GridUnitType.Star),new GridLength(1.1,GridUnitType.Star),new GridLength(1.2,GridUnitType.Star)});foreach(var s in ViewModel.Page?.Items??Array.Empty<InventoryStockSummaryDto>())table.AddRow(new[]{s.ArticleName,s.CategoryName,s.Quantity.ToString("N4"),s.Unit,s.OwnerName,s.OrtswehrName??"–",s.LocationName},()=>Navigation.OpenStock(s.StockId));Body.Add(table);
 }
 async void SearchCompleted(object? sender,EventArgs e)=>await ReloadAsync();
 /// <summary>
 /// Does nothing without a selected stock, without a page to show dialogs on, or while the view
 /// model is busy. Any operation other than "receive" or "issue" is treated as a correction.
 /// </summary>
 async Task BookAsync(string operation,params Button[] controls){InventoryStockSummaryDto? stock=ViewModel.SelectedStock;Page? page=Window?.Page;if(stock is null||page is null||ViewModel.IsBusy)return;
 string title=operation switch{"receive"=>"Zugang buchen","issue"=>"Entnahme buchen",_=>"Bestandskorrektur"};string label=operation=="adjust"?"Korrektur als Delta (+/-)":"Menge";
 // Receipts and issues need a positive amount, while a correction needs any nonzero delta. For
 // example, "-3" is accepted for "adjust" but rejected for "issue". Any input that TryParseDecimal
 // rejects shows the same alert.
 string? quantityText=await page.DisplayPromptAsync(title,$"{label} in {stock.Unit}","OK","Cancel",maxLength:30,keyboard:Keyboard.Numeric);if(!ProcurementUi.TryParseDecimal(quantityText,out decimal quantity)||operation!="adjust"&&quantity<=0||operation=="adjust"&&quantity==0){await page.DisplayAlert(title,"Bitte geben Sie eine gültige, von 0 verschiedene Menge ein.","OK");return;}
 // The reason is optional except for corrections. A cancelled or blank reason prompt aborts a
 // correction.
 string? reason=await page.DisplayPromptAsync(title,operation=="adjust"?"Grund (Pflichtfeld)":"Grund / Verwendungszweck (optional)","OK","Cancel",maxLength:500);if(operation=="adjust"&&string.IsNullOrWhiteSpace(reason)){await page.DisplayAlert(title,"Für eine Bestandskorrektur ist ein Grund erforderlich.","OK");return;}
 // Only the preview negates issues: issuing 5 from 12 shows "-5" and an expected 7. The view model
 // still receives the positive 5. Choosing "Abbrechen" returns false and ends without booking.
 decimal delta=operation=="issue"?-quantity:quantity;if(!await page.DisplayAlert($"{title} bestätigen",$"Artikel: {stock.ArticleName}\nBuchung: {delta:+0.####;-0.####} {stock.Unit}\nAktuell: {stock.Quantity:N4} {stock.Unit}\nErwartet: {stock.Quantity+delta:N4} {stock.Unit}\nEigentümer: {stock.OwnerName}\nOrtswehr: {stock.OrtswehrName??"–"}\nStandort: {stock.LocationName}"+(string.IsNullOrWhiteSpace(reason)?"":"\nGrund: "+reason.Trim())+"\n\nMaßgeblich ist der anschließend vom Server geladene Bestand.",operation=="adjust"?"Korrektur buchen":"Buchen","Abbrechen"))return;
 // A fresh Guid is made per confirmed booking and handed to the view model alongside the amount.
 // The disabled buttons are not re-enabled here. Render replaces them with new buttons whose state
 // follows IsBusy.
 foreach(Button b in controls)b.IsEnabled=false;Guid key=Guid.NewGuid();if(operation=="receive")await ViewModel.ReceiveAsync(quantity,reason,key);else if(operation=="issue")await ViewModel.IssueAsync(quantity,reason,key);else await ViewModel.AdjustAsync(quantity,reason,key);Render();
 }
}
/// <summary>
/// Node builds the tree recursively; each level sits inside a hidden layout indented 20 units from
/// its parent. Only nodes with children get the "▸" marker and toggle visibility on click.
/// </summary>
public sealed class InventoryLocationTreeView : InventoryViewBase<LocationTreeViewModel>{public InventoryLocationTreeView(LocationTreeViewModel vm,IPimNavigationService nav):base(vm,nav,"Standorte"){}protected override Task LoadAsync(CancellationToken ct)=>ViewModel.LoadAsync(ct);protected override bool IsEmpty()=>ViewModel.Roots.Count==0;protected override void Render(){InventoryVisual.Clear(Body);foreach(InventoryLocationTreeNodeDto node in ViewModel.Roots)Body.Add(Node(node,0));} static View Node(InventoryLocationTreeNodeDto node,int depth){var children=new VerticalStackLayout{IsVisible=false,Padding=new Thickness(20,0,0,0)};foreach(var child in node.Children)children.Add(Node(child,depth+1));var button=new Button{Text=$"{(node.Children.Count>0?"▸ ":"")}{node.Name} ({node.LocationType})",HorizontalOptions=LayoutOptions.Fill,MinimumHeightRequest=46};button.Clicked+=(_,_)=>{if(node.Children.Count>0)children.IsVisible=!children.IsVisible;};return new VerticalStackLayout{Children={button,children}};}}
/// <summary>
/// Render clears the Body, which also removes the search entry, so it is detached and re-added
/// first to keep the same control. Both Enter and LoadAsync copy the text into Query before
/// searching. The empty state appears only when all three result lists are empty and a query was
/// typed.
/// </summary>
public sealed class InventorySearchView : InventoryViewBase<SearchViewModel>{readonly Entry search;public InventorySearchView(SearchViewModel vm,IPimNavigationService nav):base(vm,nav,"Inventarsuche"){search=new Entry{Placeholder="Inventarnummer, Identifier, Barcode, Seriennummer, RFID, Artikel oder Kategorie",MinimumHeightRequest=44,BackgroundColor=Colors.White};search.Completed+=async(_,_)=>{ViewModel.Query=search.Text??"";await ReloadAsync();};Body.Add(search);}protected override Task LoadAsync(CancellationToken ct){ViewModel.Query=search.Text??"";return ViewModel.SearchAsync(ct);}protected override bool IsEmpty()=>ViewModel.Result is{Assets.Count:0,Articles.Count:0,Stocks.Count:0}&&!string.IsNullOrWhiteSpace(search.Text);protected override void Render(){InventoryVisual.Clear(Body);Body.Add(InventoryVisual.Detach(search));InventorySearchResultDto? r=ViewModel.Result;if(r is null)return;Body.Add(Text("Assets",true));foreach(var a in r.Assets){Button b=new(){Text=$"{a.InventoryNumber} | {a.ArticleName}"};b.Clicked+=(_,_)=>Navigation.OpenAsset(a.AssetId);Body.Add(b);}Body.Add(Text("Artikel",true));foreach(var a in r.Articles){Button b=new(){Text=$"{a.Name} | {a.ArticleNumber}"};b.Clicked+=(_,_)=>Navigation.OpenArticle(a.ArticleId);Body.Add(b);}Body.Add(Text("Bestand",true));foreach(var s in r.Stocks){Button b=new(){Text=$"{s.ArticleName} | {s.Quantity} {s.Unit}"};b.Clicked+=(_,_)=>Navigation.OpenStock(s.StockId);Body.Add(b);}}}
