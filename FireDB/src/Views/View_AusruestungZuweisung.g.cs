namespace FireDB.Views;

using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

public partial class View_AusruestungZuweisung : global::Microsoft.Maui.Controls.ContentView
{
    private AbsoluteLayout RootHost;
    private ImageButton BtnBarcodeSwitch;
    private Entry EntBarcode, FltPoolTyp, FltPoolModell, FltPoolGroesse, EntMitgliedQuery;
    private SearchBar SbPoolSearch, SbMemberPickSearch;
    private Label LblPoolCount, LblOverlayTitle, LblMemberPickCount, LblOwnersTitle;
    private CollectionView CvPool, CvBarcodeResult, CvMitgliederLive, CvOverlayItems, CvMemberPick, CvBarcodeOwners;
    private Picker PkMitglieder;
    private Grid OverlayHost, OverlayMemberPick, OverlayBarcodeOwners;

    // Item templates of the lists, built by the row template classes of the other pieces.
    private object LoadDataTemplate() => new BindingScopeState { root = this }.LoadDataTemplate();
    private object LoadDataTemplate_1() => new ItemGridTemplate { root = this }.LoadDataTemplate();
    private object LoadDataTemplate_2() => new GridItemTemplateBuilder().LoadDataTemplate();
    private object LoadDataTemplate_3() => new OverlayRowTemplate { root = this }.LoadDataTemplate();
    private object LoadDataTemplate_4() => new MemberRowTemplate().LoadDataTemplate();
    private object LoadDataTemplate_5() => new RowTemplateFactory().LoadDataTemplate();
    private sealed partial class BindingScopeState { internal View_AusruestungZuweisung root; }
    private sealed partial class ItemGridTemplate { internal View_AusruestungZuweisung root; }
    private sealed partial class OverlayRowTemplate { internal View_AusruestungZuweisung root; }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("RootHost")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("BtnBarcodeSwitch")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("EntBarcode")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("SbPoolSearch")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("LblPoolCount")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("FltPoolTyp")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("FltPoolModell")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("FltPoolGroesse")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("CvPool")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("CvBarcodeResult")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("EntMitgliedQuery")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("PkMitglieder")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("CvMitgliederLive")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("OverlayHost")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("LblOverlayTitle")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("CvOverlayItems")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("OverlayMemberPick")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("SbMemberPickSearch")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("LblMemberPickCount")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("CvMemberPick")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("OverlayBarcodeOwners")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("LblOwnersTitle")]
    [global::System.Diagnostics.CodeAnalysis.MemberNotNull("CvBarcodeOwners")]
    private void InitializeComponent()
    {
    global::Microsoft.Maui.Controls.Internals.INameScope nameScope =
        global::Microsoft.Maui.Controls.Internals.NameScope.GetNameScope(this) ??
            new global::Microsoft.Maui.Controls.Internals.NameScope();
    global::Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(this, nameScope);
    
    global::Microsoft.Maui.Controls.AbsoluteLayout 
        rootHost = new global::Microsoft.Maui.Controls.AbsoluteLayout();
    nameScope.RegisterName("RootHost", rootHost);
    if(rootHost.StyleId == null)
        rootHost.StyleId = "RootHost";
    
    global::Microsoft.Maui.Controls.Grid 
        barcodeHost = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Grid 
        barcodePanel = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.HorizontalStackLayout 
        barcodeRow = new global::Microsoft.Maui.Controls.HorizontalStackLayout();
    
    global::Microsoft.Maui.Controls.ImageButton 
        videoPlayBtn = new global::Microsoft.Maui.Controls.ImageButton();
    nameScope.RegisterName("BtnBarcodeSwitch", videoPlayBtn);
    if(videoPlayBtn.StyleId == null)
        videoPlayBtn.StyleId = "BtnBarcodeSwitch";
    
    global::Microsoft.Maui.Controls.Entry 
        entBarcode = new global::Microsoft.Maui.Controls.Entry();
    nameScope.RegisterName("EntBarcode", entBarcode);
    if(entBarcode.StyleId == null)
        entBarcode.StyleId = "EntBarcode";
    
    global::Microsoft.Maui.Controls.Button 
        btnBarcodeSearch = new global::Microsoft.Maui.Controls.Button();
    
    global::Microsoft.Maui.Controls.Grid 
        contentGrid = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Frame 
        poolCard = new global::Microsoft.Maui.Controls.Frame();
    
    global::Microsoft.Maui.Controls.Grid 
        poolGrid = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Label 
        poolTitle = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Grid 
        poolSearchRow = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.SearchBar 
        sbPoolSearch = new global::Microsoft.Maui.Controls.SearchBar();
    nameScope.RegisterName("SbPoolSearch", sbPoolSearch);
    if(sbPoolSearch.StyleId == null)
        sbPoolSearch.StyleId = "SbPoolSearch";
    
    global::Microsoft.Maui.Controls.Label 
        lblPoolCount = new global::Microsoft.Maui.Controls.Label();
    nameScope.RegisterName("LblPoolCount", lblPoolCount);
    if(lblPoolCount.StyleId == null)
        lblPoolCount.StyleId = "LblPoolCount";
    
    global::Microsoft.Maui.Controls.Grid 
        PoolHeaderRow = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Entry 
        fltPoolType = new global::Microsoft.Maui.Controls.Entry();
    nameScope.RegisterName("FltPoolTyp", fltPoolType);
    if(fltPoolType.StyleId == null)
        fltPoolType.StyleId = "FltPoolTyp";
    
    global::Microsoft.Maui.Controls.Entry 
        fltPoolModel = new global::Microsoft.Maui.Controls.Entry();
    nameScope.RegisterName("FltPoolModell", fltPoolModel);
    if(fltPoolModel.StyleId == null)
        fltPoolModel.StyleId = "FltPoolModell";
    
    global::Microsoft.Maui.Controls.Entry 
        fltPoolSize = new global::Microsoft.Maui.Controls.Entry();
    nameScope.RegisterName("FltPoolGroesse", fltPoolSize);
    if(fltPoolSize.StyleId == null)
        fltPoolSize.StyleId = "FltPoolGroesse";
    
    global::Microsoft.Maui.Controls.Grid 
        poolHeader = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Label 
        PoolHeaderTypeLbl = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Label 
        PoolHeaderModelLbl = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Label 
        PoolHeaderSizeLbl = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Label 
        PoolHeaderCountLbl = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Label 
        PoolHeaderActionLbl = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.CollectionView 
        cvPool = new global::Microsoft.Maui.Controls.CollectionView();
    nameScope.RegisterName("CvPool", cvPool);
    if(cvPool.StyleId == null)
        cvPool.StyleId = "CvPool";
    
    global::Microsoft.Maui.Controls.Label 
        PoolEmptyLabel = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Grid 
        rightPanel = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Frame 
        frmBarcode = new global::Microsoft.Maui.Controls.Frame();
    
    global::Microsoft.Maui.Controls.Grid 
        barcodeCardGrid = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Label 
        lblBarcodeHeader = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Label 
        lblBarcodeState = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.CollectionView 
        cvBarcodeResult = new global::Microsoft.Maui.Controls.CollectionView();
    nameScope.RegisterName("CvBarcodeResult", cvBarcodeResult);
    if(cvBarcodeResult.StyleId == null)
        cvBarcodeResult.StyleId = "CvBarcodeResult";
    
    global::Microsoft.Maui.Controls.Label 
        BarcodeEmptyLabel = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Frame 
        frmMitglied = new global::Microsoft.Maui.Controls.Frame();
    
    global::Microsoft.Maui.Controls.Grid 
        mitgliedGrid = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Label 
        lblMitgliedHeader = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Grid 
        mitgliedSearchRow = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Entry 
        entMitgliedQuery = new global::Microsoft.Maui.Controls.Entry();
    nameScope.RegisterName("EntMitgliedQuery", entMitgliedQuery);
    if(entMitgliedQuery.StyleId == null)
        entMitgliedQuery.StyleId = "EntMitgliedQuery";
    
    global::Microsoft.Maui.Controls.Picker 
        pkMitglieder = new global::Microsoft.Maui.Controls.Picker();
    nameScope.RegisterName("PkMitglieder", pkMitglieder);
    if(pkMitglieder.StyleId == null)
        pkMitglieder.StyleId = "PkMitglieder";
    
    global::Microsoft.Maui.Controls.CollectionView 
        cvMitgliederLive = new global::Microsoft.Maui.Controls.CollectionView();
    nameScope.RegisterName("CvMitgliederLive", cvMitgliederLive);
    if(cvMitgliederLive.StyleId == null)
        cvMitgliederLive.StyleId = "CvMitgliederLive";
    
    global::Microsoft.Maui.Controls.Label 
        MitgliedEmptyLabel = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Grid 
        rightPanelFiller = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Grid 
        overlayHost = new global::Microsoft.Maui.Controls.Grid();
    nameScope.RegisterName("OverlayHost", overlayHost);
    if(overlayHost.StyleId == null)
        overlayHost.StyleId = "OverlayHost";
    
    global::Microsoft.Maui.Controls.Frame 
        frmOverlay = new global::Microsoft.Maui.Controls.Frame();
    
    global::Microsoft.Maui.Controls.Grid 
        overlayCardGrid = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Grid 
        overlayHeader = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Label 
        lblOverlayTitle = new global::Microsoft.Maui.Controls.Label();
    nameScope.RegisterName("LblOverlayTitle", lblOverlayTitle);
    if(lblOverlayTitle.StyleId == null)
        lblOverlayTitle.StyleId = "LblOverlayTitle";
    
    global::Microsoft.Maui.Controls.Button 
        btnOverlayClose = new global::Microsoft.Maui.Controls.Button();
    
    global::Microsoft.Maui.Controls.Grid 
        overlayHeaderRow = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Label 
        ovColType = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Label 
        ovColBrand = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Label 
        ovColModel = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Label 
        ovColSize = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Label 
        ovColAction = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.CollectionView 
        cvOverlayItems = new global::Microsoft.Maui.Controls.CollectionView();
    nameScope.RegisterName("CvOverlayItems", cvOverlayItems);
    if(cvOverlayItems.StyleId == null)
        cvOverlayItems.StyleId = "CvOverlayItems";
    
    global::Microsoft.Maui.Controls.Label 
        OverlayEmptyLabel = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Grid 
        overlayMemberPick = new global::Microsoft.Maui.Controls.Grid();
    nameScope.RegisterName("OverlayMemberPick", overlayMemberPick);
    if(overlayMemberPick.StyleId == null)
        overlayMemberPick.StyleId = "OverlayMemberPick";
    
    global::Microsoft.Maui.Controls.Frame 
        frmMemberPick = new global::Microsoft.Maui.Controls.Frame();
    
    global::Microsoft.Maui.Controls.Grid 
        memberPickGrid = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Grid 
        memberPickHeader = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Label 
        memberPickTitle = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Button 
        btnOverlayMemberPickClose = new global::Microsoft.Maui.Controls.Button();
    
    global::Microsoft.Maui.Controls.Grid 
        memberPickSearchRow = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.SearchBar 
        sbMemberPickSearch = new global::Microsoft.Maui.Controls.SearchBar();
    nameScope.RegisterName("SbMemberPickSearch", sbMemberPickSearch);
    if(sbMemberPickSearch.StyleId == null)
        sbMemberPickSearch.StyleId = "SbMemberPickSearch";
    
    global::Microsoft.Maui.Controls.Label 
        lblMemberPickCount = new global::Microsoft.Maui.Controls.Label();
    nameScope.RegisterName("LblMemberPickCount", lblMemberPickCount);
    if(lblMemberPickCount.StyleId == null)
        lblMemberPickCount.StyleId = "LblMemberPickCount";
    
    global::Microsoft.Maui.Controls.CollectionView 
        cvMemberPick = new global::Microsoft.Maui.Controls.CollectionView();
    nameScope.RegisterName("CvMemberPick", cvMemberPick);
    if(cvMemberPick.StyleId == null)
        cvMemberPick.StyleId = "CvMemberPick";
    
    global::Microsoft.Maui.Controls.Label 
        MemberPickEmptyLabel = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Grid 
        overlayBarcodeOwners = new global::Microsoft.Maui.Controls.Grid();
    nameScope.RegisterName("OverlayBarcodeOwners", overlayBarcodeOwners);
    if(overlayBarcodeOwners.StyleId == null)
        overlayBarcodeOwners.StyleId = "OverlayBarcodeOwners";
    
    global::Microsoft.Maui.Controls.Frame 
        frmBarcodeOwners = new global::Microsoft.Maui.Controls.Frame();
    
    global::Microsoft.Maui.Controls.Grid 
        barcodeOwnersGrid = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Grid 
        barcodeOwnersHeader = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Label 
        lblOwnersTitle = new global::Microsoft.Maui.Controls.Label();
    nameScope.RegisterName("LblOwnersTitle", lblOwnersTitle);
    if(lblOwnersTitle.StyleId == null)
        lblOwnersTitle.StyleId = "LblOwnersTitle";
    
    global::Microsoft.Maui.Controls.Button 
        btnOverlayBarcodeClose = new global::Microsoft.Maui.Controls.Button();
    
    global::Microsoft.Maui.Controls.Grid 
        barcodeOwnersHeaderRow = new global::Microsoft.Maui.Controls.Grid();
    
    global::Microsoft.Maui.Controls.Label 
        ownHeaderMember = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.Label 
        ownHeaderAmount = new global::Microsoft.Maui.Controls.Label();
    
    global::Microsoft.Maui.Controls.CollectionView 
        cvBarcodeOwners = new global::Microsoft.Maui.Controls.CollectionView();
    nameScope.RegisterName("CvBarcodeOwners", cvBarcodeOwners);
    if(cvBarcodeOwners.StyleId == null)
        cvBarcodeOwners.StyleId = "CvBarcodeOwners";
    
    global::Microsoft.Maui.Controls.Label 
        OwnersEmptyLabel = new global::Microsoft.Maui.Controls.Label();
    
    RootHost = rootHost;
    BtnBarcodeSwitch = videoPlayBtn;
    EntBarcode = entBarcode;
    SbPoolSearch = sbPoolSearch;
    LblPoolCount = lblPoolCount;
    FltPoolTyp = fltPoolType;
    FltPoolModell = fltPoolModel;
    FltPoolGroesse = fltPoolSize;
    CvPool = cvPool;
    CvBarcodeResult = cvBarcodeResult;
    EntMitgliedQuery = entMitgliedQuery;
    PkMitglieder = pkMitglieder;
    CvMitgliederLive = cvMitgliederLive;
    OverlayHost = overlayHost;
    LblOverlayTitle = lblOverlayTitle;
    CvOverlayItems = cvOverlayItems;
    OverlayMemberPick = overlayMemberPick;
    SbMemberPickSearch = sbMemberPickSearch;
    LblMemberPickCount = lblMemberPickCount;
    CvMemberPick = cvMemberPick;
    OverlayBarcodeOwners = overlayBarcodeOwners;
    LblOwnersTitle = lblOwnersTitle;
    CvBarcodeOwners = cvBarcodeOwners;
    
    global::Microsoft.Maui.Controls.ResourceDictionary resources = new global::Microsoft.Maui.Controls.ResourceDictionary();
    this.Resources = resources;
    resources.Add("TitleCaseDe", new global::FireDB.Converters.TitleCaseGermanConverter());
    
    this.Loaded += this.ContentView_Loaded;
    
    this.SetValue(global::Microsoft.Maui.Controls.Compatibility.Layout.IsClippedToBoundsProperty, 
        false);
    
    rootHost.SetValue(global::Microsoft.Maui.Controls.Layout.IsClippedToBoundsProperty, 
        false);
    
    barcodeHost.SetValue(global::Microsoft.Maui.Controls.AbsoluteLayout.LayoutBoundsProperty, 
        new global::Microsoft.Maui.Graphics.Rect(0d, 0d, 1d, 1d));
    barcodeHost.SetValue(global::Microsoft.Maui.Controls.AbsoluteLayout.LayoutFlagsProperty, 
        global::Microsoft.Maui.Layouts.AbsoluteLayoutFlags.All);
    barcodeHost.SetValue(global::Microsoft.Maui.Controls.Grid.RowDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.RowDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Star
                    }
            });
    
    barcodePanel.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        0);
    barcodePanel.SetValue(global::Microsoft.Maui.Controls.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(0d, 0d, 0d, 8d));
    
    barcodeRow.SetValue(global::Microsoft.Maui.Controls.StackBase.SpacingProperty, 
        8d);
    barcodeRow.SetValue(global::Microsoft.Maui.Controls.View.HorizontalOptionsProperty, 
        global::Microsoft.Maui.Controls.LayoutOptions.Center);
    
    videoPlayBtn.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.Transparent);
    videoPlayBtn.SetValue(global::Microsoft.Maui.Controls.ImageButton.SourceProperty, 
        global::Microsoft.Maui.Controls.ImageSource.FromFile("barcode.png"));
    videoPlayBtn.SetValue(global::Microsoft.Maui.Controls.VisualElement.HeightRequestProperty, 
        45d);
    videoPlayBtn.Clicked += this.BtnBarcodeSwitch_Clicked;
    barcodeRow.Children.Add(videoPlayBtn);
    
    entBarcode.SetValue(global::Microsoft.Maui.Controls.Entry.PlaceholderProperty, 
        "Barcode scannen/eingeben");
    entBarcode.SetValue(global::Microsoft.Maui.Controls.Entry.ReturnTypeProperty, 
        global::Microsoft.Maui.ReturnType.Go);
    entBarcode.Completed += this.BarcodeSearch_Completed;
    entBarcode.SetValue(global::Microsoft.Maui.Controls.InputView.MaxLengthProperty, 
        32);
    entBarcode.SetValue(global::Microsoft.Maui.Controls.View.HorizontalOptionsProperty, 
        global::Microsoft.Maui.Controls.LayoutOptions.Center);
    entBarcode.SetValue(global::Microsoft.Maui.Controls.VisualElement.WidthRequestProperty, 
        320d);
    entBarcode.SetValue(global::Microsoft.Maui.Controls.Entry.FontFamilyProperty, 
        "Courier New");
    entBarcode.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.ForestGreen);
    barcodeRow.Children.Add(entBarcode);
    
    btnBarcodeSearch.SetValue(global::Microsoft.Maui.Controls.Button.TextProperty, 
        "Suchen");
    btnBarcodeSearch.Clicked += this.BarcodeSearch_Clicked;
    barcodeRow.Children.Add(btnBarcodeSearch);
    barcodePanel.Children.Add(barcodeRow);
    barcodeHost.Children.Add(barcodePanel);
    
    contentGrid.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        1);
    contentGrid.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.ColumnDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Star
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Star
                    }
            });
    contentGrid.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnSpacingProperty, 
        12d);
    
    poolCard.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        0);
    poolCard.SetValue(global::Microsoft.Maui.Controls.Compatibility.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(12d));
    poolCard.SetValue(global::Microsoft.Maui.Controls.Frame.HasShadowProperty, 
        true);
    poolCard.SetValue(global::Microsoft.Maui.Controls.Frame.CornerRadiusProperty, 
        12f);
    poolCard.SetValue(global::Microsoft.Maui.Controls.Frame.BorderColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.Grey);
    poolCard.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.NavajoWhite);
    poolCard.SetValue(global::Microsoft.Maui.Controls.Compatibility.Layout.IsClippedToBoundsProperty, 
        false);
    
    poolGrid.SetValue(global::Microsoft.Maui.Controls.Grid.RowDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.RowDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Star
                    }
            });
    poolGrid.SetValue(global::Microsoft.Maui.Controls.Grid.RowSpacingProperty, 
        8d);
    
    poolTitle.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        0);
    poolTitle.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Pool – Ausrüstung / Dienstkleidung / Uniform");
    poolTitle.SetValue(global::Microsoft.Maui.Controls.View.HorizontalOptionsProperty, 
        global::Microsoft.Maui.Controls.LayoutOptions.Center);
    poolTitle.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    poolTitle.SetValue(global::Microsoft.Maui.Controls.Label.FontSizeProperty, 
        16d);
    poolGrid.Children.Add(poolTitle);
    
    poolSearchRow.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        1);
    poolSearchRow.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.ColumnDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Star
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Auto
                    }
            });
    poolSearchRow.SetValue(global::Microsoft.Maui.Controls.View.VerticalOptionsProperty, 
        global::Microsoft.Maui.Controls.LayoutOptions.Center);
    
    sbPoolSearch.SetValue(global::Microsoft.Maui.Controls.SearchBar.PlaceholderProperty, 
        "Suchen (Typ / Hersteller+Modell / Größe)…");
    sbPoolSearch.SetValue(global::Microsoft.Maui.Controls.SearchBar.FontSizeProperty, 
        12d);
    sbPoolSearch.SearchButtonPressed += this.PoolFilter_Changed;
    sbPoolSearch.TextChanged += this.PoolFilter_Changed;
    sbPoolSearch.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.White);
    poolSearchRow.Children.Add(sbPoolSearch);
    
    lblPoolCount.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        1);
    lblPoolCount.SetValue(global::Microsoft.Maui.Controls.View.MarginProperty, 
        new global::Microsoft.Maui.Thickness(5d, 0d, 0d, 0d));
    lblPoolCount.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "(0 Gruppen)");
    lblPoolCount.SetValue(global::Microsoft.Maui.Controls.Label.FontSizeProperty, 
        12d);
    lblPoolCount.SetValue(global::Microsoft.Maui.Controls.VisualElement.OpacityProperty, 
        0.6d);
    lblPoolCount.SetValue(global::Microsoft.Maui.Controls.Label.VerticalTextAlignmentProperty, 
        global::Microsoft.Maui.TextAlignment.Center);
    poolSearchRow.Children.Add(lblPoolCount);
    poolGrid.Children.Add(poolSearchRow);
    
    PoolHeaderRow.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        2);
    PoolHeaderRow.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.ColumnDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = new global::Microsoft.Maui.GridLength(3d, global::Microsoft.Maui.GridUnitType.Star)
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = new global::Microsoft.Maui.GridLength(3d, global::Microsoft.Maui.GridUnitType.Star)
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Auto
                    }
            });
    PoolHeaderRow.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnSpacingProperty, 
        8d);
    
    fltPoolType.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        0);
    fltPoolType.SetValue(global::Microsoft.Maui.Controls.Entry.PlaceholderProperty, 
        "Typ filtern…");
    fltPoolType.TextChanged += this.PoolFilter_Changed;
    fltPoolType.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.White);
    PoolHeaderRow.Children.Add(fltPoolType);
    
    fltPoolModel.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        1);
    fltPoolModel.SetValue(global::Microsoft.Maui.Controls.Entry.PlaceholderProperty, 
        "Modell (Hersteller+Modell) filtern…");
    fltPoolModel.TextChanged += this.PoolFilter_Changed;
    fltPoolModel.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.White);
    PoolHeaderRow.Children.Add(fltPoolModel);
    
    fltPoolSize.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        2);
    fltPoolSize.SetValue(global::Microsoft.Maui.Controls.Entry.PlaceholderProperty, 
        "Größe…");
    fltPoolSize.TextChanged += this.PoolFilter_Changed;
    fltPoolSize.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.White);
    PoolHeaderRow.Children.Add(fltPoolSize);
    poolGrid.Children.Add(PoolHeaderRow);
    
    poolHeader.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        3);
    poolHeader.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.ColumnDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = new global::Microsoft.Maui.GridLength(2d, global::Microsoft.Maui.GridUnitType.Star)
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = new global::Microsoft.Maui.GridLength(3d, global::Microsoft.Maui.GridUnitType.Star)
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = new global::Microsoft.Maui.GridLength(1d, global::Microsoft.Maui.GridUnitType.Star)
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Auto
                    }
            });
    poolHeader.SetValue(global::Microsoft.Maui.Controls.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(6d, 2d));
    poolHeader.SetDynamicResource(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        "SecondaryColor");
    poolHeader.SetValue(global::Microsoft.Maui.Controls.VisualElement.OpacityProperty, 
        0.8d);
    
    PoolHeaderTypeLbl.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        0);
    PoolHeaderTypeLbl.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Typ");
    PoolHeaderTypeLbl.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    
    poolHeader.Children.Add(PoolHeaderTypeLbl);
    
    PoolHeaderModelLbl.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        1);
    PoolHeaderModelLbl.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Modell");
    PoolHeaderModelLbl.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    
    poolHeader.Children.Add(PoolHeaderModelLbl);
    
    PoolHeaderSizeLbl.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        2);
    PoolHeaderSizeLbl.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Größe");
    PoolHeaderSizeLbl.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    
    poolHeader.Children.Add(PoolHeaderSizeLbl);
    
    PoolHeaderCountLbl.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        3);
    PoolHeaderCountLbl.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Anzahl");
    PoolHeaderCountLbl.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    PoolHeaderCountLbl.SetValue(global::Microsoft.Maui.Controls.View.HorizontalOptionsProperty, 
        global::Microsoft.Maui.Controls.LayoutOptions.End);
    
    poolHeader.Children.Add(PoolHeaderCountLbl);
    
    PoolHeaderActionLbl.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        4);
    PoolHeaderActionLbl.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Aktion");
    PoolHeaderActionLbl.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    PoolHeaderActionLbl.SetValue(global::Microsoft.Maui.Controls.View.HorizontalOptionsProperty, 
        global::Microsoft.Maui.Controls.LayoutOptions.End);
    
    poolHeader.Children.Add(PoolHeaderActionLbl);
    poolGrid.Children.Add(poolHeader);
    
    cvPool.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        4);
    cvPool.SetValue(global::Microsoft.Maui.Controls.SelectableItemsView.SelectionModeProperty, 
        global::Microsoft.Maui.Controls.SelectionMode.None);
    cvPool.SetValue(global::Microsoft.Maui.Controls.StructuredItemsView.ItemsLayoutProperty, 
        new global::Microsoft.Maui.Controls.ItemsLayoutTypeConverter().ConvertFromInvariantString("VerticalList"));
    cvPool.SetValue(global::Microsoft.Maui.Controls.StructuredItemsView.ItemSizingStrategyProperty, 
        global::Microsoft.Maui.Controls.ItemSizingStrategy.MeasureAllItems);
    cvPool.SetValue(global::Microsoft.Maui.Controls.ItemsView.VerticalScrollBarVisibilityProperty, 
        global::Microsoft.Maui.ScrollBarVisibility.Always);
    cvPool.SetValue(global::Microsoft.Maui.Controls.View.VerticalOptionsProperty, 
        global::Microsoft.Maui.Controls.LayoutOptions.FillAndExpand);
    cvPool.SetValue(global::Microsoft.Maui.Controls.View.MarginProperty, 
        new global::Microsoft.Maui.Thickness(0d, 0d, 0d, 2d));
    
    PoolEmptyLabel.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Aktuell keine Teile im Pool.");
    PoolEmptyLabel.SetValue(global::Microsoft.Maui.Controls.VisualElement.OpacityProperty, 
        0.7d);
    PoolEmptyLabel.SetValue(global::Microsoft.Maui.Controls.View.HorizontalOptionsProperty, 
        global::Microsoft.Maui.Controls.LayoutOptions.Center);
    PoolEmptyLabel.SetValue(global::Microsoft.Maui.Controls.View.MarginProperty, 
        new global::Microsoft.Maui.Thickness(0d, 8d, 0d, 0d));
    cvPool.SetValue(global::Microsoft.Maui.Controls.ItemsView.EmptyViewProperty, 
        PoolEmptyLabel);
    cvPool.ItemTemplate = new global::Microsoft.Maui.Controls.DataTemplate(LoadDataTemplate)
    {
        
    };
    poolGrid.Children.Add(cvPool);
    poolCard.Content = poolGrid;
    contentGrid.Children.Add(poolCard);
    
    rightPanel.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        1);
    rightPanel.SetValue(global::Microsoft.Maui.Controls.Grid.RowDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.RowDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Star
                    }
            });
    rightPanel.SetValue(global::Microsoft.Maui.Controls.Grid.RowSpacingProperty, 
        12d);
    
    frmBarcode.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        0);
    frmBarcode.SetValue(global::Microsoft.Maui.Controls.Compatibility.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(12d));
    frmBarcode.SetValue(global::Microsoft.Maui.Controls.Frame.HasShadowProperty, 
        true);
    frmBarcode.SetValue(global::Microsoft.Maui.Controls.Frame.CornerRadiusProperty, 
        12f);
    frmBarcode.SetValue(global::Microsoft.Maui.Controls.Frame.BorderColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.Grey);
    frmBarcode.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.NavajoWhite);
    
    barcodeCardGrid.SetValue(global::Microsoft.Maui.Controls.Grid.RowDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.RowDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Star
                    }
            });
    barcodeCardGrid.SetValue(global::Microsoft.Maui.Controls.Grid.RowSpacingProperty, 
        8d);
    
    lblBarcodeHeader.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        0);
    lblBarcodeHeader.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Ergebnis: Barcode");
    lblBarcodeHeader.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    lblBarcodeHeader.SetValue(global::Microsoft.Maui.Controls.Label.FontSizeProperty, 
        16d);
    
    barcodeCardGrid.Children.Add(lblBarcodeHeader);
    
    lblBarcodeState.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        1);
    lblBarcodeState.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Zeigt Status (Pool/Mitglied) des eingegebenen Barcodes.");
    lblBarcodeState.SetValue(global::Microsoft.Maui.Controls.Label.FontSizeProperty, 
        12d);
    lblBarcodeState.SetValue(global::Microsoft.Maui.Controls.VisualElement.OpacityProperty, 
        0.7d);
    
    barcodeCardGrid.Children.Add(lblBarcodeState);
    
    cvBarcodeResult.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        2);
    cvBarcodeResult.SetValue(global::Microsoft.Maui.Controls.SelectableItemsView.SelectionModeProperty, 
        global::Microsoft.Maui.Controls.SelectionMode.Single);
    cvBarcodeResult.SelectionChanged += this.CvBarcodeResult_SelectionChanged;
    cvBarcodeResult.SetValue(global::Microsoft.Maui.Controls.StructuredItemsView.ItemsLayoutProperty, 
        new global::Microsoft.Maui.Controls.ItemsLayoutTypeConverter().ConvertFromInvariantString("VerticalList"));
    cvBarcodeResult.SetValue(global::Microsoft.Maui.Controls.StructuredItemsView.ItemSizingStrategyProperty, 
        global::Microsoft.Maui.Controls.ItemSizingStrategy.MeasureAllItems);
    BarcodeEmptyLabel.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "—");
    BarcodeEmptyLabel.SetValue(global::Microsoft.Maui.Controls.VisualElement.OpacityProperty, 
        0.5d);
    BarcodeEmptyLabel.SetValue(global::Microsoft.Maui.Controls.View.HorizontalOptionsProperty, 
        global::Microsoft.Maui.Controls.LayoutOptions.Center);
    cvBarcodeResult.SetValue(global::Microsoft.Maui.Controls.ItemsView.EmptyViewProperty, 
        BarcodeEmptyLabel);
    cvBarcodeResult.ItemTemplate = new global::Microsoft.Maui.Controls.DataTemplate(LoadDataTemplate_1)
    {
        
    };
    barcodeCardGrid.Children.Add(cvBarcodeResult);
    frmBarcode.Content = barcodeCardGrid;
    rightPanel.Children.Add(frmBarcode);
    
    frmMitglied.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        1);
    frmMitglied.SetValue(global::Microsoft.Maui.Controls.Compatibility.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(12d));
    frmMitglied.SetValue(global::Microsoft.Maui.Controls.Frame.HasShadowProperty, 
        true);
    frmMitglied.SetValue(global::Microsoft.Maui.Controls.Frame.CornerRadiusProperty, 
        12f);
    frmMitglied.SetValue(global::Microsoft.Maui.Controls.Frame.BorderColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.Grey);
    frmMitglied.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.NavajoWhite);
    
    mitgliedGrid.SetValue(global::Microsoft.Maui.Controls.Grid.RowDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.RowDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Star
                    }
            });
    mitgliedGrid.SetValue(global::Microsoft.Maui.Controls.Grid.RowSpacingProperty, 
        8d);
    
    lblMitgliedHeader.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Mitglied – Suche Auswahl");
    lblMitgliedHeader.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    lblMitgliedHeader.SetValue(global::Microsoft.Maui.Controls.Label.FontSizeProperty, 
        16d);
    mitgliedGrid.Children.Add(lblMitgliedHeader);
    
    mitgliedSearchRow.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        1);
    mitgliedSearchRow.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.ColumnDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Star
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Auto
                    }
            });
    mitgliedSearchRow.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnSpacingProperty, 
        8d);
    
    entMitgliedQuery.SetValue(global::Microsoft.Maui.Controls.Entry.PlaceholderProperty, 
        "Mitglied suchen (Vorname Nachname)…");
    entMitgliedQuery.TextChanged += this.MitgliedQuery_TextChanged;
    entMitgliedQuery.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.White);
    mitgliedSearchRow.Children.Add(entMitgliedQuery);
    
    pkMitglieder.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        1);
    pkMitglieder.SetValue(global::Microsoft.Maui.Controls.Picker.TitleProperty, 
        "Alle Mitglieder");
    pkMitglieder.ItemDisplayBinding = new global::Microsoft.Maui.Controls.Binding("Name");
    pkMitglieder.SelectedIndexChanged += this.MitgliedPicker_SelectedIndexChanged;
    pkMitglieder.SetValue(global::Microsoft.Maui.Controls.VisualElement.WidthRequestProperty, 
        220d);
    mitgliedSearchRow.Children.Add(pkMitglieder);
    mitgliedGrid.Children.Add(mitgliedSearchRow);
    
    cvMitgliederLive.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        2);
    cvMitgliederLive.SetValue(global::Microsoft.Maui.Controls.SelectableItemsView.SelectionModeProperty, 
        global::Microsoft.Maui.Controls.SelectionMode.Single);
    cvMitgliederLive.SelectionChanged += this.CvMitgliederLive_SelectionChanged;
    cvMitgliederLive.SetValue(global::Microsoft.Maui.Controls.StructuredItemsView.ItemsLayoutProperty, 
        new global::Microsoft.Maui.Controls.ItemsLayoutTypeConverter().ConvertFromInvariantString("VerticalList"));
    cvMitgliederLive.SetValue(global::Microsoft.Maui.Controls.StructuredItemsView.ItemSizingStrategyProperty, 
        global::Microsoft.Maui.Controls.ItemSizingStrategy.MeasureAllItems);
    MitgliedEmptyLabel.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "—");
    MitgliedEmptyLabel.SetValue(global::Microsoft.Maui.Controls.VisualElement.OpacityProperty, 
        0.5d);
    MitgliedEmptyLabel.SetValue(global::Microsoft.Maui.Controls.View.HorizontalOptionsProperty, 
        global::Microsoft.Maui.Controls.LayoutOptions.Center);
    cvMitgliederLive.SetValue(global::Microsoft.Maui.Controls.ItemsView.EmptyViewProperty, 
        MitgliedEmptyLabel);
    cvMitgliederLive.ItemTemplate = new global::Microsoft.Maui.Controls.DataTemplate(LoadDataTemplate_2)
    {
        
    };
    mitgliedGrid.Children.Add(cvMitgliederLive);
    frmMitglied.Content = mitgliedGrid;
    rightPanel.Children.Add(frmMitglied);
    
    rightPanelFiller.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        2);
    rightPanel.Children.Add(rightPanelFiller);
    contentGrid.Children.Add(rightPanel);
    barcodeHost.Children.Add(contentGrid);
    rootHost.Children.Add(barcodeHost);
    
    overlayHost.SetValue(global::Microsoft.Maui.Controls.AbsoluteLayout.LayoutBoundsProperty, 
        new global::Microsoft.Maui.Graphics.Rect(0d, 0d, 1d, 1d));
    overlayHost.SetValue(global::Microsoft.Maui.Controls.AbsoluteLayout.LayoutFlagsProperty, 
        global::Microsoft.Maui.Layouts.AbsoluteLayoutFlags.All);
    overlayHost.SetValue(global::Microsoft.Maui.Controls.VisualElement.IsVisibleProperty, 
        new global::Microsoft.Maui.Controls.VisualElement.VisibilityConverter().ConvertFromInvariantString("False"));
    overlayHost.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        new global::Microsoft.Maui.Graphics.Color(0f, 0f, 0f, 0.5019608f));
    overlayHost.SetValue(global::Microsoft.Maui.Controls.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(24d));
    
    frmOverlay.SetValue(global::Microsoft.Maui.Controls.Compatibility.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(0d));
    frmOverlay.SetValue(global::Microsoft.Maui.Controls.Frame.HasShadowProperty, 
        true);
    frmOverlay.SetValue(global::Microsoft.Maui.Controls.Frame.CornerRadiusProperty, 
        14f);
    frmOverlay.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.White);
    frmOverlay.SetValue(global::Microsoft.Maui.Controls.Frame.BorderColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.DarkRed);
    
    overlayCardGrid.SetValue(global::Microsoft.Maui.Controls.Grid.RowDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.RowDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Star
                    }
            });
    overlayCardGrid.SetValue(global::Microsoft.Maui.Controls.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(0d));
    
    overlayHeader.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        0);
    overlayHeader.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.ColumnDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Star
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Auto
                    }
            });
    overlayHeader.SetValue(global::Microsoft.Maui.Controls.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(12d));
    overlayHeader.SetDynamicResource(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        "SecondaryColor");
    
    lblOverlayTitle.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        0);
    lblOverlayTitle.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Zuweisungen – ");
    lblOverlayTitle.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    lblOverlayTitle.SetValue(global::Microsoft.Maui.Controls.Label.FontSizeProperty, 
        16d);
    lblOverlayTitle.SetValue(global::Microsoft.Maui.Controls.Label.VerticalTextAlignmentProperty, 
        global::Microsoft.Maui.TextAlignment.Center);
    overlayHeader.Children.Add(lblOverlayTitle);
    
    btnOverlayClose.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        1);
    btnOverlayClose.SetValue(global::Microsoft.Maui.Controls.Button.TextProperty, 
        "X");
    btnOverlayClose.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.Tomato);
    btnOverlayClose.SetValue(global::Microsoft.Maui.Controls.Button.TextColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.White);
    btnOverlayClose.Clicked += this.OverlayClose_Clicked;
    overlayHeader.Children.Add(btnOverlayClose);
    overlayCardGrid.Children.Add(overlayHeader);
    
    overlayHeaderRow.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        1);
    overlayHeaderRow.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.ColumnDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = new global::Microsoft.Maui.GridLength(2d, global::Microsoft.Maui.GridUnitType.Star)
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = new global::Microsoft.Maui.GridLength(2d, global::Microsoft.Maui.GridUnitType.Star)
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = new global::Microsoft.Maui.GridLength(2d, global::Microsoft.Maui.GridUnitType.Star)
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = new global::Microsoft.Maui.GridLength(1d, global::Microsoft.Maui.GridUnitType.Star)
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Auto
                    }
            });
    overlayHeaderRow.SetValue(global::Microsoft.Maui.Controls.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(8d, 6d));
    overlayHeaderRow.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        new global::Microsoft.Maui.Graphics.Color(0.9647059f, 0.9647059f, 0.9647059f, 1f));
    
    ovColType.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        0);
    ovColType.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Typ");
    ovColType.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    
    overlayHeaderRow.Children.Add(ovColType);
    
    ovColBrand.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        1);
    ovColBrand.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Hersteller");
    ovColBrand.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    
    overlayHeaderRow.Children.Add(ovColBrand);
    
    ovColModel.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        2);
    ovColModel.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Modell");
    ovColModel.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    
    overlayHeaderRow.Children.Add(ovColModel);
    
    ovColSize.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        3);
    ovColSize.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Größe");
    ovColSize.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    ovColSize.SetValue(global::Microsoft.Maui.Controls.Label.HorizontalTextAlignmentProperty, 
        global::Microsoft.Maui.TextAlignment.Center);
    
    overlayHeaderRow.Children.Add(ovColSize);
    
    ovColAction.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        4);
    ovColAction.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Anzahl / Aktion");
    ovColAction.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    ovColAction.SetValue(global::Microsoft.Maui.Controls.Label.HorizontalTextAlignmentProperty, 
        global::Microsoft.Maui.TextAlignment.End);
    
    overlayHeaderRow.Children.Add(ovColAction);
    overlayCardGrid.Children.Add(overlayHeaderRow);
    
    cvOverlayItems.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        2);
    cvOverlayItems.SetValue(global::Microsoft.Maui.Controls.SelectableItemsView.SelectionModeProperty, 
        global::Microsoft.Maui.Controls.SelectionMode.None);
    cvOverlayItems.SetValue(global::Microsoft.Maui.Controls.StructuredItemsView.ItemsLayoutProperty, 
        new global::Microsoft.Maui.Controls.ItemsLayoutTypeConverter().ConvertFromInvariantString("VerticalList"));
    cvOverlayItems.SetValue(global::Microsoft.Maui.Controls.StructuredItemsView.ItemSizingStrategyProperty, 
        global::Microsoft.Maui.Controls.ItemSizingStrategy.MeasureAllItems);
    OverlayEmptyLabel.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Keine Zuweisungen.");
    OverlayEmptyLabel.SetValue(global::Microsoft.Maui.Controls.VisualElement.OpacityProperty, 
        0.6d);
    OverlayEmptyLabel.SetValue(global::Microsoft.Maui.Controls.View.HorizontalOptionsProperty, 
        global::Microsoft.Maui.Controls.LayoutOptions.Center);
    OverlayEmptyLabel.SetValue(global::Microsoft.Maui.Controls.View.MarginProperty, 
        new global::Microsoft.Maui.Thickness(0d, 12d, 0d, 12d));
    cvOverlayItems.SetValue(global::Microsoft.Maui.Controls.ItemsView.EmptyViewProperty, 
        OverlayEmptyLabel);
    cvOverlayItems.ItemTemplate = new global::Microsoft.Maui.Controls.DataTemplate(LoadDataTemplate_3)
    {
        
    };
    overlayCardGrid.Children.Add(cvOverlayItems);
    frmOverlay.Content = overlayCardGrid;
    overlayHost.Children.Add(frmOverlay);
    rootHost.Children.Add(overlayHost);
    
    overlayMemberPick.SetValue(global::Microsoft.Maui.Controls.AbsoluteLayout.LayoutBoundsProperty, 
        new global::Microsoft.Maui.Graphics.Rect(0d, 0d, 1d, 1d));
    overlayMemberPick.SetValue(global::Microsoft.Maui.Controls.AbsoluteLayout.LayoutFlagsProperty, 
        global::Microsoft.Maui.Layouts.AbsoluteLayoutFlags.All);
    overlayMemberPick.SetValue(global::Microsoft.Maui.Controls.VisualElement.IsVisibleProperty, 
        new global::Microsoft.Maui.Controls.VisualElement.VisibilityConverter().ConvertFromInvariantString("False"));
    overlayMemberPick.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        new global::Microsoft.Maui.Graphics.Color(0f, 0f, 0f, 0.5019608f));
    overlayMemberPick.SetValue(global::Microsoft.Maui.Controls.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(24d));
    
    frmMemberPick.SetValue(global::Microsoft.Maui.Controls.Compatibility.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(0d));
    frmMemberPick.SetValue(global::Microsoft.Maui.Controls.Frame.HasShadowProperty, 
        true);
    frmMemberPick.SetValue(global::Microsoft.Maui.Controls.Frame.CornerRadiusProperty, 
        14f);
    frmMemberPick.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.White);
    frmMemberPick.SetValue(global::Microsoft.Maui.Controls.Frame.BorderColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.DarkRed);
    
    memberPickGrid.SetValue(global::Microsoft.Maui.Controls.Grid.RowDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.RowDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Star
                    }
            });
    memberPickGrid.SetValue(global::Microsoft.Maui.Controls.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(0d));
    
    memberPickHeader.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        0);
    memberPickHeader.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.ColumnDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Star
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Auto
                    }
            });
    memberPickHeader.SetValue(global::Microsoft.Maui.Controls.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(12d));
    memberPickHeader.SetDynamicResource(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        "SecondaryColor");
    
    memberPickTitle.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        0);
    memberPickTitle.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Mitglied auswählen – Menge 1 zuweisen");
    memberPickTitle.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    memberPickTitle.SetValue(global::Microsoft.Maui.Controls.Label.FontSizeProperty, 
        16d);
    memberPickTitle.SetValue(global::Microsoft.Maui.Controls.Label.VerticalTextAlignmentProperty, 
        global::Microsoft.Maui.TextAlignment.Center);
    memberPickHeader.Children.Add(memberPickTitle);
    
    btnOverlayMemberPickClose.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        1);
    btnOverlayMemberPickClose.SetValue(global::Microsoft.Maui.Controls.Button.TextProperty, 
        "X");
    btnOverlayMemberPickClose.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.Tomato);
    btnOverlayMemberPickClose.SetValue(global::Microsoft.Maui.Controls.Button.TextColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.White);
    btnOverlayMemberPickClose.Clicked += this.OverlayMemberPick_Close;
    memberPickHeader.Children.Add(btnOverlayMemberPickClose);
    memberPickGrid.Children.Add(memberPickHeader);
    
    memberPickSearchRow.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        1);
    memberPickSearchRow.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.ColumnDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Star
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Auto
                    }
            });
    memberPickSearchRow.SetValue(global::Microsoft.Maui.Controls.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(8d));
    memberPickSearchRow.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnSpacingProperty, 
        8d);
    
    sbMemberPickSearch.SetValue(global::Microsoft.Maui.Controls.SearchBar.PlaceholderProperty, 
        "Mitglied suchen…");
    sbMemberPickSearch.TextChanged += this.SbMemberPickSearch_TextChanged;
    memberPickSearchRow.Children.Add(sbMemberPickSearch);
    
    lblMemberPickCount.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        1);
    lblMemberPickCount.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "(0)");
    lblMemberPickCount.SetValue(global::Microsoft.Maui.Controls.Label.VerticalTextAlignmentProperty, 
        global::Microsoft.Maui.TextAlignment.Center);
    lblMemberPickCount.SetValue(global::Microsoft.Maui.Controls.VisualElement.OpacityProperty, 
        0.6d);
    memberPickSearchRow.Children.Add(lblMemberPickCount);
    memberPickGrid.Children.Add(memberPickSearchRow);
    
    cvMemberPick.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        2);
    cvMemberPick.SetValue(global::Microsoft.Maui.Controls.SelectableItemsView.SelectionModeProperty, 
        global::Microsoft.Maui.Controls.SelectionMode.Single);
    cvMemberPick.SelectionChanged += this.CvMemberPick_SelectionChanged;
    cvMemberPick.SetValue(global::Microsoft.Maui.Controls.StructuredItemsView.ItemsLayoutProperty, 
        new global::Microsoft.Maui.Controls.ItemsLayoutTypeConverter().ConvertFromInvariantString("VerticalList"));
    cvMemberPick.SetValue(global::Microsoft.Maui.Controls.StructuredItemsView.ItemSizingStrategyProperty, 
        global::Microsoft.Maui.Controls.ItemSizingStrategy.MeasureAllItems);
    MemberPickEmptyLabel.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Keine Mitglieder.");
    MemberPickEmptyLabel.SetValue(global::Microsoft.Maui.Controls.VisualElement.OpacityProperty, 
        0.6d);
    MemberPickEmptyLabel.SetValue(global::Microsoft.Maui.Controls.View.HorizontalOptionsProperty, 
        global::Microsoft.Maui.Controls.LayoutOptions.Center);
    MemberPickEmptyLabel.SetValue(global::Microsoft.Maui.Controls.View.MarginProperty, 
        new global::Microsoft.Maui.Thickness(0d, 12d, 0d, 12d));
    cvMemberPick.SetValue(global::Microsoft.Maui.Controls.ItemsView.EmptyViewProperty, 
        MemberPickEmptyLabel);
    cvMemberPick.ItemTemplate = new global::Microsoft.Maui.Controls.DataTemplate(LoadDataTemplate_4)
    {
        
    };
    memberPickGrid.Children.Add(cvMemberPick);
    frmMemberPick.Content = memberPickGrid;
    overlayMemberPick.Children.Add(frmMemberPick);
    rootHost.Children.Add(overlayMemberPick);
    
    overlayBarcodeOwners.SetValue(global::Microsoft.Maui.Controls.AbsoluteLayout.LayoutBoundsProperty, 
        new global::Microsoft.Maui.Graphics.Rect(0d, 0d, 1d, 1d));
    overlayBarcodeOwners.SetValue(global::Microsoft.Maui.Controls.AbsoluteLayout.LayoutFlagsProperty, 
        global::Microsoft.Maui.Layouts.AbsoluteLayoutFlags.All);
    overlayBarcodeOwners.SetValue(global::Microsoft.Maui.Controls.VisualElement.IsVisibleProperty, 
        new global::Microsoft.Maui.Controls.VisualElement.VisibilityConverter().ConvertFromInvariantString("False"));
    overlayBarcodeOwners.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        new global::Microsoft.Maui.Graphics.Color(0f, 0f, 0f, 0.5019608f));
    overlayBarcodeOwners.SetValue(global::Microsoft.Maui.Controls.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(24d));
    
    frmBarcodeOwners.SetValue(global::Microsoft.Maui.Controls.Compatibility.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(0d));
    frmBarcodeOwners.SetValue(global::Microsoft.Maui.Controls.Frame.HasShadowProperty, 
        true);
    frmBarcodeOwners.SetValue(global::Microsoft.Maui.Controls.Frame.CornerRadiusProperty, 
        14f);
    frmBarcodeOwners.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.White);
    frmBarcodeOwners.SetValue(global::Microsoft.Maui.Controls.Frame.BorderColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.DarkRed);
    
    barcodeOwnersGrid.SetValue(global::Microsoft.Maui.Controls.Grid.RowDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.RowDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Auto
                    },
                new global::Microsoft.Maui.Controls.RowDefinition
                    {
                        Height = global::Microsoft.Maui.GridLength.Star
                    }
            });
    barcodeOwnersGrid.SetValue(global::Microsoft.Maui.Controls.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(0d));
    
    barcodeOwnersHeader.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        0);
    barcodeOwnersHeader.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.ColumnDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Star
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Auto
                    }
            });
    barcodeOwnersHeader.SetValue(global::Microsoft.Maui.Controls.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(12d));
    barcodeOwnersHeader.SetDynamicResource(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        "SecondaryColor");
    
    lblOwnersTitle.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        0);
    lblOwnersTitle.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Zuweisungen zu Barcode");
    lblOwnersTitle.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    lblOwnersTitle.SetValue(global::Microsoft.Maui.Controls.Label.FontSizeProperty, 
        16d);
    lblOwnersTitle.SetValue(global::Microsoft.Maui.Controls.Label.VerticalTextAlignmentProperty, 
        global::Microsoft.Maui.TextAlignment.Center);
    barcodeOwnersHeader.Children.Add(lblOwnersTitle);
    
    btnOverlayBarcodeClose.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        1);
    btnOverlayBarcodeClose.SetValue(global::Microsoft.Maui.Controls.Button.TextProperty, 
        "X");
    btnOverlayBarcodeClose.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.Tomato);
    btnOverlayBarcodeClose.SetValue(global::Microsoft.Maui.Controls.Button.TextColorProperty, 
        global::Microsoft.Maui.Graphics.Colors.White);
    btnOverlayBarcodeClose.Clicked += this.OverlayOwners_Close;
    barcodeOwnersHeader.Children.Add(btnOverlayBarcodeClose);
    barcodeOwnersGrid.Children.Add(barcodeOwnersHeader);
    
    barcodeOwnersHeaderRow.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        1);
    barcodeOwnersHeaderRow.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnDefinitionsProperty, 
        new global::Microsoft.Maui.Controls.ColumnDefinitionCollection
            {
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = new global::Microsoft.Maui.GridLength(3d, global::Microsoft.Maui.GridUnitType.Star)
                    },
                new global::Microsoft.Maui.Controls.ColumnDefinition
                    {
                        Width = global::Microsoft.Maui.GridLength.Auto
                    }
            });
    barcodeOwnersHeaderRow.SetValue(global::Microsoft.Maui.Controls.Layout.PaddingProperty, 
        new global::Microsoft.Maui.Thickness(8d, 6d));
    barcodeOwnersHeaderRow.SetValue(global::Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty, 
        new global::Microsoft.Maui.Graphics.Color(0.9647059f, 0.9647059f, 0.9647059f, 1f));
    
    ownHeaderMember.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        0);
    ownHeaderMember.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Mitglied");
    ownHeaderMember.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    
    barcodeOwnersHeaderRow.Children.Add(ownHeaderMember);
    
    ownHeaderAmount.SetValue(global::Microsoft.Maui.Controls.Grid.ColumnProperty, 
        1);
    ownHeaderAmount.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Anzahl");
    ownHeaderAmount.SetValue(global::Microsoft.Maui.Controls.Label.FontAttributesProperty, 
        global::Microsoft.Maui.Controls.FontAttributes.Bold);
    ownHeaderAmount.SetValue(global::Microsoft.Maui.Controls.Label.HorizontalTextAlignmentProperty, 
        global::Microsoft.Maui.TextAlignment.End);
    
    barcodeOwnersHeaderRow.Children.Add(ownHeaderAmount);
    barcodeOwnersGrid.Children.Add(barcodeOwnersHeaderRow);
    
    cvBarcodeOwners.SetValue(global::Microsoft.Maui.Controls.Grid.RowProperty, 
        2);
    cvBarcodeOwners.SetValue(global::Microsoft.Maui.Controls.SelectableItemsView.SelectionModeProperty, 
        global::Microsoft.Maui.Controls.SelectionMode.None);
    cvBarcodeOwners.SetValue(global::Microsoft.Maui.Controls.StructuredItemsView.ItemsLayoutProperty, 
        new global::Microsoft.Maui.Controls.ItemsLayoutTypeConverter().ConvertFromInvariantString("VerticalList"));
    cvBarcodeOwners.SetValue(global::Microsoft.Maui.Controls.StructuredItemsView.ItemSizingStrategyProperty, 
        global::Microsoft.Maui.Controls.ItemSizingStrategy.MeasureAllItems);
    OwnersEmptyLabel.SetValue(global::Microsoft.Maui.Controls.Label.TextProperty, 
        "Keine Zuweisungen gefunden.");
    OwnersEmptyLabel.SetValue(global::Microsoft.Maui.Controls.VisualElement.OpacityProperty, 
        0.6d);
    OwnersEmptyLabel.SetValue(global::Microsoft.Maui.Controls.View.HorizontalOptionsProperty, 
        global::Microsoft.Maui.Controls.LayoutOptions.Center);
    OwnersEmptyLabel.SetValue(global::Microsoft.Maui.Controls.View.MarginProperty, 
        new global::Microsoft.Maui.Thickness(0d, 12d, 0d, 12d));
    cvBarcodeOwners.SetValue(global::Microsoft.Maui.Controls.ItemsView.EmptyViewProperty, 
        OwnersEmptyLabel);
    cvBarcodeOwners.ItemTemplate = new global::Microsoft.Maui.Controls.DataTemplate(LoadDataTemplate_5)
    {
        
    };
    barcodeOwnersGrid.Children.Add(cvBarcodeOwners);
    frmBarcodeOwners.Content = barcodeOwnersGrid;
    overlayBarcodeOwners.Children.Add(frmBarcodeOwners);
    rootHost.Children.Add(overlayBarcodeOwners);
    this.Content = rootHost;
    }
}
