/*
 * Shows a modal page where the user picks inventory locations and turns them into a new cycle
 * count. A single search box switches between item mode and location mode. In item mode its
 * dropdown lists item SKUs, and once an exact item match is made outside editing, the location
 * list narrows to locations holding that item. In location mode typing filters the location list
 * directly. Save reads the AddedToCycleCount and AlreadyInCycleCount flags on the page's locations
 * and sends the new ones through RestManager; on an OfflineException it builds a CycleCount from
 * local inventory and stores it with OfflineManager instead. The mode flags and the
 * savePressed/cancelPressed guards are shared state that every handler reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Core.Data;
using Core.Rest;
using Core.Views;
using Core.Views.Elements.DataLists.Cells;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Core.Lang;
using Core.Elements;
using Core.Classes;
using Microsoft.Maui.Layouts;
using Core.ZenLocalization;
using ItemMaster = Core.Data.ItemMaster;

namespace Core
{
    /// <summary>
    /// Built fully in the constructor; the handlers below work on the fields set up by the create
    /// methods.
    /// </summary>
    public class CreateNewCycleCountPage : ContentPage
    {

        /// <summary>
        /// One combo box serves both modes; changeComboData swaps its rows and placeholder when the
        /// mode changes.
        /// </summary>
        ComboBox<ComboBoxListData> searchComboBox;

        /// <summary>
        /// The full, sorted dropdown rows for the current mode; TextChanged restores these when the
        /// search text is blank.
        /// </summary>
        List<ComboBoxListData> comboData;
        List<ItemMaster> comboBoxItemMasterData;
        /// <summary>
        /// The caller's list, kept whole: filtering assigns new lists to the list view, and Save
        /// reads the flags on these objects.
        /// </summary>
        List<InvLocation> locations;
        List<InvLocation> comboBoxInventoryData;
        /// <summary>
        /// Kept opposite to locationSearchSelected by Button_Clicked; item mode is the starting
        /// mode.
        /// </summary>
        bool itemSearchSelected = true;
        ListView locationListView;
        Label searchByLabel;

        /// <summary>
        /// Localized texts; mItem, mLocation, mSave and mCancel are also used as button
        /// AutomationIds, which Button_Clicked compares to decide what was pressed.
        /// </summary>
        string mLocation;
        string mItem;
        string mSearchBy;
        string mSave;
        string mCancel;
        string mScanOrSearchLocation;
        string mScanOrSearchItems;
        string mFailedToScan;
        string mOk;
        string mPermissionDenied;
        string mCameraOptional;
        string mSelectOneValidLocationForCycleCount;
        string mCycleCountHadNoLocationsWithItems;

        Grid progressButtonGrid;
        StackLayout searchByBtnStack;


        //Buttons
        EnhancedButton saveButton;
        EnhancedButton cancelButton;
        EnhancedButton searchByItem;
        EnhancedButton searchByLocation;

        bool locationSearchSelected = false;

        /// <summary>
        /// Guards so a second tap while a pop or a save is in progress does nothing.
        /// </summary>
        bool cancelPressed = false;
        bool savePressed = false;

        /// <summary>
        /// The order matters: InitLexicon must run first because the create methods use its strings
        /// as button text and AutomationIds, and SetContent must run last because it places the
        /// controls the others build.
        /// </summary>
        public CreateNewCycleCountPage(List<InvLocation> locations)
        {
            HideSoftInputOnTapped = true;
            this.locations = locations;

            this.SetAppThemeColor(ContentPage.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            InitLexicon();
            createSearchByButtons();
            createProgressButtons();
            createLocationList();
            createComboBox();
            SetContent();


        }

        private void InitLexicon()
        {
            mLocation = Lexicon.GetConcept("LOCATION");
            mItem = Lexicon.GetConcept("ITEMMASTER");
            mSave = ZenStrings.Save;
            mCancel = ZenStrings.Cancel;
            mSearchBy = ZenStrings.SearchBy;
            mScanOrSearchItems = ZenStrings.ScanOrSearchItems;
            mScanOrSearchLocation = ZenStrings.ScanOrSearchLocation;
            mFailedToScan = ZenStrings.FailedToScan;
            mOk = ZenStrings.Ok;
            mPermissionDenied = ZenStrings.PermissionDenied;
            mCameraOptional = ZenStrings.CameraOptional;
            // Each format template is filled with lower-cased concept names, so the message uses
            // the configured words for location and cycle count.
            mSelectOneValidLocationForCycleCount = string.Format(ZenStrings.SelectOneValidLocationForCycleCount, Lexicon.GetConcept("LOCATION").ToLower(), Lexicon.GetConcept("CYCLECOUNT").ToLower());
            mCycleCountHadNoLocationsWithItems = string.Format(ZenStrings.CycleCountHadNoLocationsWithItems, Lexicon.GetConcept("CYCLECOUNT").ToLower(), Lexicon.GetConcept("LOCATION", false).ToLower(), Lexicon.GetConcept("ITEMMASTER", false).ToLower());


        }

        private void SetContent()
        {
            StackLayout v_stack = new StackLayout
            {
                Padding = 20,
                Children = {
                    searchByBtnStack,
                    searchComboBox,
                    locationListView,
                    progressButtonGrid,
                }

            };


            // The content assignment is queued onto the main thread instead of being made inline.
            MainThread.BeginInvokeOnMainThread(() => Content = v_stack);
        }

        private void createLocationList()
        {
            locationListView = new ListView();
            // Each row is drawn by NewCycleCountCell, bound to one InvLocation.
            locationListView.ItemTemplate = new DataTemplate(typeof(Elements.NewCycleCountCell));
            locationListView.ItemsSource = locations;
            locationListView.ItemTapped += delegate (object sender, ItemTappedEventArgs e)
            {
                // Clearing the selection on every tap stops rows from staying highlighted and lets
                // the same row be tapped again.
                locationListView.SelectedItem = null;
            };

           
        }


        /// <summary>
        /// Reloads both item masters and the warehouse's locations on every mode switch, then
        /// builds rows only from the list for the active mode. In location mode the dropdown is
        /// hidden and OverrideDropDownView is set, so typing works on the location list view
        /// instead.
        /// </summary>
        private void changeComboData()
        {
            comboBoxItemMasterData = ItemMasterDataAccess.GetItemMasters();
            comboBoxInventoryData = LocationDataAccess.GetLocationsForWarehouse(App.LoggedInUser.whid);
            comboData = new List<ComboBoxListData>();

            if (itemSearchSelected)
            {
                searchComboBox.OverrideDropDownView = false;

                foreach (ItemMaster imaster in comboBoxItemMasterData)
                {
                    comboData.Add(new ComboBoxListData() { RowText = imaster.imastersku, Id = imaster.imasterid });
                }

                searchComboBox.SearchBar.Placeholder = mScanOrSearchItems;
            }
            else
            {
                searchComboBox.OverrideDropDownView = true;
                searchComboBox.DropDown.IsVisible = false;

                foreach (InvLocation location in comboBoxInventoryData)
                {
                    comboData.Add(new ComboBoxListData() { RowText = location.ilname, Id = location.ilid });
                }


                searchComboBox.SearchBar.Placeholder = mScanOrSearchLocation;
            }

            // Both modes show their rows sorted by display text.
            comboData = comboData.OrderBy(data => data.RowText).ToList();

            searchComboBox.ListItems = comboData;
            // Clears the previous mode's query so it is not applied to the new row set.
            searchComboBox.SearchBar.Text = string.Empty;

        }

        /// <summary>
        /// Sets up the box in item mode, matching the initial itemSearchSelected value.
        /// SearchLostFocus uses the same handler as TextChanged, so losing focus runs the filter
        /// again with IsFocused false and reaches the exact-match branch.
        /// </summary>
        private void createComboBox()
        {
            comboBoxItemMasterData = ItemMasterDataAccess.GetItemMasters();
            comboData = new List<ComboBoxListData>();
            foreach (ItemMaster imaster in comboBoxItemMasterData)
            {
                comboData.Add(new ComboBoxListData() { RowText = imaster.imastersku, Id = imaster.imasterid });
            }

            comboData = comboData.OrderBy(data => data.RowText).ToList();

            ComboBoxActions actions = new ComboBoxActions
            {
                TextChanged = ItemMasterComboBox_TextChanged,
                SearchLostFocus = ItemMasterComboBox_TextChanged,
                SearchGainedFocus = ItemMasterComboBox_GainedFocus,
                ItemSelected = ItemMasterComboBox_ItemSelected,

            };

            searchComboBox = new ComboBox<ComboBoxListData>(comboData, actions, true);
            searchComboBox.VerticalOptions = LayoutOptions.Center;
            searchComboBox.HorizontalOptions = LayoutOptions.Fill;
            searchComboBox.SearchBar.Placeholder = mScanOrSearchItems;
        }


        /// <summary>
        /// Handles a blank text, a scanned prefixed barcode, live filtering while editing (or at
        /// any time in location mode), and an exact item match once the box is no longer focused.
        /// </summary>
        void ItemMasterComboBox_TextChanged(object sender, EventArgs e)
        {
            ZenSearchEntry entry = (ZenSearchEntry)sender;

            // The dropdown only appears while the user is typing in item mode.
            searchComboBox.DropDown.IsVisible = entry.IsFocused && !locationSearchSelected;

            if (string.IsNullOrWhiteSpace(entry.Text))
            {
                searchComboBox.DropDown.ItemsSource = comboData;
                // The height shows at most three rows: with a RowHeight of 40, two rows give 80,
                // and five rows give 120.
                searchComboBox.DropDown.HeightRequest = comboData.Count < 3 ? searchComboBox.DropDown.RowHeight * comboData.Count : searchComboBox.DropDown.RowHeight * 3;


                // A blank search undoes any earlier narrowing of the location list.
                locationListView.ItemsSource = locations;


                return;
            }


            // The prefix must match the mode, so "LOC+" typed in item mode is treated as ordinary
            // search text.
            if ((itemSearchSelected && entry.Text.StartsWith("IM+")) || ((!itemSearchSelected) && entry.Text.StartsWith("LOC+")))//SCANNED BARCODE
            {
                // For "IM+42" in item mode the text after the three-character prefix is "42",
                // which is looked up as item id 42, and the box text is replaced with that item's
                // SKU.
                string barcodeIdStr = entry.Text.Substring(itemSearchSelected ? 3 : 4, entry.Text.Length - (itemSearchSelected ? 3 : 4));// in case they didn't remove the Company+ part of the qr generated barcode

                // A non-numeric id makes Convert.ToInt32 throw; this and any lookup failure are
                // swallowed, leaving the typed text as it is.
                try
                {
                    if (itemSearchSelected)
                    {
                        ItemMaster itemMaster = ItemMasterDataAccess.GetItemMasterById(Convert.ToInt32(barcodeIdStr));
                        entry.Text = itemMaster.imastersku;
                    }
                    else
                    {


                        InvLocation location = LocationDataAccess.GetInvLocation(Convert.ToInt32(barcodeIdStr));
                        entry.Text = location.ilname;
                    }

                }
                catch (Exception)
                {
                }
            }
            else
            {
                string textToLower = entry.Text.ToLower();

                // Item mode filters only while the entry has focus; location mode filters on every
                // change.
                if (entry.IsFocused || locationSearchSelected) //Need to filter the list
                {
                    if (locationSearchSelected)
                    {
                        // This filters the full locations list, so a shorter text shows again what
                        // it matches.
                        List<InvLocation> searchedLocations = locations.FindAll(delegate (InvLocation loc)
                        {
                            // The match is a case-insensitive substring on name or description, so
                            // "a1" matches a location named "A1-01".
                            return (loc.ilname.ToLower().Contains(textToLower) || loc.ildescription.ToLower().Contains(textToLower));
                        });

                        locationListView.ItemsSource = searchedLocations;

                    }
                    else
                    {
                        //Search ItemMaster List
                        List<ComboBoxListData> cData = new List<ComboBoxListData>();
                        // An item matches if the text appears, ignoring case, in its SKU, UPC or
                        // any of the five user fields, while the row still shows the SKU.
                        List<ItemMaster> itemMasters = comboBoxItemMasterData.FindAll(delegate (ItemMaster im)
                        {
                            return im.imastersku.ToLower().Contains(textToLower) || im.imasterupc.ToLower().Contains(textToLower) || im.userfield1.ToLower().Contains(textToLower) || im.userfield2.ToLower().Contains(textToLower) || im.userfield3.ToLower().Contains(textToLower) || im.userfield4.ToLower().Contains(textToLower) || im.userfield5.ToLower().Contains(textToLower);
                        });

                        foreach (ItemMaster imaster in itemMasters)
                        {
                            cData.Add(new ComboBoxListData() { RowText = imaster.imastersku, Id = imaster.imasterid });
                        }

                        searchComboBox.DropDown.ItemsSource = cData;
                        // The same three-row cap as the blank case; itemMasters and cData always
                        // have the same count.
                        searchComboBox.DropDown.HeightRequest = itemMasters.Count < 3 ? searchComboBox.DropDown.RowHeight * itemMasters.Count : searchComboBox.DropDown.RowHeight * 3;
                        if (cData.Count > 0)//random crash fix
                        {
                            searchComboBox.DropDown.ScrollTo(cData[0], ScrollToPosition.Start, false); // this lets the arrow keys work
                        }
                    }

                }
                else //Not Editing the Search box - this would toggle the Locations to product shown
                {
                    //Search if its valid ItemMaster, Filter Locations Additionally For CycleCount

                    ItemMaster barSearchItemMaster = comboBoxItemMasterData.Find(delegate (ItemMaster im)
                    {
                        return im.imastersku.ToLower().Equals(textToLower) || im.imasterupc.ToLower().Equals(textToLower) || im.userfield1.ToLower().Equals(textToLower) || im.userfield2.ToLower().Equals(textToLower) || im.userfield3.ToLower().Equals(textToLower) || im.userfield4.ToLower().Equals(textToLower) || im.userfield5.ToLower().Equals(textToLower);
                    });

                    if (barSearchItemMaster != null)
                    {
                        // The loop stops at the same object that Find returned, so only that
                        // item's inventory locations are fetched.
                        foreach (ItemMaster imaster in comboBoxItemMasterData)
                        {
                            if (imaster == barSearchItemMaster)
                            {
                                List<InventoryItemLocation> itemMasterLocations = InventoryDataAccess.GetInventoryItemLocations(imaster.imasterid);
                                List<InvLocation> foundLocations = new List<InvLocation>();
                                foreach (InventoryItemLocation loc in itemMasterLocations)
                                {
                                    InvLocation locFound = locations.Find(delegate (InvLocation l)
                                    {
                                        // LocationId is held as a string, so it is parsed before
                                        // being compared with the integer ilid.
                                        return l.ilid == int.Parse(loc.LocationId);

                                    });

                                    // Only locations in the page's own list are kept, and each
                                    // once, so an item stored in several lots at one location
                                    // lists that location a single time.
                                    if (locFound != null && foundLocations.Find(delegate (InvLocation l)
                                    {
                                        return l.ilid == locFound.ilid;

                                    }) == null)
                                        foundLocations.Add(locFound);
                                }

                                // The list view shows only the locations where the item is held;
                                // the full list comes back when the text is cleared.
                                locationListView.ItemsSource = foundLocations;

                                break;

                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Clearing the dropdown selection on focus lets the user pick the same row again and have
        /// it count as a new selection.
        /// </summary>
        void ItemMasterComboBox_GainedFocus(object sender, EventArgs e)
        {
            if (searchComboBox.DropDown.SelectedItem != null)
            {
                searchComboBox.DropDown.SelectedItem = null;
            }

            ZenSearchEntry entry = (ZenSearchEntry)sender;

            // A blank box gets a queued unfocus and refocus of the search bar, as the comments
            // below describe.
            if (string.IsNullOrEmpty(entry.Text) || string.IsNullOrWhiteSpace(entry.Text))
            {
                //This should fix the interopt error crash for content not loaded or something,
                //seems to crash if before its loaded you click the search bar then the drop down...
                //Honestly we should be using OnAppearing, but the issues was this view can stay loaded in memory when its navigated away from
                MainThread.BeginInvokeOnMainThread(async () => { searchComboBox.Unfocus(); searchComboBox.DropDown.Unfocus(); searchComboBox.SearchBar.Focus(); });
            }
        }

        /// <summary>
        /// Writes the SKU of the chosen dropdown row into the search bar. If SelectedItem is null,
        /// for example after GainedFocus resets it, reading Id throws and the catch leaves the text
        /// unchanged.
        /// </summary>
        void ItemMasterComboBox_ItemSelected(object sender, EventArgs e)
        {
            try
            {
                ItemMaster master = ItemMasterDataAccess.GetItemMasterById(((ComboBoxListData)searchComboBox.DropDown.SelectedItem).Id);
                searchComboBox.SearchBar.Text = master.imastersku;
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// The item button starts in the save colour and the location button in the cancel colour,
        /// marking item mode as active; both go to Button_Clicked.
        /// </summary>
        private void createSearchByButtons()
        {
            searchByItem = new EnhancedButton { AutomationId = mItem, Text = mItem, BackgroundColor = ZenColor.SaveButtonBackground, TextColor = ZenColor.ButtonText };
            searchByItem.Clicked += Button_Clicked;

            searchByLocation = new EnhancedButton { AutomationId = mLocation, Text = mLocation, BackgroundColor = ZenColor.CancelButtonBackground, TextColor = ZenColor.ButtonText };
            searchByLocation.Clicked += Button_Clicked;

            Grid grid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) },

                },

                ColumnDefinitions =
                {
                    new ColumnDefinition { },
                    new ColumnDefinition { }
                },

                Padding = 10,
                ColumnSpacing = 10
            };

            // Item sits on the left and location on the right, in two equal columns.
            grid.Add(searchByItem, 0,0);
            grid.Add(searchByLocation, 1,0);

            searchByLabel = new Label() { Text = mSearchBy };
            searchByLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            searchByLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
            searchByLabel.FontAttributes = FontAttributes.Bold;
            searchByLabel.FontSize = 24;

            searchByBtnStack = new StackLayout
            {
                Children = {
                        searchByLabel,
                        grid,
                    },
            };

        }

        /// <summary>
        /// Cancel sits on the left and Save on the right; both share Button_Clicked with the mode
        /// buttons.
        /// </summary>
        private void createProgressButtons()
        {
            saveButton = new EnhancedButton { AutomationId = mSave, Text = mSave, BackgroundColor = ZenColor.SaveButtonBackground, TextColor = ZenColor.ButtonText };
            saveButton.Clicked += Button_Clicked;

            cancelButton = new EnhancedButton { AutomationId = mCancel, Text = mCancel, BackgroundColor = ZenColor.CancelButtonBackground, TextColor = ZenColor.ButtonText };
            cancelButton.Clicked += Button_Clicked;


            progressButtonGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) },

                },

                ColumnDefinitions =
                {
                    new ColumnDefinition { },
                    new ColumnDefinition {  },

                },
                Padding = 10,
                ColumnSpacing = 10


            };

            progressButtonGrid.Add(cancelButton, 0, 0);
            progressButtonGrid.Add(saveButton,1,0);
        }

        /// <summary>
        /// The button is identified by comparing its AutomationId with the localized strings, and
        /// the first matching branch wins; any other button is handled as Cancel.
        /// </summary>
        async void Button_Clicked(object sender, EventArgs e)
        {
            Exception exception = null;

            EnhancedButton button = (EnhancedButton)sender;

            if (button.AutomationId == mItem)
            {
                // Pressing the mode that is already active does nothing, so the data is not
                // reloaded.
                if (itemSearchSelected)
                    return;

                itemSearchSelected = true;
                locationSearchSelected = false;

                changeComboData();
                // The two colour changes run together, the chosen button taking the save colour
                // over 400 and the other the cancel colour over 250, so the highlight follows the
                // active mode.
                await Task.WhenAll(ZenAnimation.ChangeButtonBackgroundColorTo(button, ZenColor.SaveButtonBackground, 400, Easing.SinIn), ZenAnimation.ChangeButtonBackgroundColorTo(searchByLocation, ZenColor.CancelButtonBackground, 250, null));

            }
            else if (button.AutomationId == mLocation)
            {
                if (locationSearchSelected)
                    return;

                locationSearchSelected = true;
                itemSearchSelected = false;

                changeComboData();
                await Task.WhenAll(ZenAnimation.ChangeButtonBackgroundColorTo(button, ZenColor.SaveButtonBackground, 400, Easing.SinIn), ZenAnimation.ChangeButtonBackgroundColorTo(searchByItem, ZenColor.CancelButtonBackground, 250, null));


            }
            else if (button.AutomationId == mSave)
            {
                if (savePressed)
                    return;

                // Set before any await, so a second tap during the network call returns at once.
                savePressed = true;

                System.Collections.Generic.List<int> locationIds = new System.Collections.Generic.List<int>();
                System.Collections.Generic.List<int> arealdyInCycleCount = new System.Collections.Generic.List<int>();
                // A location counts as new only if it is marked AddedToCycleCount and not
                // AlreadyInCycleCount. Locations already in a count are collected separately so
                // the offline path can remove them.
                foreach (Data.InvLocation l in locations)
                    if (!l.AlreadyInCycleCount && l.AddedToCycleCount)
                        locationIds.Add(l.ilid);
                    else if (l.AlreadyInCycleCount)
                        arealdyInCycleCount.Add(l.ilid);

                // Nothing is saved when no location is newly added, and savePressed is cleared so
                // Save works once one is chosen.
                if (locationIds.Count > 0)
                {
                    // 0 means the request succeeded, 1 means offline and 2 means any other
                    // failure.
                    int t_iReturn = 0;
                    try
                    {
                        await RestManager.CreateCycleCount(locationIds, 0);

                        // On success the page closes and savePressed stays true, so the count
                        // cannot be sent twice.
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            await Navigation.PopModalAsync();

                        });
                    }
                    catch (OfflineException exc)
                    {
                        exception = exc;
                        t_iReturn = 1;
                    }
                    catch (Exception exc)
                    {
                        exception = exc;
                        t_iReturn = 2;
                    }

                    switch (t_iReturn)
                    {
                        //Run offline path
                        case 1:
                            {
                                //Make the main offline cycle count object
                                CycleCount offlineCycleCount = new CycleCount();
                                offlineCycleCount.CycleCountId = 0;    //Always going to be zero in the offline version of this command... But anywho...
                                offlineCycleCount.Company = new CompanyMini() { CompanyId = App.Settings.lastcompanyid };
                                offlineCycleCount.Warehouse = new WarehouseMini() { WarehouseId = App.LoggedInUser.whid, WarehouseName = (Data.WarehouseDataAccess.GetWarehouse(App.LoggedInUser.whid)).whname, };
                                offlineCycleCount.User = new UserMini() { UserId = App.LoggedInUser.userid, UserName = App.LoggedInUser.userloginname };
                                offlineCycleCount.Claimed = false;
                                offlineCycleCount.DateStarted = DateTime.Now;
                                offlineCycleCount.InProgress = true;
                                offlineCycleCount.Completed = false;
                                offlineCycleCount.Approved = false;
                                offlineCycleCount.CompletedLocationCount = 0;
                                offlineCycleCount.MadeOffline = true;

                                List<Core.Rest.CycleCountLocation> offlineCycleCountLocations = new List<Core.Rest.CycleCountLocation>();
                                //Get the actual location we are about to save - this could be a security issue if someone has modified the lcoations list somehow without permission
                                List<InvLocation> actualLocations = LocationDataAccess.GetTreeListForIdList(locationIds);
                                //This is used so we don't preload locations just because they are in the treeview with their parents - strange I know
                                foreach (int existingCCLocId in arealdyInCycleCount)
                                {
                                    // If an id is not in the list, Find returns null and
                                    // Remove(null) removes nothing.
                                    InvLocation toRemove = actualLocations.Find(delegate (Data.InvLocation i) { return i.ilid == existingCCLocId; });
                                    actualLocations.Remove(toRemove);
                                }
                                //Now make the cycle count
                                foreach (Data.InvLocation location in actualLocations)
                                {
                                    //Get all the items on the actual inventory table
                                    List<InventoryStockAdjustItem> stockAdjustItems = (InventoryDataAccess.GetSplitLocationInvItems(0)).FindAll(delegate (InventoryStockAdjustItem items) { return Convert.ToInt32(items.LocationId) == location.ilid; });
                                    List<Core.Rest.ItemMaster> itemMasters = new List<Rest.ItemMaster>();
                                    foreach (InventoryStockAdjustItem item in stockAdjustItems)
                                    {
                                        ItemMaster im = ItemMasterDataAccess.GetItemMasterById(item.IMasterId);
                                        Rest.ItemMaster itemm = new Rest.ItemMaster() { IMasterId = item.IMasterId, SKU = im.imastersku, Description = im.imasterdesc, UOM = im.imasteruom, LotNumber = item.LotNumber, Serial = item.SerialNo, Expected = item.Expected, Found = 0, Damaged = 0, Anomaly = 0 };
                                        // DateTime.MinValue means the row has no expiry, so
                                        // ExpirationDate is left unset.
                                        if(item.ExpiryDate != DateTime.MinValue) itemm.ExpirationDate = item.ExpiryDate;
                                        itemMasters.Add(itemm);
                                    }

                                    // Locations without stock are left out, so the offline count
                                    // holds only locations that have something to count.
                                    if (itemMasters.Count > 0)
                                    {
                                        Core.Rest.CycleCountLocation cycleCountLocation = new CycleCountLocation()
                                        {
                                            CycleCountId = offlineCycleCount.CycleCountId, CycleCountLocationId = 0, Completed = false, Items = itemMasters, Location = new Rest.LocationMini()
                                            {
                                                Id = location.ilid,
                                                Name = location.ilname
                                            }
                                        };

                                        offlineCycleCountLocations.Add(cycleCountLocation);
                                    }
                                }

                                // The count is stored only when at least one location has items,
                                // and LocationCount matches the number of locations kept.
                                if (offlineCycleCountLocations.Count > 0)
                                {
                                    offlineCycleCount.CycleCountLocations = offlineCycleCountLocations;
                                    offlineCycleCount.LocationCount = offlineCycleCountLocations.Count;

                                    OfflineManager.SaveCycleCountOffline(offlineCycleCount);
                                    MainThread.BeginInvokeOnMainThread(async () =>
                                    {
                                        await Navigation.PopModalAsync();
                                    });
                                }
                                else
                                {
                                    // Nothing is saved in this case, and savePressed is cleared so
                                    // the user can change the selection and try again.
                                    await DisplayAlert("", mCycleCountHadNoLocationsWithItems, mOk);
                                    savePressed = false;
                                }
                                break;
                            }
                        case 2:
                            {
                                // Any failure other than being offline shows this message and
                                // re-enables Save.
                                await DisplayAlert("", mSelectOneValidLocationForCycleCount, mOk);
                                savePressed = false;
                                break;
                            }
                    }
                }
                else
                    savePressed = false;

            }
            else
            {
                // Cancel never resets its guard, since the page is closing.
                if (cancelPressed)
                    return;

                cancelPressed = true;

                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await Navigation.PopModalAsync();

                });

            }
        }


    }
}
