/*
 * A MAUI form that collects the data for one new inventory asset and submits it through the view
 * model. Pressing Enter in the search box or changing the category calls ReloadAsync, and
 * LoadAsync passes the search text and chosen category to the view model. Render clears the body
 * and rebuilds it from the loaded articles, context and location tree. The input controls and the
 * identifier list are fields, so their values persist across re-renders. SaveAsync reads the
 * current selections into a create DTO, then opens the new asset or shows an error.
 */
using FireDB.Client.Inventory.ViewModels;
using FireDB.PIM.Controls;
using FireDB.PIM.Navigation;
using FireDB.Shared.DTOs.Inventory;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

namespace FireDB.PIM.Views;

public sealed class InventoryAssetCreateView:InventoryViewBase<AssetCreateViewModel>
{
 private readonly Entry articleSearch=new(){Placeholder="Artikel suchen",BackgroundColor=Colors.White};
 private readonly Picker category=new(){Title="Kategorie (alle)",BackgroundColor=Colors.White};
 private readonly Picker article=new(){Title="Artikel (Individual Asset)",BackgroundColor=Colors.White};
 private readonly Picker condition=new(){Title="Zustand",ItemsSource=new[]{"Neu","Sehr gut","Gut","Gebraucht","Beschädigt"},BackgroundColor=Colors.White};
 private readonly Entry note=new(){Placeholder="Optionale Bemerkung",MaxLength=1000,BackgroundColor=Colors.White};
 private readonly Picker owner=new(){Title="Owner",BackgroundColor=Colors.White};
 private readonly Picker station=new(){Title="Ortswehr (optional)",BackgroundColor=Colors.White};
 private readonly Picker location=new(){Title="Standort (optional)",BackgroundColor=Colors.White};
 private readonly Picker identifierType=new(){Title="Identifier-Typ",ItemsSource=new[]{"FireDbBarcode","ManufacturerBarcode","SerialNumber","RFID","ExternalIdentifier"},BackgroundColor=Colors.White};
 private readonly Entry identifierValue=new(){Placeholder="Identifier (optional)",BackgroundColor=Colors.White};
 private readonly VerticalStackLayout identifierList=new(){Spacing=4};
 /// <summary>
 /// Identifiers collected so far. They are sent with the save, and each row's remove button deletes
 /// its entry from this list.
 /// </summary>
 private readonly List<InventoryAssetIdentifierCreateDto> identifiers=new();
 private readonly Label validation=Text("",false);
 private readonly Button save=new(){Text="Asset anlegen",MinimumHeightRequest=48};
 private bool submitting;
 /// <summary>
 /// Set while Render replaces the category items and selection, so the SelectedIndexChanged handler
 /// does not start another reload for those changes.
 /// </summary>
 private bool rendering;
 /// <summary>
 /// Null means no category filter. The "Alle Kategorien" entry carries Guid.Empty and maps back to
 /// null.
 /// </summary>
 private Guid? selectedCategory;

 public InventoryAssetCreateView(AssetCreateViewModel vm,IPimNavigationService nav):base(vm,nav,"Neues Asset")
 {
  articleSearch.Completed+=async(_,_)=>await ReloadAsync();
  category.SelectedIndexChanged+=async(_,_)=>{if(rendering)return;selectedCategory=category.SelectedItem is CategoryChoice x&&x.Id!=Guid.Empty?x.Id:null;await ReloadAsync();};
  save.Clicked+=SaveAsync;
 }

 protected override Task LoadAsync(CancellationToken ct)=>ViewModel.LoadAsync(articleSearch.Text,selectedCategory,ct);

 protected override void Render()
 {
  InventoryVisual.Clear(Body);
  rendering=true;
  article.ItemsSource=ViewModel.Articles?.Items.ToList();
  article.ItemDisplayBinding=new Binding(nameof(InventoryArticleSummaryDto.Name));
  // Category choices come only from the articles currently loaded, one per distinct CategoryId and
  // sorted by name. For example, three articles in two categories give two entries plus the
  // leading "all" entry.
  var categories=ViewModel.Articles?.Items.Select(x=>new CategoryChoice(x.CategoryId,x.CategoryName)).DistinctBy(x=>x.Id).OrderBy(x=>x.Name).ToList()??new();
  categories.Insert(0,new CategoryChoice(Guid.Empty,"Alle Kategorien"));
  category.ItemsSource=categories;
  category.ItemDisplayBinding=new Binding(nameof(CategoryChoice.Name));
  // Restores the previous choice. If that category is missing from the new list, or no filter is
  // set, this falls back to the "all" entry at index 0.
  category.SelectedItem=categories.FirstOrDefault(x=>x.Id==selectedCategory)??categories[0];
  rendering=false;
  owner.ItemsSource=ViewModel.Context?.Owners.ToList();owner.ItemDisplayBinding=new Binding(nameof(InventoryOwnerOptionDto.DisplayName));
  station.ItemsSource=ViewModel.Context?.Stations.ToList();station.ItemDisplayBinding=new Binding(nameof(InventoryStationOptionDto.DisplayName));
  location.ItemsSource=Flatten(ViewModel.Locations).ToList();location.ItemDisplayBinding=new Binding(nameof(LocationChoice.Name));
  // A missing context hides the save button, the same as CanCreate being false.
  save.IsVisible=ViewModel.Context?.CanCreate??false;

  Body.Add(Text("1 · Artikel",true));Body.Add(articleSearch);Body.Add(category);Body.Add(article);
  Body.Add(Text("2 · Asset",true));Body.Add(Text("Inventarnummer: wird beim Speichern erzeugt"));Body.Add(Text("Status: Inventoried"));Body.Add(condition);Body.Add(note);
  Body.Add(Text("3 · Organisation",true));Body.Add(owner);Body.Add(station);Body.Add(location);
  Body.Add(Text("4 · Identifier",true));Body.Add(identifierType);Body.Add(identifierValue);
  var addIdentifier=new Button{Text="Identifier hinzufügen"};addIdentifier.Clicked+=(_,_)=>AddIdentifier();Body.Add(addIdentifier);Body.Add(identifierList);
  // identifierList is a reused field, so its rows are rebuilt from the list after each body clear.
  RenderIdentifiers();
  Body.Add(Text("5 · Zusammenfassung",true));Body.Add(validation);Body.Add(save);
  var cancel=new Button{Text="Abbrechen"};cancel.Clicked+=(_,_)=>Navigation.OpenAssets();Body.Add(cancel);
 }

 private async void SaveAsync(object? sender,EventArgs args)
 {
  // Ignores clicks while a create request is still pending. The button is also disabled below.
  if(submitting)return;
  if(article.SelectedItem is not InventoryArticleSummaryDto a||owner.SelectedItem is not InventoryOwnerOptionDto o){validation.Text="Artikel und Owner sind Pflichtfelder.";return;}
  // Text still in the identifier box is added before saving. If no type is chosen, AddIdentifier
  // returns false and the save stops with a message.
  if(!string.IsNullOrWhiteSpace(identifierValue.Text)&&!AddIdentifier())return;
  submitting=true;save.IsEnabled=false;validation.Text="Asset wird angelegt …";
  try
  {
   // Station, location and condition become null when nothing is selected in them.
   var result=await ViewModel.CreateAsync(new InventoryAssetCreateDto(a.ArticleId,o.LegalEntityId,(station.SelectedItem as InventoryStationOptionDto)?.OrtswehrId,(location.SelectedItem as LocationChoice)?.Id,condition.SelectedItem?.ToString(),note.Text?.Trim(),identifiers));
   if(result!=null)Navigation.OpenAsset(result.AssetId);else validation.Text=ViewModel.Error?.Message??"Das Asset konnte nicht angelegt werden.";
  }
  finally{submitting=false;save.IsEnabled=true;}
 }

 /// <summary>
 /// Walks the tree depth-first, emitting each parent before its children and showing each node by
 /// its Path.
 /// </summary>
 private static IEnumerable<LocationChoice> Flatten(IEnumerable<InventoryLocationTreeNodeDto> nodes)
 {foreach(var n in nodes){yield return new(n.LocationId,n.Path);foreach(var c in Flatten(n.Children))yield return c;}}

 private sealed record LocationChoice(Guid Id,string Name);
 private sealed record CategoryChoice(Guid Id,string Name);

 private bool AddIdentifier()
 {
  // An empty value does nothing but still counts as success, so SaveAsync can continue.
  if(string.IsNullOrWhiteSpace(identifierValue.Text))return true;
  var type=identifierType.SelectedItem as string;if(type is null){validation.Text="Bitte einen Identifier-Typ wählen.";return false;}
  // Only FireDbBarcode gets a special family. Other types are lowercased, for example
  // "SerialNumber" becomes "serialnumber".
  var family=type=="FireDbBarcode"?"firedb":type.ToLowerInvariant();
  // Clearing the box keeps a later save from adding the same value a second time.
  identifiers.Add(new InventoryAssetIdentifierCreateDto(type,family,identifierValue.Text.Trim(),null,false));identifierValue.Text=string.Empty;RenderIdentifiers();return true;
 }

 private void RenderIdentifiers()
 {
  identifierList.Clear();
  // Iterates over a copy. Each remove handler captures its own item and re-renders the rows
  // afterwards.
  foreach(var item in identifiers.ToList())
  {
   var row=new HorizontalStackLayout{Spacing=8};row.Add(Text($"{item.IdentifierType}: {item.Value}"));
   var remove=new Button{Text="Entfernen"};remove.Clicked+=(_,_)=>{identifiers.Remove(item);RenderIdentifiers();};row.Add(remove);identifierList.Add(row);
  }
 }
}
