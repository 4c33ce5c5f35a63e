/*
 * A MAUI page that lists inventory items with a search bar and Prev/Next paging buttons. Tapping
 * an item loads its stock per location, from the server or from the offline store, and shows the
 * rows in a modal popup. From the popup, users with the adjustments role can open a stock-adjust
 * page for a row or for an unexpected item at the warehouse default location, and any user can
 * jump to the item's location page. The popup's list binds to InventoryItem.Children, and that is
 * set to the shared stockAdjList. The itemTapped flag blocks a second tap until OnAppearing,
 * CloseLocationDialog or a load error resets it.
 */
using Core.Data;
using Core.Views.Elements.DataLists.Cells;
using Core.Rest;
using Core.Classes;
using Core.Elements;
using Core.Lang;
using Core.Views;
using Microsoft.Maui.Controls.Shapes;
using Brush = Microsoft.Maui.Controls.Brush;
using Button = Microsoft.Maui.Controls.Button;
using Color = Microsoft.Maui.Graphics.Color;
using Frame = Microsoft.Maui.Controls.Frame;
using StackLayout = Microsoft.Maui.Controls.StackLayout;
using XLabs.Forms.Controls;
using Core.ZenLocalization;
using System.ComponentModel;
using Core.Views.Elements;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Networking;
using System.Collections.ObjectModel;

namespace Core;

/// <summary>
/// Re-declaring INotifyPropertyChanged makes the interface map to the PropertyChanged event
/// declared below. Binding listeners that subscribe through the interface therefore receive the
/// InventoryItem notifications raised by OnPropertyChanged.
/// </summary>
public class InventoryList : ContentPage, INotifyPropertyChanged
{
    /// <summary>
    /// Localized texts cached once by InitLexicon. The constructor calls it before the connectivity
    /// check, which needs the offline titles.
    /// </summary>
    private string mInventory;
    private string mCancel;
    private string mFailedToScan;
    private string mOk;
    private string mExpires;
    private string mLotNo;
    private string mSerialNo;
    private string mQTY;
    private string mStockAdjustmentError;
    private string mLocationInActiveCycleCount;
    private string offlineToRootTitle;
    private string offlineToRootMessage;
    private string offlineToRootAccept;

    /// <summary>
    /// Static, so every new InventoryList overwrites it. The paging button handlers always call
    /// through the latest instance.
    /// </summary>
    public static InventoryDataListLoadable InventoryListView;

    private PopupLayout Popup;
    private DialogButton CancelBtn;

    protected Task<List<InventoryItemLocation>> _AsyncAction;
    public InventoryLocationDataListLoadable locationList;

    /// <summary>
    /// Static like InventoryListView and replaced by each constructor run.
    /// </summary>
    public static Button loadMoreItems;
    public static Button loadPrevious;
    /// <summary>
    /// Handed to InventoryDataListLoadable at construction; the page itself never reads it again.
    /// </summary>
    private InvListElementsIndex currentElements;

    /// <summary>
    /// True from the first item selection until a popup closes, a load fails or the page reappears.
    /// Selections made in between are discarded.
    /// </summary>
    private bool itemTapped;

    private ActivityIndicator Spinner;

    private PopupElement popupPage;

    private ListView stockList;
    /// <summary>
    /// The stock-adjust row most recently tapped in the popup, or built for an unexpected item.
    /// </summary>
    private Core.Views.Elements.DataLists.Cells.StockAdjustItem sai;
    /// <summary>
    /// Backing field for InventoryItem. ShowLocationDialog and UnexpectedBtn_Pressed write it
    /// directly, so those writes raise no change notification.
    /// </summary>
    private InventoryItem invItem;
    /// <summary>
    /// Copying the delegate to a local first means a subscriber removed between the null check and
    /// the call cannot cause a null invocation.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChangedEventHandler handler = PropertyChanged;
        if (handler != null)
            handler(this, new PropertyChangedEventArgs(propertyName));
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The popup's ListView uses this page as its BindingContext and binds ItemsSource to the path
    /// InventoryItem.Children.
    /// </summary>
    public InventoryItem InventoryItem
    {
        get => invItem;
        set
        {
            invItem = value;
            OnPropertyChanged("InventoryItem");
        }
    }

    /// <summary>
    /// Rows for the location popup. The same instance becomes the tapped item's Children, so the
    /// bound ListView shows it. OnAppearing clears it, and ShowLocationDialog only appends.
    /// </summary>
    public ObservableCollection<Core.Views.Elements.DataLists.Cells.StockAdjustItem> stockAdjList { get; private set; } = new ObservableCollection<Core.Views.Elements.DataLists.Cells.StockAdjustItem>();

    public InventoryList()
    {
        HideSoftInputOnTapped = true;
        Title = ZenStrings.Inventory;

		IPhoneManager.SetSafeZoneArea(this);
        
		this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

        BindingContext = this;

        Spinner = new ActivityIndicator { IsRunning = false, IsVisible = false };
        Spinner.Color = App.QuaralixMode ? ZenColor.QuaralixBlue : ZenColor.SaveButtonBackground;

        InitLexicon();

        if (Connectivity.NetworkAccess != NetworkAccess.Internet)
        {
			GenericPageRefresh.NavigateToHomePageFromCurrentPage(this, offlineToRootTitle, offlineToRootMessage, offlineToRootAccept, "");
        }

		var tbs = new SettingsToolBarMenu();
		tbs.AddSettingsToolBar(this);
        
		currentElements = new InvListElementsIndex();

        // The list must exist before SetupSearchBar runs, because SetupSearchBar assigns the
        // list's SearchBar.
        InventoryListView = new InventoryDataListLoadable(this, currentElements);

        // On the first selection the spinner starts and the popup load begins on the main thread.
        // Setting SelectedItem to null inside raises ItemSelected again, and because itemTapped is
        // already true that call lands in the else branch, which is harmless.
        InventoryListView.Table.ItemSelected += async (sender, e) =>
        {
            if (!itemTapped)
            {
                itemTapped = true;
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    Spinner.IsVisible = true;
                    Spinner.IsRunning = true;
                    if (InventoryListView.Table.SelectedItem != null)
                    {
                        var imaster = (InventoryItem)e.SelectedItem;
                        InventoryListView.Table.SelectedItem = null;
                        ShowLocationDialog(imaster);
                    }
                });
            }
            else
            {
                // A selection made while a popup is loading or open is only cleared, so the row
                // does not stay highlighted.
                InventoryListView.Table.SelectedItem = null;
            }
        };

        // Both paging buttons stay hidden and disabled until the list enables them.
        loadMoreItems = new Button
        {
            IsEnabled = false,
            IsVisible = false,
            Text = "Next 50",
            TextColor = ZenColor.ButtonText,
            BackgroundColor = (App.QuaralixMode)? ZenColor.QuaralixBlue : ZenColor.ZenBlueGray,
            WidthRequest = 120,
            CornerRadius = 5
        };
            
        loadPrevious = new Button
        {
            IsEnabled = false,
            IsVisible = false,
            Text = "Prev 50",
            TextColor = Colors.White,
			BackgroundColor = (App.QuaralixMode)? ZenColor.ZenCharcoalGray : ZenColor.SaveButtonBackground,
            WidthRequest = 120,
            CornerRadius = 5
        };

        // PressedOnce is reset before paging. The same reset happens when the page disappears.
        loadMoreItems.Clicked += (sender, e) =>
        {
            InventoryDataListLoadable.PressedOnce = false;
            InventoryListView.ExecuteNext();
        };
        loadPrevious.Clicked += (sender, e) =>
        {
            InventoryDataListLoadable.PressedOnce = false;
            InventoryListView.ExecutePrev();
        };
        
        Popup = new PopupLayout(true);
        // Rows: 80 units for the search bar, the remaining height for the list, and 50 units for
        // the paging buttons.
        var grid = new Grid
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            RowDefinitions =
            {
	            new RowDefinition { Height = new GridLength(80, GridUnitType.Absolute) },
	            new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
	            new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) }
            },
            Padding = 20,
        };
        grid.Add(SetupSearchBar(), 0, 0);
        grid.Add(InventoryListView, 0, 1);
        var g = new Grid
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        g.Add(loadPrevious, 0, 0);
        g.Add(loadMoreItems, 1, 0);
        grid.Add(g, 0, 2);

        // content and s are never attached, so only grid becomes the page content, with the
        // spinner spanning all three rows. The list stays in grid alone, so its navigation is the
        // page's.
        var content = new StackLayout
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,

            Padding = new Thickness(20, 10, 20, 20),

            Children =
            {
                new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Padding = new Thickness(20, 10, 20, 20),
                    Children = {loadPrevious, loadMoreItems}
                }
            }
        };
        var s = new StackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Children = {Spinner}
        };
        Spinner.HorizontalOptions = LayoutOptions.Center;
        Spinner.VerticalOptions = LayoutOptions.Center;

        // Spanning all three rows lets the spinner sit centred over the whole page while a
        // location load runs.
        grid.AddWithSpan(Spinner, 0, 0, 3, 1);

        Popup.Content = grid;
        Content = grid;

        // Queued on the main thread, so loading starts after the constructor has returned and the
        // page content is assigned.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            InventoryListView.LoadDataList();
        });

        // Created once per page and placed again in each new popup grid. Its handler closes
        // whichever popup is current.
        CancelBtn = new DialogButton("Close");
        CancelBtn.BackgroundColor = ZenColor.ZenCharcoalGray;
        CancelBtn.TextColor = Colors.White;
        CancelBtn.VerticalOptions = LayoutOptions.End;
        CancelBtn.Clicked += async (sender, e) =>
        {
            await CloseLocationDialog();
        };
    }

    /// <summary>
    /// The search runs both on every keystroke and when the entry loses focus. The focus-loss path
    /// is what lets an IM+ code resolve (see SearchInventoryItems).
    /// </summary>
    private Grid SetupSearchBar()
    {
        var searchBar = new ZenSearchBar(ZenStrings.SearchInventoryPlaceholder, true);
        InventoryListView.SearchBar = searchBar;
        searchBar.Entry.TextChanged += (sender, arg) =>
        {
            SearchInventoryItems(sender, arg, this);
        };
        searchBar.Entry.Unfocused += (sender, arg) =>
        {
            SearchInventoryItems(sender, arg, this);
        };

        return searchBar;
    }

    /// <summary>
    /// Blank text clears the search. Text starting with IM+ is treated as an item-master id, but
    /// only once the entry is not focused. For example, IM+1234 gives id 1234; if that item exists,
    /// the entry text is replaced by its SKU, and that raises TextChanged again, which runs a
    /// normal search with the flag true.
    /// </summary>
    private void SearchInventoryItems(object sender, EventArgs args, Page page)
    {
        var zenEntry = (ZenSearchEntry)sender;
        if (string.IsNullOrWhiteSpace(zenEntry.Text))
        {
            InventoryListView.ClearSearch();
            return;
        }
        
        if (zenEntry.Text.StartsWith("IM+"))
        {
            // Everything after the three-character prefix is kept. An input of exactly IM+ gives
            // an empty id and is ignored.
            var id = zenEntry.Text.Substring(3, zenEntry.Text.Length - 3);
            if (id != "" && !zenEntry.IsFocused)
            {
                var imasterid = 0;
                try
                {
                    // Non-numeric ids throw here and leave imasterid at 0, so nothing is searched.
                    // Zero or negative ids are likewise ignored.
                    imasterid = Convert.ToInt32(id);
                }
                catch (Exception)
                {
                }

                if (imasterid > 0)
                {
                    var item = ItemMasterDataAccess.GetItemMasterById(imasterid);
                    if (item != null)
                    {
                        zenEntry.Text = item.imastersku;
                        return;
                    }
                    else
                    {
                        // An unknown id is searched as the raw IM+ text, with the flag false.
                        InventoryListView.SearchInventoryItems(zenEntry.Text, page, false);
                        return;
                    }
                }
            }
        }
        else
        {
            // Any other text is searched as typed, with the flag true.
            InventoryListView.SearchInventoryItems(zenEntry.Text, page, true);
        }
    }

    private void InitLexicon()
    {
        mInventory = ZenStrings.Inventory;
        mCancel = ZenStrings.Cancel;
        mFailedToScan = ZenStrings.FailedToScan;
        mOk = ZenStrings.Ok;
        mLotNo = ZenStrings.LotNoWithColonAndTrailingSpace;
        mExpires = ZenStrings.ExpiresWithColonAndTrailingSpace;
        mSerialNo = ZenStrings.SerialNoWithColonAndTrailingSpace;
        mQTY = ZenStrings.QTY + ": ";
        mStockAdjustmentError = ZenStrings.StockAdjustmentError;
        // Fills the format's two placeholders with the lexicon's LOCATION concept and the
        // lower-cased CYCLECOUNT concept.
        mLocationInActiveCycleCount = string.Format(ZenStrings.LocationInActiveCycleCount, Lexicon.GetConcept("LOCATION"), Lexicon.GetConcept("CYCLECOUNT").ToLower());
        
        offlineToRootTitle = ZenStrings.OfflineCurrentPageToRootHeader;
        offlineToRootMessage = ZenStrings.OfflineCurrentPageToRootBody;
        offlineToRootAccept = ZenStrings.Ok;
    }

    /// <summary>
    /// Loads stock per location for the item, online first and from the offline store on
    /// OfflineException. Any other failure is shown in an alert and no dialog opens.
    /// </summary>
    private async void ShowLocationDialog(InventoryItem imaster)
    {
        this.invItem = imaster;
        // Starts empty, so a successful call that returns no locations yields a popup with no
        // rows.
        var splitLocations = new List<InventoryStockAdjustItem>();
        try
        {
            splitLocations = await RestManager.GetItemLocationsSplitAsync(imaster.IMasterId);
        }
        catch (OfflineException)
        {
            splitLocations = OfflineManager.GetSplitInventoryStockAdjustItems(imaster.IMasterId);
        }
        catch (Exception ex)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                itemTapped = false;
                Spinner.IsRunning = false;
                Spinner.IsVisible = false;
                await new ZenAlert(ZenStrings.Error, ex.Message, ZenStrings.Ok).DisplayZenAlert();
            });
            return;
        }

        var dataTemplate = new DataTemplate(typeof(StockAdjustListCell));
        // Item-master flags (perishable, serialized, tracklot) decide how each row is shaped. The
        // split rows only supply per-location values.
        var itemMaster = ItemMasterDataAccess.GetItemMasterById(imaster.IMasterId);
        foreach (var ssai in splitLocations)
        {
            // Non-perishable items keep one empty token, so expirySplit[0] is always safe to read.
            // Perishable items keep the first space-separated part of the expiry date's string
            // form.
            var expirySplit = new[] { "" };
            if (itemMaster.perishable != 0)
                expirySplit = ssai.ExpiryDate.ToString().Split(' ');
            // BasicItem is true only when the split row has no lot, no serial and no usable
            // expiry. An expiry counts only if its token is non-empty and the date is not
            // DateTime.MinValue.
            stockAdjList.Add(
                new Core.Views.Elements.DataLists.Cells.StockAdjustItem()
                {
                    ItemId = itemMaster.imasterid,
                    Sku = itemMaster.imastersku,
                    Expected = mQTY + ssai.Expected.ToString(),
                    Location = ssai.Location,
                    InvId = Convert.ToInt32(ssai.LocationId),
                    OfflineInvItemId = ssai.OfflineInvItemId,
                    LotNo = (string.IsNullOrEmpty(ssai.LotNumber)) ? "" : "Lot # " + ssai.LotNumber,
                    Date = (itemMaster.perishable == 0) ? "" : "EXP. " + expirySplit[0],
                    ExactDate = ssai.ExpiryDate,
                    Damaged = 0,
                    Found = 0,
                    Description = itemMaster.imasterdesc,
                    ItemImageSource = @$"{App.Settings.webserviceurl}/customer/{App.Settings.lastcompanyid}/images/items/{itemMaster.imasterimage}",
                    SerialNo = (string.IsNullOrEmpty(ssai.SerialNo)) ? "" : mSerialNo + ssai.SerialNo,
                    BasicItem = (!string.IsNullOrEmpty(ssai.LotNumber) || (expirySplit[0] != "" && ssai.ExpiryDate != DateTime.MinValue) || !string.IsNullOrEmpty(ssai.SerialNo)) ? false : true,
                    GridNeedsEditing = (itemMaster.serialized != 0 || itemMaster.perishable != 0 || itemMaster.tracklot != 0) ? true : false,
                    Serialized = ssai.Serialized, 
                    TrackLot = (itemMaster.tracklot != 0) ? true : false,
                    Perishable = (itemMaster.perishable != 0) ? true : false,
                    ClientId = ssai.ClientId,
                    ClientName = ssai.ClientName,
                    
                    Parent = imaster,
                    ItemInStock = true
                });
        }
            
        // Assigning the shared collection lets the InventoryItem.Children binding path show these
        // rows.
        imaster.Children = stockAdjList;
        // The popup list reads its rows through the binding rather than an assigned ItemsSource,
        // so it follows the current InventoryItem.
        stockList = new ListView(ListViewCachingStrategy.RetainElement)
        {
            BindingContext = this,
            ItemTemplate = dataTemplate,
            RowHeight = 150,
            HorizontalOptions = LayoutOptions.Fill
        };
        stockList.SetBinding(ListView.ItemsSourceProperty, "InventoryItem.Children");
        stockList.SetAppThemeColor(BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);
        stockList.SetAppThemeColor(ListView.SeparatorColorProperty, ZenColor.ListSeperator, ZenColor.ListSeperatorDark);
        
        // Tap events go to StockList_ItemSelected, which reads the list's SelectedItem rather than
        // the tapped item in the event args.
        stockList.ItemTapped += StockList_ItemSelected;

        // The popup is built and pushed on the main thread. Its button grid has three equal
        // columns, since each column is 0.5 of the star space.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var content = new StackLayout();
            content.Children.Add(stockList);
            CancelBtn.HorizontalOptions = LayoutOptions.Fill;
			CancelBtn.TextColor = Colors.White;
            
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) }, 
                    new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) }
                }
            };
            var unexpectedBtn = new Core.Elements.EnhancedButton
            {
                BackgroundColor = ZenColor.SaveButtonBackground,
                Text = "Add Unexpected Item", 
                HorizontalOptions = LayoutOptions.Fill
            };
            unexpectedBtn.SetAppThemeColor(Button.TextColorProperty, Colors.Black, Colors.White);
            unexpectedBtn.Pressed += (sender, e) => UnexpectedBtn_Pressed(imaster);
            // Locations closes the popup and shows the item's stock per location.
            var locationsBtn = new DialogButton("Locations") { BackgroundColor = ZenColor.ZenBlueGray, TextColor = Colors.White };
            locationsBtn.Clicked += async (sender, e) =>
            {
                await CloseLocationDialog();
                MainThread.BeginInvokeOnMainThread(async () => await Navigation.PushAsync(new InventoryLocationPage(imaster.IMasterId)));
            };
            grid.Add(CancelBtn, 0, 0);
            grid.Add(unexpectedBtn, 1, 0);
            grid.Add(locationsBtn, 2, 0);
            // Users without the adjustments role get Close and Locations, with no Add Unexpected
            // Item option.
            if(!UserRoleManager.CheckAuthorizeAdjustmentsRole(UserDataAccess.GetAllUserRoles(App.LoggedInUser.userid)))
                unexpectedBtn.IsVisible = false;
            content.Children.Add(grid);

            Spinner.IsRunning = false;
            Spinner.IsVisible = false;
            // A new PopupElement is made for every dialog, and CloseLocationDialog closes the one
            // stored here.
            popupPage = new PopupElement(null, content);
            Navigation.PushModalAsync(popupPage);
        });
    }

    /// <summary>
    /// Builds an empty row for the item at the default location of the user's warehouse, with no
    /// expected quantity, lot, serial or expiry. BasicItem is the inverse of GridNeedsEditing: it
    /// is true only when the item is neither serialized, perishable nor lot-tracked. The page opens
    /// as an unexpected item. Role checks happen only through the button's visibility.
    /// </summary>
    private void UnexpectedBtn_Pressed(InventoryItem imaster)
    {
        var itemMaster = ItemMasterDataAccess.GetItemMasterById(imaster.IMasterId);
        var defaultLocation = LocationDataAccess.GetDefaultLocation(App.LoggedInUser.whid);
        sai = new Core.Views.Elements.DataLists.Cells.StockAdjustItem()
        {
            ItemId = itemMaster.imasterid, 
            Sku = itemMaster.imastersku, 
            Expected = "", 
            Location = defaultLocation.ilname, 
            InvId = defaultLocation.ilid, 
            LotNo = "", 
            Date = "", 
            ExactDate = DateTime.MinValue, 
            Damaged = 0, 
            Found = 0, 
            Description = itemMaster.imasterdesc, 
            ItemImageSource = @$"{App.Settings.webserviceurl}/customer/{App.Settings.lastcompanyid}/images/items/{itemMaster.imasterimage}", 
            SerialNo = "", 
            BasicItem = (itemMaster.serialized != 0 || itemMaster.perishable != 0 || itemMaster.tracklot != 0)? false : true,
            GridNeedsEditing = (itemMaster.serialized != 0 || itemMaster.perishable != 0 || itemMaster.tracklot != 0)? true : false,
            Serialized = (itemMaster.serialized != 0)? true : false,
            Perishable = (itemMaster.perishable != 0)? true : false,
            TrackLot = (itemMaster.tracklot != 0)? true : false,
            ClientId = itemMaster.clientid.ToString(),
            ClientName = "",
            Parent = imaster,
            ItemInStock = true
        };

        // The field is written directly, with no change notification, so the page's current item
        // matches the row's Parent.
        this.invItem = imaster;
        Navigation.PushModalAsync(new StockAdjustPage(sai, isUnexpectedItem: true));
    }

    /// <summary>
    /// The tapped row is remembered even for users without the adjustments role, but only users
    /// with that role get the stock-adjust page.
    /// </summary>
    private async void StockList_ItemSelected(object sender, ItemTappedEventArgs e)
    {
        var item = (Core.Views.Elements.DataLists.Cells.StockAdjustItem)stockList.SelectedItem;
        this.sai = item;
        if (!UserRoleManager.CheckAuthorizeAdjustmentsRole(UserDataAccess.GetAllUserRoles(App.LoggedInUser.userid)))
        {
            return;
        }
        await Navigation.PushModalAsync(new StockAdjustPage(item, isUnexpectedItem: false));
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
    }

    /// <summary>
    /// Resets the tap guard and empties the popup rows, then subscribes to the list's DisplayAlert
    /// message to show the failed-to-scan alert. OnDisappearing removes the subscription, so each
    /// visible period holds one.
    /// </summary>
    protected override void OnAppearing()
    {
        itemTapped = false;
       
        stockAdjList.Clear();

        MessagingCenter.Subscribe<InventoryDataListLoadable>(this, "DisplayAlert", sender =>
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await new ZenAlert("", mFailedToScan, mOk).DisplayZenAlert();
            });
        });
    }

    /// <summary>
    /// Clearing itemTapped lets the next list selection open a dialog again. Both the PopupLayout
    /// and the current PopupElement are dismissed on the main thread. popupPage must already be
    /// set, which holds because this is only reached from buttons inside the popup.
    /// </summary>
    private async Task CloseLocationDialog()
    {
        itemTapped = false;
        MainThread.BeginInvokeOnMainThread(() =>
        {
            Popup.DismissPopup();
            popupPage.ClosePopupElement();
        });
    }

    /// <summary>
    /// Resets the list's PressedOnce flag and drops the DisplayAlert subscription, so alerts stop
    /// while the page is hidden.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        InventoryDataListLoadable.PressedOnce = false;
        MessagingCenter.Unsubscribe<InventoryDataListLoadable>(this, "DisplayAlert");
    }
}
