/*
 * Runs a receive-without-purchase-order screen: an item search box sits above a list bound to
 * Model.ItemListView, and each item found by typing, scanning or picking becomes a
 * ReceivedNoPoItem that goes to AddAction. AddAction either counts the scan straight onto a
 * matching line or opens DetailModal, a popup for location, quantity, lot, expiry and serials
 * whose Save merges the entry into the model's ReceiveNoPoItems, ItemListView and
 * ReceiveNoPoSerials. The BindingContext must be a ReceiveWOPOCarouselObject, and each handler
 * reads Model from it afresh. The viewModelId counter ties every data line to its view row and
 * serials. The Serials buffer holds scanned serials until Save writes them or Cancel drops them.
 */
using CommunityToolkit.Mvvm.Messaging;
using Core.Data;
using Core.Elements;
using Core.Helpers;
using Core.Lang;
using Core.ViewModels;
using Core.Views;
using Core.Views.Elements;
using Core.Views.Elements.DataLists.Cells;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Core.Templates.ReceiveWOPO
{


    /// <summary>
    /// A two-row grid. Row 0 holds the item search box and grows while its drop-down is open. Row 1
    /// holds the list of received lines.
    /// </summary>
    public class ItemTemplate : Grid
    {
        /// <summary>
        /// These drop-downs fill their own grid rows. The location box is not placed in this grid;
        /// DetailModal adds it to row 1 of each popup it builds.
        /// </summary>
        ComboBox<ComboBoxListData>? itemComboBox;
        ComboBox<ComboBoxListData>? locationComboBox;
        /// <summary>
        /// Unfiltered drop-down entries built once in InitComboBoxes. The search handlers restore
        /// them whenever the search text is cleared or a row is chosen.
        /// </summary>
        List<ComboBoxListData>? itemComboData;
        List<ComboBoxListData>? locationComboData;
        ListView? itemList;
        /// <summary>
        /// Cached model; every handler that needs it reassigns it from BindingContext first, so it
        /// always reflects the current binding.
        /// </summary>
        ReceiveWOPOModel? model;
        /// <summary>
        /// Every item master and warehouse location, loaded once at construction; text searches
        /// filter these in memory rather than querying again.
        /// </summary>
        List<ItemMaster>? items;
        List<InvLocation>? locations;
        /// <summary>
        /// Running id handed out with a post-increment, so the first line gets 0, the next 1, and
        /// so on. It links a ReceivedNoPoItem to its ReceiveNoPOViewModel row and to serials
        /// through tiedToViewModelId.
        /// </summary>
        int viewModelId = 0;
        /// <summary>
        /// Serials buffered for the line open in DetailModal. They are loaded from the model when
        /// the popup opens, edited in the serial popup, written by HandleSerials on Save and
        /// cleared on Cancel.
        /// </summary>
        ObservableList<SerialViewModelContainer> Serials = new();
        Label? supplierHeader;
        Label? supplierLabel;
        Grid? supplierGrid;
        Grid? contentGrid;
        /// <summary>
        /// Rebuilt by each DetailModal call. The location combo handlers resize its row 1, where
        /// the location box sits.
        /// </summary>
        Grid? modalGrid;
        public ItemTemplate()
        {
            // Row 0 starts at 50 units, the height of the search box alone; the item combo
            // handlers raise it by the drop-down height while the list is shown.
            RowDefinitions = new RowDefinitionCollection
            {
                new() { Height = new GridLength(50, GridUnitType.Absolute)},
                new() { Height = new GridLength(1, GridUnitType.Star)}
            };
            RowSpacing = 10;
            this.Padding = 10;
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground,
                                                    ZenColor.PageBackgroundDark);

            var scroll = new ScrollView { Content = contentGrid };
            scroll.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground,
                                                       ZenColor.PageBackgroundDark);
            // Setup loads item and location data synchronously through the data-access classes, so
            // construction waits on those calls.
            Setup();
        }

        /// <summary>
        /// The three Init calls must come before the Add calls, because itemComboBox and itemList
        /// stay null until InitComboBoxes and InitList create them.
        /// </summary>
        void Setup()
        {
            InitSupplierInfo();
            InitComboBoxes();
            InitList();
            this.Add(itemComboBox!, 0, 0);
            this.Add(itemList!, 0, 1);
            
        }

        void InitSupplierInfo()
        {
            // The header text is the localized SUPPLIER concept followed by a colon. The value
            // label beside it is data-bound.
            supplierHeader = new Label { Text = $"{Lexicon.GetConcept("SUPPLIER")}:" };
            supplierHeader.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground,
                                                    ZenColor.PageBackgroundDark);
            supplierHeader.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText,
                                        ZenColor.LabelTextDark);
            supplierHeader.HorizontalOptions = LayoutOptions.Fill;
            supplierHeader.VerticalOptions = LayoutOptions.Fill;
            supplierHeader.HorizontalTextAlignment = TextAlignment.Start;
            supplierHeader.VerticalTextAlignment = TextAlignment.Center;
            supplierHeader.FontSize = 20;

            supplierLabel = new Label();
            supplierLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground,
                                                    ZenColor.PageBackgroundDark);
            supplierLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText,
                                       ZenColor.LabelTextDark);
            // The path is resolved against this control's BindingContext, so the label shows the
            // bound model's Supplier.suppliername.
            supplierLabel.SetBinding(Label.TextProperty, "Model.Supplier.suppliername");
            supplierLabel.HorizontalOptions = LayoutOptions.Fill;
            supplierLabel.VerticalOptions = LayoutOptions.Fill;
            supplierLabel.HorizontalTextAlignment = TextAlignment.Center;
            supplierLabel.VerticalTextAlignment = TextAlignment.Center;
            supplierLabel.FontSize = 20;

            // One 50-unit row split into two equal columns: the header sits on the left and the
            // supplier name on the right.
            supplierGrid = new Grid
            {
                RowDefinitions = new RowDefinitionCollection
                {
                    new() {Height = new GridLength(50, GridUnitType.Absolute)}
                },
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new() {Width = new GridLength(1, GridUnitType.Star)},
                    new() {Width = new GridLength(1, GridUnitType.Star)},
                },
                Padding = 5
            };

            supplierGrid.Add(supplierHeader, 0, 0);
            supplierGrid.Add(supplierLabel, 1, 0);
        }

        void InitComboBoxes()
        {
            // Each item master becomes a drop-down entry that shows its SKU and carries imasterid
            // as Id. The selection handlers later look items up by that Id.
            items = ItemMasterDataAccess.GetItemMasters();
            itemComboData = new List<ComboBoxListData>();
            foreach (ItemMaster i in items)
            {
                ComboBoxListData data = new ComboBoxListData
                {
                    RowText = i.imastersku,
                    Id = i.imasterid
                };

                itemComboData.Add(data);
            }

            // Focus, text and selection events of the item box drive the filtering, resizing and
            // adding logic below.
            ComboBoxActions itemComboBoxActions = new()
            {
                TextChanged = ItemComboBox_TextChanged,
                SearchLostFocus = ItemComboBox_Unfocused,
                ItemSelected = ItemComboBox_ItemSelected,
                SearchGainedFocus = ItemComboBox_Focused
            };

            itemComboBox = new ComboBox<ComboBoxListData>(itemComboData, itemComboBoxActions, true);
            // Pressing Enter in the item search also sends the stayOnPage message through
            // SearchBar_Completed.
            itemComboBox.SearchBar.Completed += SearchBar_Completed;

            // Only locations of the logged-in user's warehouse (whid) are offered, so
            // App.LoggedInUser must be set before this template is built.
            locations = LocationDataAccess.GetLocationsForWarehouse(App.LoggedInUser.whid);
            locationComboData = new List<ComboBoxListData>();
            foreach(InvLocation l in locations)
            {
                // Location entries show ilname and carry ilid as Id; Save writes that Id to
                // invlocationid.
                ComboBoxListData data = new ComboBoxListData
                {
                    RowText = l.ilname,
                    Id = l.ilid
                };

                locationComboData.Add(data);
            }

            ComboBoxActions locationComboBoxActions = new ()
            {
                TextChanged = LocationComboBox_TextChanged,
                SearchLostFocus = LocationComboBox_Unfocused,
                ItemSelected = LocationComboBox_ItemSelected,
                SearchGainedFocus = LocationComboBox_Focused
            };

            locationComboBox = new ComboBox<ComboBoxListData>(locationComboData, locationComboBoxActions, true);
        }
        /// <summary>
        /// Shows the item drop-down and grows row 0 to the drop-down's current HeightRequest plus
        /// the 50-unit search bar. That height is the one last set by the text or selection
        /// handlers.
        /// </summary>
        private void ItemComboBox_Focused(object? sender, FocusEventArgs e)
        {
            itemComboBox!.DropDown.IsVisible = true;

            MainThread.BeginInvokeOnMainThread(() =>
            {
                RowDefinitions![0].Height = new GridLength(itemComboBox!.DropDown.HeightRequest + 50, GridUnitType.Absolute);
            });
        }

        /// <summary>
        /// Filters the item drop-down as the user types. Text of the form IM+digits matches entries
        /// whose Id contains those digits. Any other text is a case-insensitive substring search
        /// over SKU, UPC and user fields 1 to 5. If that finds nothing, an exact alternate-barcode
        /// lookup maps the text to its item. The drop-down then shows at most three rows.
        /// </summary>
        private void ItemComboBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            string? newValue = e.NewTextValue;
            if (StringHelper.StringContainsText(newValue))
            {
                List<ComboBoxListData> comboBoxlistData;
                List<ItemMaster> searchedItems = new();
                
                if (newValue.StartsWith("IM+"))
                {
                    // Takes the text between the first and second plus signs. IM+12 matches ids
                    // 12, 112 and 120. A bare IM+ yields an empty string, which every id contains,
                    // so all items are listed.
                    string idString = newValue.Split("+")[1];
                    comboBoxlistData = itemComboData!.FindAll(data =>
                    {
                        return data.Id.ToString().Contains(idString);
                    });
                }
                else
                {
                    // The or-chain stops at the first field that contains the text, so an item
                    // appears once however many of its fields match.
                    searchedItems = items!.FindAll(im => { 
                        return im.imastersku.Contains(newValue, StringComparison.CurrentCultureIgnoreCase) ||  
                        im.imasterupc.Contains(newValue, StringComparison.CurrentCultureIgnoreCase) || 
                        im.userfield1.Contains(newValue, StringComparison.CurrentCultureIgnoreCase) || 
                        im.userfield2.Contains(newValue, StringComparison.CurrentCultureIgnoreCase) || 
                        im.userfield3.Contains(newValue, StringComparison.CurrentCultureIgnoreCase) || 
                        im.userfield4.Contains(newValue, StringComparison.CurrentCultureIgnoreCase) || 
                        im.userfield5.Contains(newValue, StringComparison.CurrentCultureIgnoreCase); });
                    if (searchedItems.Count == 0)
                    {
                        // Runs only when no field matched, and goes through the data-access layer
                        // on each such keystroke. A hit narrows the list to the single item that
                        // owns that alternate barcode.
                        ItemMasterUom? imUom = ItemMasterUOMDataAccess.GetItemMasterUOMByAltBarcode(newValue);
                        if (imUom != null)
                        {
                            searchedItems = items!.FindAll(im =>
                            {
                                return im.imasterid == imUom.imasterid;
                            });
                        }
                    }

                    comboBoxlistData = new List<ComboBoxListData>();
                    foreach (ItemMaster i in searchedItems)
                    {
                        ComboBoxListData data = new ComboBoxListData
                        {
                            RowText = i.imastersku,
                            Id = i.imasterid
                        };
                        comboBoxlistData.Add(data);
                    }
                }

                itemComboBox!.DropDown.ItemsSource = comboBoxlistData;

                // The drop-down height is RowHeight times min(count, 3). With a RowHeight of 40,
                // five matches give 120 and row 0 becomes 170; no matches give 0, leaving row 0 at
                // 50.
                if (comboBoxlistData.Count < 3)
                {
                    itemComboBox.DropDown.HeightRequest = itemComboBox.DropDown.RowHeight * comboBoxlistData.Count;
                }
                else
                {
                    itemComboBox.DropDown.HeightRequest = itemComboBox.DropDown.RowHeight * 3;
                }
                RowDefinitions[0].Height = new GridLength(itemComboBox.DropDown.HeightRequest + 50, GridUnitType.Absolute);
            }
            else
            {
                // Empty or blank text restores the full item list, sized by the same three-row
                // cap.
                itemComboBox!.DropDown.ItemsSource = itemComboData;
                if (itemComboData!.Count < 3)
                {
                    itemComboBox.DropDown.HeightRequest = itemComboBox.DropDown.RowHeight * itemComboData.Count;
                }
                else
                {
                    itemComboBox.DropDown.HeightRequest = itemComboBox.DropDown.RowHeight * 3;
                }
                RowDefinitions[0].Height = new GridLength(itemComboBox.DropDown.HeightRequest + 50, GridUnitType.Absolute);
            }
        }

        /// <summary>
        /// When the item search loses focus, the typed text is resolved to exactly one item, which
        /// is added. IM+id loads that id from the data-access layer. Other text needs an exact
        /// case-insensitive match on SKU, UPC or a user field, then falls back to an alternate
        /// barcode. A new line starts at quantity 0, the item's price and the model's current
        /// Location.
        /// </summary>
        void ItemComboBox_Unfocused(object? sender, FocusEventArgs e)
        {
            ReceiveWOPOCarouselObject vm = (ReceiveWOPOCarouselObject)BindingContext;
            model = vm.Model;

            ZenSearchEntry? searchEntry = sender as ZenSearchEntry;
            itemComboBox!.DropDown.IsVisible = false;
            if (searchEntry != null && StringHelper.StringContainsText(searchEntry.Text))
            {
                string searchText = searchEntry.Text;
                ItemMasterUom? imUom = null;
                if (searchText.StartsWith("IM+"))
                {
                    // Text such as IM+abc or a bare IM+ fails to parse and adds nothing. A lookup
                    // that throws is swallowed, which also adds nothing.
                    if (int.TryParse(searchText.Split('+')[1], out int id))
                    {
                        ItemMaster? im = null;
                        try
                        {
                            im = ItemMasterDataAccess.GetItemMasterById(id);
                        } catch (Exception){ }
                        
                        if(im != null)
                        {
                            ReceivedNoPoItem receivedNoPoItem = new();
                            string uom = "Each";
                            // Delivery time is recorded in UTC as yyyy-MM-dd HH:mm:ss text.
                            receivedNoPoItem.datedelivered = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}";
                            receivedNoPoItem.deliveredquantity = 0;
                            receivedNoPoItem.delivereduom = uom;
                            receivedNoPoItem.imasterid = im.imasterid;
                            receivedNoPoItem.purchasedprice = im.imasterprice;
                            // model.Location supplies the starting location; DetailModal
                            // preselects the drop-down entry with this id.
                            receivedNoPoItem.invlocationid = model.Location.ilid;
                            // The post-increment gives this line the current counter value and
                            // moves the counter on for the next line.
                            receivedNoPoItem.ViewModelId = viewModelId++;
                            AddAction(im, receivedNoPoItem);
                        }
                    }
                }
                else
                {
                    ItemMaster? im = null;
                    // Find returns the first exact match in load order, so a value shared by two
                    // items always resolves to the earlier one.
                    im = items!.Find(im =>
                    {
                        return im.imastersku.Equals(searchText, StringComparison.CurrentCultureIgnoreCase) ||
                                   im.imasterupc.Equals(searchText, StringComparison.CurrentCultureIgnoreCase) ||
                                   im.userfield1.Equals(searchText, StringComparison.CurrentCultureIgnoreCase) ||
                                   im.userfield2.Equals(searchText, StringComparison.CurrentCultureIgnoreCase) ||
                                   im.userfield3.Equals(searchText, StringComparison.CurrentCultureIgnoreCase) ||
                                   im.userfield4.Equals(searchText, StringComparison.CurrentCultureIgnoreCase) ||
                                   im.userfield5.Equals(searchText, StringComparison.CurrentCultureIgnoreCase);
                    });
                    if (im == null)
                    {
                        imUom = ItemMasterUOMDataAccess.GetItemMasterUOMByAltBarcode(searchText);
                        if (imUom != null)
                        {
                            im = items!.Find(im =>
                            {
                                return im.imasterid == imUom.imasterid;
                            });
                        }
                    }

                    if (im != null)
                    {
                        ReceivedNoPoItem receivedNoPoItem = new();
                        // A hit through an alternate barcode records that barcode's unit name; any
                        // other hit uses Each. AddAction compares units, so the same item scanned
                        // by its UPC and by an alternate barcode forms separate lines.
                        string uom = imUom == null ? "Each" : UnitOfMeasurementDataAccess.GetById(imUom.uomid).uomname;
                        receivedNoPoItem.datedelivered = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}";
                        receivedNoPoItem.deliveredquantity = 0;
                        receivedNoPoItem.delivereduom = uom;
                        receivedNoPoItem.imasterid = im.imasterid;
                        receivedNoPoItem.purchasedprice = im.imasterprice;
                        receivedNoPoItem.invlocationid = model.Location.ilid;
                        receivedNoPoItem.ViewModelId = viewModelId++;
                        AddAction(im, receivedNoPoItem);
                    }

                }
            }
            itemComboBox.DropDown.IsVisible = false;
            // Row 0 shrinks back to the bare search bar's 50 units once the drop-down is hidden.
            MainThread.BeginInvokeOnMainThread(() => { RowDefinitions![0].Height = new GridLength(50, GridUnitType.Absolute); });
        }

        /// <summary>
        /// Picking a drop-down row reloads that item master by Id from the data-access layer, then
        /// adds it with unit Each.
        /// </summary>
        void ItemComboBox_ItemSelected(object? sender, SelectedItemChangedEventArgs e)
        {
            ReceiveWOPOCarouselObject vm = (ReceiveWOPOCarouselObject)BindingContext;
            model = vm.Model;

            // Clearing SelectedItem below raises this handler again with no selection; data is
            // then null, so nothing is added and only the reset runs.
            ComboBoxListData? data = e.SelectedItem as ComboBoxListData;
            ItemMaster? item = null;
            if (data != null)
            {
                item = ItemMasterDataAccess.GetItemMasterById(data.Id);
            }
            if (item != null)
            {
                ReceivedNoPoItem receivedNoPoItem = new();
                string uom = "Each";
                receivedNoPoItem.datedelivered = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}";
                receivedNoPoItem.deliveredquantity = 0;
                receivedNoPoItem.delivereduom = uom;
                receivedNoPoItem.imasterid = item.imasterid;
                receivedNoPoItem.purchasedprice = item.imasterprice;
                receivedNoPoItem.invlocationid = model.Location.ilid;
                receivedNoPoItem.ViewModelId = viewModelId++;
                AddAction(item, receivedNoPoItem);
            }
            // The selection is cleared so the same row can be picked again. The full list and its
            // height are restored so the next focus shows every item.
            itemComboBox!.DropDown.SelectedItem = null;
            itemComboBox.DropDown.ItemsSource = itemComboData;
            if (itemComboData!.Count < 3)
            {
                itemComboBox.DropDown.HeightRequest = itemComboBox.DropDown.RowHeight * itemComboData.Count;
            }
            else
            {
                itemComboBox.DropDown.HeightRequest = itemComboBox.DropDown.RowHeight * 3;
            }

            MainThread.BeginInvokeOnMainThread(() => { RowDefinitions![0].Height = new GridLength(50, GridUnitType.Absolute); });
        }

        /// <summary>
        /// Broadcasts a stayOnPage SimpleMessage on the default weak-reference messenger to any
        /// registered MessageHelper&lt;SimpleMessage&gt; recipient.
        /// </summary>
        private void SearchBar_Completed(object? sender, EventArgs e)
        {
            WeakReferenceMessenger.Default.Send(new MessageHelper<SimpleMessage>(new SimpleMessage("stayOnPage")));
        }

        /// <summary>
        /// Works like the item filter with a LOC+ prefix, searching name and description with no
        /// barcode fallback. It resizes modalGrid row 1 because the location box only appears
        /// inside DetailModal's popup.
        /// </summary>
        private void LocationComboBox_TextChanged(object? sender, TextChangedEventArgs e)
        {
            string? newValue = e.NewTextValue;

            if (StringHelper.StringContainsText(newValue))
            {
                List<ComboBoxListData> cbld;
                List<InvLocation> searchedLocations = new();
                
                if (newValue.StartsWith("LOC+"))
                {
                    // As with IM+, LOC+ alone yields an empty string, which lists every location.
                    string idString = newValue.Split("+")[1];
                    cbld = locationComboData!.FindAll(data =>
                    {
                        return data.Id.ToString().Contains(idString);
                    });
                }
                else
                {
                    searchedLocations = locations!.FindAll(im => {
                        return im.ilname.Contains(newValue, StringComparison.CurrentCultureIgnoreCase) ||
                        im.ildescription.Contains(newValue, StringComparison.CurrentCultureIgnoreCase);
                    });
                    
                    cbld = new List<ComboBoxListData>();
                    foreach (InvLocation i in searchedLocations!)
                    {
                        ComboBoxListData data = new ComboBoxListData
                        {
                            RowText = i.ilname,
                            Id = i.ilid
                        };
                        cbld.Add(data);
                    }
                }

                locationComboBox!.DropDown.ItemsSource = cbld;

                // Same three-row cap: two matches give 2 × RowHeight, and seven give 3 ×
                // RowHeight.
                if (cbld!.Count < 3)
                {
                    locationComboBox.DropDown.HeightRequest = locationComboBox.DropDown.RowHeight * cbld.Count;
                }
                else
                {
                    locationComboBox.DropDown.HeightRequest = locationComboBox.DropDown.RowHeight * 3;
                }
                modalGrid!.RowDefinitions[1].Height = new GridLength(locationComboBox.DropDown.HeightRequest + 50, GridUnitType.Absolute);
            }
            else
            {
                locationComboBox!.DropDown.ItemsSource = locationComboData;
                if (locationComboData!.Count < 3)
                {
                    locationComboBox.DropDown.HeightRequest = locationComboBox.DropDown.RowHeight * locationComboData.Count;
                }
                else
                {
                    locationComboBox.DropDown.HeightRequest = locationComboBox.DropDown.RowHeight * 3;
                }
                modalGrid!.RowDefinitions[1].Height = new GridLength(locationComboBox.DropDown.HeightRequest + 50, GridUnitType.Absolute);
            }
            
        }

        /// <summary>
        /// When the location search loses focus, the typed text is resolved to a location, and its
        /// drop-down entry becomes the selection that Save reads. Blank text leaves the current
        /// selection untouched.
        /// </summary>
        void LocationComboBox_Unfocused(object? sender, FocusEventArgs e)
        {
            ZenSearchEntry? searchEntry = sender as ZenSearchEntry;
            locationComboBox!.DropDown.IsVisible = false;
            InvLocation? location = null;
            if (searchEntry != null && StringHelper.StringContainsText(searchEntry.Text))
            {
                string searchText = searchEntry.Text;
                if (searchText.StartsWith("LOC+"))
                {
                    // A LOC+ id is loaded through the data-access layer, and any exception leaves
                    // location null. A location found this way that is not in this warehouse's
                    // list makes the Find below return null, which clears the selection.
                    if (int.TryParse(searchText.Split('+')[1], out int id))
                    {
                        try
                        {
                            location = LocationDataAccess.GetInvLocation(id);
                        } catch (Exception)
                        {

                        }
                    }
                }
                else
                {
                    // Other text must equal a location's name or description exactly, ignoring
                    // case; the first such location in load order wins.
                    location = locations!.Find(l =>
                    {
                        return l.ilname.Equals(searchText, StringComparison.CurrentCultureIgnoreCase) ||
                            l.ildescription.Equals(searchText, StringComparison.CurrentCultureIgnoreCase);
                    });

                    
                }

                if(location != null)
                {
                    locationComboBox.DropDown.SelectedItem = locationComboData!.Find(l => {
                        return l.Id == location.ilid;
                    });
                }
            }
            locationComboBox.DropDown.IsVisible = false;
            MainThread.BeginInvokeOnMainThread(() => { modalGrid!.RowDefinitions![1].Height = new GridLength(50, GridUnitType.Absolute); });
        }

        /// <summary>
        /// Shows the location drop-down and sizes popup row 1 to fit it plus the 50-unit search
        /// bar.
        /// </summary>
        void LocationComboBox_Focused(object? sender, FocusEventArgs e)
        {
            locationComboBox!.DropDown.IsVisible = true;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                modalGrid!.RowDefinitions![1].Height = new GridLength(locationComboBox.DropDown.HeightRequest + 50, GridUnitType.Absolute);
                
            });
        }

        /// <summary>
        /// Cancel, Save and RemoveItem set the selection to null, which lands here with no data;
        /// the early return ignores those resets.
        /// </summary>
        void LocationComboBox_ItemSelected(object? sender, SelectedItemChangedEventArgs e)
        {
            ComboBoxListData? data = e.SelectedItem as ComboBoxListData;
            if (data == null) return;

            // The search text is cleared and the chosen name becomes the placeholder. The box
            // shows the selection while staying empty for a new search.
            locationComboBox!.SearchBar.Text = string.Empty;
            locationComboBox.SearchBar.Placeholder = data.RowText;
            locationComboBox.DropDown.ItemsSource = locationComboData;
            if (locationComboData!.Count < 3)
            {
                locationComboBox.DropDown.HeightRequest = locationComboBox.DropDown.RowHeight * locationComboData.Count;
            }
            else
            {
                locationComboBox.DropDown.HeightRequest = locationComboBox.DropDown.RowHeight * 3;
            }

            MainThread.BeginInvokeOnMainThread(() => { modalGrid!.RowDefinitions![1].Height = new GridLength(50, GridUnitType.Absolute); });
            
        }

        /// <summary>
        /// Decides how a found item is recorded. When one-to-one scanning is on (setting value 1)
        /// and the item is basic, each scan adds one unit to a line matching item, unit, location,
        /// lot and expiry, or starts a new line at 1. Scanning one SKU three times thus yields a
        /// single line of 3. Every other case opens DetailModal.
        /// </summary>
        void AddAction(ItemMaster item, ReceivedNoPoItem noPoItem)
        {
            ReceiveWOPOCarouselObject vm = (ReceiveWOPOCarouselObject)BindingContext;
            model = vm.Model;

            bool basicItem = CheckItemIsBasic(item);


            if (App.Settings!.enableonetoonescanning == 1
                & basicItem)
            {
                foreach (ReceivedNoPoItem existingItem in model.ReceiveNoPoItems)
                {
                    if (noPoItem.imasterid == existingItem.imasterid
                    && noPoItem.delivereduom == existingItem.delivereduom
                    && noPoItem.invlocationid == existingItem.invlocationid
                    && noPoItem.lotnumber == existingItem.lotnumber
                    && noPoItem.expirydate == existingItem.expirydate)
                    {
                        // The data line and its view row are separate objects found through
                        // ViewModelId, so both quantities are raised to keep the list in step.
                        existingItem.deliveredquantity += 1;
                        ReceiveNoPOViewModel? itemInList = GetViewItem(existingItem);
                        if (itemInList != null)
                        {
                            itemInList.polqty += 1;
                        }
                        // Clearing the search text here and at the end readies the box for the
                        // next scan in every path.
                        itemComboBox!.SearchBar.Text = string.Empty;
                        return;
                    }
                }

                // The incoming line arrived with quantity 0; the first scan counts as 1 before it
                // is added to both lists.
                noPoItem.deliveredquantity = 1;
                model.ItemListView.Add(new ReceiveNoPOViewModel(noPoItem));
                model.ReceiveNoPoItems.Add(noPoItem);
            }
            else if (App.Settings!.enableonetoonescanning == 1
               && !basicItem)
            {
                DetailModal(item, noPoItem);                
            }
            else
            {
                DetailModal(item, noPoItem);
            }
            itemComboBox!.SearchBar.Text = string.Empty;
        }

        /// <summary>
        /// Returns the first stored line with the same item, unit and location as noPoItem and with
        /// exactly the lot and expiry passed in. Save passes the values just entered, not those
        /// held on noPoItem. A null lot matches only a null lotnumber, not an empty one. When
        /// editing without changing anything, the match is the edited line itself.
        /// </summary>
        ReceivedNoPoItem? CheckItemInList(ReceivedNoPoItem noPoItem, string? lotno = null, string? date = null)
        {
            ReceiveWOPOCarouselObject vm = (ReceiveWOPOCarouselObject)BindingContext;
            model = vm.Model;

            foreach (ReceivedNoPoItem existingItem in model.ReceiveNoPoItems)
            {
                if (noPoItem.imasterid == existingItem.imasterid
                    && noPoItem.delivereduom == existingItem.delivereduom
                    && noPoItem.invlocationid == existingItem.invlocationid
                    && lotno == existingItem.lotnumber
                    && date == existingItem.expirydate)
                {
                    return existingItem;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the view row sharing the line's ViewModelId by a linear scan. It returns null for
        /// a null line or when no row carries that id.
        /// </summary>
        ReceiveNoPOViewModel? GetViewItem(ReceivedNoPoItem? existingItem)
        {
            if (existingItem == null)
            {
                return null;
            }
            ReceiveWOPOCarouselObject vm = (ReceiveWOPOCarouselObject)BindingContext;
            model = vm.Model;

            ReceiveNoPOViewModel? vm2 = null;
            foreach (ReceiveNoPOViewModel viewModel in model.ItemListView)
            {
                if (viewModel.ViewModelId == existingItem.ViewModelId)
                {
                    vm2 = viewModel;
                    break;
                }
            }

            return vm2;
        }

        /// <summary>
        /// An item is basic only when none of perishable, tracklot and serialized equals 1. An item
        /// with tracklot 1 is therefore not basic and always goes through the popup.
        /// </summary>
        bool CheckItemIsBasic(ItemMaster item)
        {
            return !((item.perishable == 1) || (item.tracklot == 1) || item.serialized == 1);
        }

        /// <summary>
        /// Builds and shows the detail popup. Row 0 shows the SKU, row 1 the shared location box,
        /// row 2 a separator and row 3 the quantity picker; optional lot, expiry and serial rows
        /// follow, then a star row holding the buttons. isEdit is true when the popup is opened
        /// from the list: it adds a Remove button and changes how Save merges.
        /// </summary>
        async void DetailModal(ItemMaster item, ReceivedNoPoItem noPoItem, bool isEdit = false)
        {
            ReceiveWOPOCarouselObject vm = (ReceiveWOPOCarouselObject)BindingContext;
            model = vm.Model;
            // This is the model's own serial list; only entries tied to this line are copied into
            // the Serials buffer below.
            List<ReceivedNoPoSerial> serials = vm.Model.ReceiveNoPoSerials;
            bool basicItem = CheckItemIsBasic(item);
            Grid itemInfoGrid;
            Label infoHeader;
            Label infoContent;

            itemInfoGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new() { Width = new GridLength(1, GridUnitType.Star)},
                    new() { Width = new GridLength(1, GridUnitType.Star)}
                }
            };

            infoHeader = new Label { Text = $"{Lexicon.GetField("ITEMMASTER", "IMFSKU")}:" };
            infoHeader.HorizontalOptions = LayoutOptions.Fill;
            infoHeader.VerticalOptions = LayoutOptions.Fill;
            infoHeader.HorizontalTextAlignment = TextAlignment.Start;
            infoHeader.VerticalTextAlignment = TextAlignment.Center;

            infoContent = new Label { Text = item.imastersku };
            infoContent.HorizontalOptions = LayoutOptions.Fill;
            infoContent.VerticalOptions = LayoutOptions.Fill;
            infoContent.HorizontalTextAlignment = TextAlignment.End;
            infoContent.VerticalTextAlignment = TextAlignment.Center;

            itemInfoGrid.Add(infoHeader, 0, 0);
            itemInfoGrid.Add(infoContent, 1, 0);

            BoxView lineSeperator = new BoxView { Color = ZenColor.PopupLineSeperator, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };

            ItemPicker deliverPicker = new ItemPicker(startHigh: false, trackedByDecimal: false);

            // The picker starts at the line's current quantity: 0 for a new entry, or the stored
            // amount when editing.
            deliverPicker.PickerEntry.Text = noPoItem.deliveredquantity.ToString();

            DatePicker? datePicker = null;
            Entry? lotEntry = null;
            EnhancedButton? serialButton = null;

            // Row 2 is one unit high and holds only the separator line. Optional rows are appended
            // after row 3, so they start at index 4.
            modalGrid = new Grid
                    {
                        Padding = 10,
                        RowSpacing = 10,
                        RowDefinitions = new RowDefinitionCollection
                        {
                            new() { Height = new GridLength(50, GridUnitType.Absolute) },
                            new() { Height = new GridLength(50, GridUnitType.Absolute) },
                            new() { Height = new GridLength(1, GridUnitType.Absolute) },
                            new() { Height = new GridLength(120, GridUnitType.Absolute) }
                        }
                    };

            // The popup opens with the line's location selected; an id missing from this
            // warehouse's list leaves no selection.
            locationComboBox!.DropDown.SelectedItem = locationComboData!.Find(l =>
            {
                return l.Id == noPoItem.invlocationid;
            });

            if (!basicItem)
            {
                if (item.tracklot == 1)
                {
                    modalGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) });

                    lotEntry = new Entry { Text = noPoItem.lotnumber, Placeholder = ZenLocalization.ZenStrings.LotNumber };
                    lotEntry.SetAppThemeColor(Entry.BackgroundColorProperty, ZenColor.EntryBackground,
                                                           ZenColor.EntryBackgroundDark);
                    lotEntry.SetAppThemeColor(Entry.PlaceholderColorProperty, ZenColor.SearchBarPlaceholder,
                                                           ZenColor.SearchBarPlaceholderDark);
                    lotEntry.SetAppThemeColor(Entry.TextColorProperty, ZenColor.LabelText,
                                                           ZenColor.LabelTextDark);
                }
                if (item.perishable == 1)
                {
                    modalGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) });

                    datePicker = new DatePicker();
                    if (StringHelper.StringContainsText(noPoItem.expirydate))
                    {
                        // The expiry string must be exactly MM/dd/yyyy, the form Save writes; it
                        // is parsed in the invariant culture.
                        datePicker.Date = DateTime.ParseExact(noPoItem.expirydate, "MM/dd/yyyy", CultureInfo.InvariantCulture);
                    }
                    datePicker.SetAppThemeColor(DatePicker.BackgroundColorProperty, ZenColor.EntryBackground,
                                                    ZenColor.EntryBackgroundDark);
                    datePicker.SetAppThemeColor(DatePicker.TextColorProperty, ZenColor.LabelText,
                                                    ZenColor.LabelTextDark);
                }
                if (item.serialized == 1)
                {
                    // With lot, expiry and serial all required, rows 4, 5 and 6 are added, and the
                    // serial button lands on RowDefinitions.Count − 1 = 6.
                    modalGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) });

                    serialButton = new EnhancedButton
                    {
                        Text = string.Format(ZenLocalization.ZenStrings.ScanSerial, Lexicon.GetField("ITEMMASTER", "IMFSERIALNO")),
                        BackgroundColor = ZenColor.SaveButtonBackground,
                        HorizontalOptions = LayoutOptions.Fill,
                        VerticalOptions = LayoutOptions.Fill
                    };
                }

                // Lot takes row 4 when present, and expiry follows it or takes row 4 itself. The
                // serial button takes the last row added, after lot and expiry.
                if (item.tracklot == 1 && item.perishable == 1)
                {
                    modalGrid.Add(lotEntry, 0, 4);
                    modalGrid.Add(datePicker, 0, 5);
                }
                else if (item.tracklot == 1)
                {
                    modalGrid.Add(lotEntry, 0, 4);
                }
                else if (item.perishable == 1)
                {
                    modalGrid.Add(datePicker, 0, 4);
                }
                if (serialButton != null)
                {
                    modalGrid.Add(serialButton, 0, modalGrid.RowDefinitions.Count - 1);
                }
            }

            if (serialButton != null)
            {
                // Loads serials already saved for this line, matched by item, unit and
                // ViewModelId. Each one is inserted at index 0, so the buffer holds them in
                // reverse of the model's order.
                foreach (var serial in serials)
                {
                    if (serial.imasterid == item.imasterid && serial.tiedWithUom == noPoItem.delivereduom && serial.tiedToViewModelId == noPoItem.ViewModelId)
                    {
                        // Each serial row carries a command that deletes it from the buffer by its
                        // number, through RemoveSerial.
                        var vm1 = new SerialViewModel(serial.serialno, new Command<string>((s) => {
                            RemoveSerial(s);
                        }));
                        Serials.Insert(0, new SerialViewModelContainer(serial.serialno, vm1));
                    }
                }
                serialButton.Clicked += (sender2, e2) =>
                {
                    var mainStack = new StackLayout { HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill };
                    // The serial panel receives the quantity currently typed in the picker, or 0
                    // when that text is not a number, together with the buffer and the line's
                    // unit.
                    var serialPanel = new ReceiveNoPOSerialLayout(item.imasterid, double.TryParse(deliverPicker.PickerEntry.Text, out double delivered) ? delivered : 0, Serials, noPoItem.delivereduom);
                    mainStack.Children.Add(serialPanel);

                    var serialPopup = new PopupElement(mainStack, true, true);

                    serialPanel.CloseButton.Clicked += (sender3, e3) => {
                        // Closing the serial popup takes whatever list the panel holds as the
                        // buffer. Nothing reaches the model until Save calls HandleSerials.
                        Serials = serialPanel.Serials;
                        serialPopup.ClosePopupElement();
                    }; ;

                    Navigation.PushModalAsync(serialPopup);
                };
            }

            // The closing star row holds the buttons. For a basic item it is index 4; with a lot
            // only, rows run 0 to 4 and the star row is 5.
            modalGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            Grid buttonGrid = new Grid
            {
                RowSpacing = 25,
                RowDefinitions = new RowDefinitionCollection
                {
                    new() { Height = new GridLength(50, GridUnitType.Absolute) },
                    new() { Height = new GridLength(50, GridUnitType.Absolute) }
                },
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new() { Width = new GridLength(1, GridUnitType.Star) }
                }
            };

            buttonGrid.VerticalOptions = LayoutOptions.Fill;
            buttonGrid.HorizontalOptions = LayoutOptions.Fill;
            buttonGrid.Margin = new Thickness(0, 20, 0, 0);

            EnhancedButton cancelBtn = new EnhancedButton
            {
                Text = ZenLocalization.ZenStrings.Cancel,
                BackgroundColor = ZenColor.CancelButtonBackground,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
            };
            // Cancel closes the popup, drops buffered serials and clears the location selection.
            // The model is left unchanged, and a new line that was never saved is simply
            // discarded.
            cancelBtn.Clicked += (sender, e) =>
            {
                Navigation.PopModalAsync();
                Serials.Clear();
                locationComboBox.DropDown.SelectedItem = null;
            };

            EnhancedButton saveBtn = new EnhancedButton
            {
                Text = ZenLocalization.ZenStrings.Save,
                BackgroundColor = ZenColor.SaveButtonBackground,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            // Save expects a location to be selected. It reads quantity, lot and expiry from the
            // popup and looks for an existing line with the same item, unit, location, lot and
            // expiry. If one is found, the entry is merged into it; otherwise a quantity above 0
            // adds or replaces this line, and with no match a quantity of 0 stores nothing.
            saveBtn.Clicked += (saveSender, saveEvent) =>
            {
                ComboBoxListData? location = locationComboBox.DropDown.SelectedItem as ComboBoxListData;
                // This is the same object as noPoItem under a second name, so it already holds the
                // quantity parsed on the next line.
                ReceivedNoPoItem receivedNoPoItem = noPoItem;
                // The picker takes whole numbers only, as the line holds; an empty entry counts as 0.
                noPoItem.deliveredquantity = double.TryParse(deliverPicker.PickerEntry.Text, out double quantity) ? (int)quantity : 0;
                bool modalClosed = false;

                // The chosen location is written before matching, so CheckItemInList compares
                // against the location picked in the popup.
                noPoItem.invlocationid = location!.Id;

                string? lotNo = null;
                string? expDate = null;

                if (lotEntry != null)
                {
                    lotNo = lotEntry.Text;
                }
                if (datePicker != null)
                {
                    // Expiry is stored as MM/dd/yyyy in the invariant culture, and read back in that
                    // form when the modal reopens.
                    expDate = datePicker.Date.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                }

                ReceivedNoPoItem? existingItem = CheckItemInList(noPoItem, lotNo, expDate);
                ReceiveNoPOViewModel? existingViewItem = GetViewItem(existingItem);

                if (existingItem != null
                    && existingViewItem != null)
                {
                    existingItem.invlocationid = location.Id;
                    // Editing line A (lot L1, quantity 2) into lot L2, where line B already holds
                    // L2 with quantity 5, raises B to 7, appends A's buffered serials to B and
                    // deletes A.
                    if (isEdit && existingItem.ViewModelId != noPoItem.ViewModelId && noPoItem.deliveredquantity > 0)
                    {
                        existingItem.deliveredquantity += noPoItem.deliveredquantity;
                        // true appends the buffered serials to those the target line already has;
                        // false, as on the edit of the same line below, replaces them.
                        HandleSerials(existingItem, true);
                        // RemoveItem closes the modal, so it is not closed again below.
                        RemoveItem(noPoItem.ViewModelId);
                        modalClosed = true;
                    }
                    else if (isEdit && existingItem.ViewModelId == noPoItem.ViewModelId && noPoItem.deliveredquantity > 0)
                    {
                        // An edit that still matches its own line overwrites the quantity rather
                        // than adding to it.
                        existingItem.deliveredquantity = noPoItem.deliveredquantity;
                        HandleSerials(existingItem);
                    }
                    else if (!isEdit && receivedNoPoItem.deliveredquantity > 0)
                    {
                        // A new entry that matches a stored line adds to it; entering 4 against a
                        // line of 6 gives 10.
                        existingItem.deliveredquantity += receivedNoPoItem.deliveredquantity;
                        HandleSerials(existingItem, true);
                    }
                    else if (isEdit)
                    {
                        // An edit to a quantity of 0 deletes the edited line; a new entry of 0
                        // leaves the matched line as it is. RemoveItem already closes the modal,
                        // which is why this returns early.
                        RemoveItem(noPoItem.ViewModelId);
                        return;
                    }

                    // The matched line takes the popup's lot and expiry, which equal its own
                    // because matching required it.
                    existingItem.lotnumber = lotNo;
                    existingItem.expirydate = expDate;

                    // A serialized line keeps the flag HandleSerials set unless its lot is missing.
                    if(lotEntry != null && !StringHelper.StringContainsText(lotEntry.Text))
                    {
                        existingViewItem.DetailMissing = true;
                    }
                    else if (serialButton == null)
                    {
                        existingViewItem.DetailMissing = false;
                    }

                    if (datePicker != null)
                    {
                        existingItem.expirydate = expDate;
                    }

                    // The row is removed and reinserted at its old index, so the collection
                    // reports the change and the list redraws the row in place with the updated
                    // lot, expiry, location and quantity.
                    int oldIndex = model.ItemListView.IndexOf(existingViewItem);
                    model.ItemListView.Remove(existingViewItem);
                    existingViewItem.LotNumber = lotNo;
                    existingViewItem.DateString = expDate;
                    existingViewItem.polocation = location.RowText;
                    existingViewItem.LocationId = location.Id;
                    existingViewItem.polqty = existingItem.deliveredquantity;
                    model.ItemListView.Insert(oldIndex, existingViewItem);
                }
                else if (noPoItem.deliveredquantity > 0)
                {
                    // An edit that matches no line (a new lot or expiry) replaces its own row.
                    if (isEdit)
                    {
                        // The edited line's old row and data entry are dropped before the same
                        // object is re-added with its new lot and expiry. It keeps its
                        // ViewModelId, so HandleSerials replaces its serials.
                        model.ItemListView.Remove(GetViewItem(noPoItem));
                        model.ReceiveNoPoItems.Remove(noPoItem);
                    }
                    noPoItem.lotnumber = lotNo;
                    noPoItem.expirydate = expDate;
                    ReceiveNoPOViewModel newItem = new ReceiveNoPOViewModel(noPoItem);
                    if (lotEntry != null && !StringHelper.StringContainsText(lotEntry.Text))
                    {
                        // A lot-tracked line saved with a blank lot is flagged as missing detail.
                        newItem.DetailMissing = true;
                    }
                    model.ItemListView.Add(newItem);
                    model.ReceiveNoPoItems.Add(noPoItem);
                    HandleSerials(noPoItem);
                }

                if (!modalClosed)
                {
                    Navigation.PopModalAsync();
                }
                // Clearing the selection lets the next popup preselect its own line's location.
                locationComboBox.DropDown.SelectedItem = null;
            };

            if (isEdit)
            {
                // In edit mode the button grid gains a third 50-unit row: Remove takes row 0,
                // Cancel row 1 and Save row 2; otherwise Cancel is row 0 and Save row 1.
                buttonGrid.RowDefinitions.Add(new RowDefinition() { Height = 50});
                EnhancedButton removeBtn = new EnhancedButton
                {
                    Text = ZenLocalization.ZenStrings.Remove,
                    BackgroundColor = ZenColor.ZenCharcoalGray,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill
                };
                removeBtn.Clicked += (removeSender, removeEvent) =>
                {
                    // RemoveItem deletes the line, its view row and its serials, and closes the
                    // popup.
                    RemoveItem(noPoItem.ViewModelId);
                }; ;

                buttonGrid.Add(removeBtn, 0, 0);
            }

            buttonGrid.Add(cancelBtn, 0, isEdit ? 1 : 0);
            buttonGrid.Add(saveBtn, 0, isEdit ? 2 : 1);

            modalGrid.Add(itemInfoGrid, 0, 0);
            // The single location box is moved into each new popup, which is why its handlers
            // resize modalGrid rather than this grid.
            modalGrid.Add(locationComboBox, 0, 1);
            modalGrid.Add(lineSeperator, 0, 2);
            modalGrid.Add(deliverPicker, 0, 3);
            // A basic item has no optional rows, so the star row, and with it the buttons, is row
            // 4.
            modalGrid.Add(buttonGrid, 0, basicItem ? 4 : modalGrid.RowDefinitions.Count - 1);

            var scrollable = new ScrollView { Content = modalGrid };

            PopupElement tempModal = new PopupElement(scrollable, true, true);

            await Navigation.PushModalAsync(tempModal);
        }

        /// <summary>
        /// Deletes everything tied to one ViewModelId: serials, data lines and its view row.
        /// ItemListView is then rebuilt as a new collection holding the remaining rows. It also
        /// clears the location selection and pops the top modal, so it should only be called while
        /// the detail popup is open.
        /// </summary>
        void RemoveItem(int viewModelId)
        {
            ReceiveWOPOCarouselObject vm = (ReceiveWOPOCarouselObject)BindingContext;
            model = vm.Model;

            model.ReceiveNoPoSerials.RemoveAll(s => s.tiedToViewModelId == viewModelId);
            model.ReceiveNoPoItems.RemoveAll(item => item.ViewModelId == viewModelId);
            // SingleOrDefault assumes at most one row per id, which the counter ensures; if no row
            // matches, it yields null and the Remove call removes nothing.
            model.ItemListView.Remove(model.ItemListView.SingleOrDefault(vm => vm.ViewModelId ==  viewModelId));
            ObservableCollection<ReceiveNoPOViewModel> newObservableCollection = new ObservableCollection<ReceiveNoPOViewModel>();
            foreach (ReceiveNoPOViewModel rnpovm in model.ItemListView)
            {
                newObservableCollection.Add(rnpovm);
            }
            model.ItemListView = newObservableCollection;
            locationComboBox!.DropDown.SelectedItem = null;
            Navigation.PopModalAsync();
        }

        //Instead of trying to maintain serials as users add and remove, adding them only when a user confirms the changes will be much simpler.
        void HandleSerials(ReceivedNoPoItem item, bool fromDifferentItem = false)
        {
            
            // The item master is reloaded by id. Non-serialized items return here, before the
            // model or the buffer is touched.
            ItemMaster itemMaster = ItemMasterDataAccess.GetItemMasterById(item.imasterid);
            if (itemMaster.serialized != 1)
            {
                return;
            }
            ReceiveWOPOCarouselObject vm = (ReceiveWOPOCarouselObject)BindingContext;
            model = vm.Model;
            // Unless appending to a different line, the line's old serials are dropped first, so
            // the buffer becomes its complete set.
            if (!fromDifferentItem)
            {
                model.ReceiveNoPoSerials.RemoveAll(s => s.tiedToViewModelId == item.ViewModelId);
            }

            // Each buffered serial is stored against the line's item, location, unit and
            // ViewModelId. The PO number is blank when the model has no Receipt, and receiptid
            // starts at 0.
            foreach (SerialViewModelContainer ser in Serials)
            {
                var sn = new ReceivedNoPoSerial();
                sn.imasterid = item.imasterid;
                sn.invlocationid = item.invlocationid;
                sn.ponumber = model!.Receipt != null ? model.Receipt.ponumber : "";
                sn.receiptid = 0;
                sn.serialno = ser.SN;
                sn.tiedWithUom = item.delivereduom;
                sn.tiedToViewModelId = item.ViewModelId;
                model!.ReceiveNoPoSerials.Add(sn);
            }
            // The buffer is emptied once written, so the next popup starts from the model's stored
            // serials.
            Serials.Clear();
            ReceiveNoPOViewModel? vm2 = GetViewItem(item);

            if (vm2 != null)
            {
                // The row counts as complete only when its stored serial count equals the
                // delivered quantity exactly; quantity 3 with 2 serials stays flagged as missing
                // detail.
                if (model.ReceiveNoPoSerials.FindAll(s => s.tiedToViewModelId == vm2.ViewModelId).Count == item.deliveredquantity)
                {
                    vm2.DetailMissing = false;
                }
                else
                {
                    vm2.DetailMissing = true;
                }
            }
        }

        /// <summary>
        /// Removes the first buffered serial with the given number and, only when that removal
        /// succeeds, sends updateSerials. With a duplicate number, only one copy goes per call.
        /// </summary>
        void RemoveSerial(string serialNo)
        {
            SerialViewModelContainer? cellToRemove = null;

            foreach (SerialViewModelContainer container in Serials)
            {
                if (container.SVM.SerialNumber == serialNo)
                {
                    cellToRemove = container;
                    break;
                }
            }

            if(cellToRemove != null)
            {
                if (Serials.Remove(cellToRemove))
                {
                    WeakReferenceMessenger.Default.Send(new MessageHelper<SimpleMessage>(new SimpleMessage("updateSerials")));
                }
            }
        }

        void InitList()
        {
            // Each row is drawn by ReceiveNoPODataListCell at a fixed 150-unit height.
            itemList = new()
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                ItemTemplate = new DataTemplate(typeof(ReceiveNoPODataListCell))
            };


            // The list binds to Model.ItemListView through the BindingContext, the collection that
            // AddAction, Save and RemoveItem change.
            itemList.SetBinding(ListView.ItemsSourceProperty, "Model.ItemListView");
            itemList.SetAppThemeColor(ListView.BackgroundColorProperty, ZenColor.EntryBackground,
                                   ZenColor.EntryBackgroundDark);
            itemList.RowHeight = 150;
            itemList.ItemSelected += ItemList_ItemSelected;
        }

        /// <summary>
        /// Tapping a row opens its line in DetailModal in edit mode, found through the shared
        /// ViewModelId. Clearing the selection afterwards lets the same row reopen it. The null
        /// selection this raises brings the handler back with vm null, so only the reset runs.
        /// </summary>
        void ItemList_ItemSelected(object? sender, SelectedItemChangedEventArgs e)
        {
            ReceiveNoPOViewModel? vm = e.SelectedItem as ReceiveNoPOViewModel;
            ReceiveWOPOCarouselObject carouselObject = (ReceiveWOPOCarouselObject)BindingContext;
            model = carouselObject.Model;

            if (vm != null)
            {
                ReceivedNoPoItem receivedNoPoItem = model.ReceiveNoPoItems.Find(i => i.ViewModelId == vm.ViewModelId);
                // The item master is reloaded by id so the popup knows which lot, expiry and
                // serial rows to build.
                ItemMaster? itemMaster = ItemMasterDataAccess.GetItemMasterById(receivedNoPoItem.imasterid);
                DetailModal(itemMaster, receivedNoPoItem, true);
            }
            itemList!.SelectedItem = null;
        }
    }
}
