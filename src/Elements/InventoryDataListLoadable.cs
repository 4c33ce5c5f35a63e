/*
 * Lists the whole inventory in a ListView and shows it fifty rows at a time. LoadDataListAsync
 * pulls every server page of items into _InventoryItems, or takes the offline copy when the server
 * is unreachable, and then ShowInvList draws the current page. SearchInventoryItems narrows a copy
 * of that list into filteredInvItems. When nothing matches and the search box is not focused, it
 * looks the term up as an item SKU, UPC or alternate barcode and opens a stock adjustment for the
 * match. ExecuteNext and ExecutePrev move the Start and End bounds of the shared
 * InvListElementsIndex and redraw through ShowInvList, and ClearSearch returns to the full list.
 */
using Core.Data;
using ItemMaster = Core.Data.ItemMaster;
using Core.Lang;
using Core.Rest;
using Core.Views;
using Core.Views.Elements.DataLists.Cells;
using Core.ZenLocalization;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using XLabs.Forms.Controls;

namespace Core.Elements
{
    /// <summary>
    /// Paging state lives in currentElements. End is the exclusive limit of the current page, and
    /// after ShowInvList fills a page, Start is the index just after its last row. For example,
    /// after the first page of 120 rows both Start and End are 50.
    /// </summary>
    public class InventoryDataListLoadable : DataListLoadable<InventoryItem>
    {
        /// <summary>
        /// These two are static, so every instance shares them. The "Reset" message from HomePage
        /// sets them back to the first page.
        /// </summary>
        public static int endList = maxPartialListAmount;
        public static int startList = 0;

        public static bool ExecutedInit = false;
        /// <summary>
        /// Static guard read by ExecutePrev and ExecuteNext: while it is true, both of them do
        /// nothing.
        /// </summary>
        public static bool PressedOnce = false;

        /// <summary>
        /// Page size used in three places: for the screen, for the Rest paging in
        /// LoadDataListAsync, and as the first End of a new InvListElementsIndex.
        /// </summary>
        public const int maxPartialListAmount = 50; // Max Number of items per Page

        private List<InventoryItem> _InventoryItems;                    // Full List of Items
        private List<InventoryItem> partialInvItems = new();            // List of Items per Page
        /// <summary>
        /// Null until the first search. ExecuteNext and ExecutePrev page through this list only
        /// when it holds rows; otherwise they page through _InventoryItems.
        /// </summary>
        private List<InventoryItem> filteredInvItems;                    // Filtered List by Search

        /// <summary>
        /// Kept in the case the user typed it, and emptied by ClearSearch so that the same term can
        /// be searched again.
        /// </summary>
        private string _PreviousSearch;                                 // Last Search
        private string mSearchInventoryPlaceholder;

        /// <summary>
        /// Set by every ShowInvList call; ClearSearch does its work only while this is true.
        /// </summary>
        private bool _Modified = false;                     // Cleanup (Clears Search)
        private AutoCompleteView InventorySAYT;             // Search Box Items Sugestion
        private ZenSearchBar inventorySearchBar;            //  Search Box
        private Command<object> CellSelectedSkuCommand;     // On Selecting an Item in the Sugestion Box, will run this
        /// <summary>
        /// The same object the caller passed in, so the bounds this list moves are seen by the
        /// caller too.
        /// </summary>
        private InvListElementsIndex currentElements;

        // Barcode Scan
        private Image Barcode;      

        // User Roles to allow or not Inventory Adjustment from User (By default will appear in List)
        private List<Roles> userroles;   
        


        //----------------------------------------------------------------


        /// <summary>
        /// The search bar the page shows: the focus guard of the search and a reload read it.
        /// </summary>
        public ZenSearchBar SearchBar { set => inventorySearchBar = value; }

        /// <summary>
        /// The logged-in user's roles are read once here, so AddItemToStock checks the roles held
        /// when the list was built.
        /// </summary>
        public InventoryDataListLoadable(Page page, InvListElementsIndex elementsStartAndEnd) : base()
        {
            userroles = UserDataAccess.GetAllUserRoles(App.LoggedInUser.userid);

            currentElements = elementsStartAndEnd;
            ClassId = "List";

            mSearchInventoryPlaceholder = ZenStrings.SearchInventoryPlaceholder;

            // Fixed row height for InventoryItemDataListCell. The header is hidden, and because
            // base() is called without includeHeader it is never added to the grid either.
            _Table.RowHeight = 150;
            _Header.IsVisible = false;

            CellSelectedSkuCommand = new Command<object>(async (o) =>
            {
                InventorySAYT.GetSuggestionIndex(o);

                var sku = o.ToString();                        

            });

            // New Searchbox
            inventorySearchBar = new ZenSearchBar(mSearchInventoryPlaceholder, true);

            // --------------------------------------
            // Setting colors for List and background
            _Table.SetAppThemeColor(ListView.SeparatorColorProperty, ZenColor.ListSeperator, ZenColor.ListSeperatorDark);  // Line color separator

            // This one is the one thats fills the outside left and rigth border of list
            _Table.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.ListCellBackgroundEvenDark);

            page.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            // --------------------------------------

            StackLayout SearchHomeLayout;
            // Setting 1 places the barcode image next to the search bar; any other value shows the
            // search bar alone.
            if (App.Settings.enablebarcodeapplication!=1)
            {
                SearchHomeLayout = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Fill,
                    Padding = new Thickness(0),
                    Children =
                        {
                            inventorySearchBar,
                        }
                };
            }

            else
            {
               SearchHomeLayout = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.Fill,
                    Padding = new Thickness(0),
                    Children =
                        {
                            inventorySearchBar,
                            Barcode,
                        }
                };
            }           
            SearchHomeLayout.Padding = new Thickness(0, 0, 0, 10);

            // Header columns share the width in a 1 : 2 : 0.5 ratio, so a 350-wide header gives
            // them 100, 200 and 50.
            _Header.ColumnDefinitions = new ColumnDefinitionCollection() { new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) },
                                                                            new ColumnDefinition() { Width = new GridLength(2, GridUnitType.Star) },
                                                                            new ColumnDefinition() { Width = new GridLength(0.5, GridUnitType.Star) } };


            // Subscribed when Pressing Reset Button in List Page
            MessagingCenter.Subscribe<HomePage>(this, "Reset", (sender) =>
            {
                // Only the static startList and endList go back to the first page here;
                // currentElements keeps its bounds.
                startList = 0;
                endList = maxPartialListAmount;
            });

            // Cell Template
            _Table.ItemTemplate = new DataTemplate(typeof(InventoryItemDataListCell));
        }


        //----------------------------------------------------------------



        public override async Task LoadDataListAsync()
        {
            // This is posted to the main thread and the fetch below does not wait for it, so the
            // table reset and BeginRefresh happen alongside the requests.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _Table.BeginRefresh();
                _Table.ItemsSource = null;                                  // Garante a atualização visual da List
                _Table.ItemsSource = new List<InventoryItem>();           // <== Black Background List
            });

            try
            {
                // On a reload the existing list is emptied and refilled; on the first load a new
                // one is created.
                if (_InventoryItems != null)           // Type OK
                {
                    _InventoryItems.Clear();        // Clear List
                }
                else                                    // Creates a new List of Items
                {
                    _InventoryItems = new List<InventoryItem>(); // Filled page by page via Rest
                }

                // Aux VARs for Paging
                int currentPage = 0;     // Start with a value of 0
                // perPage is also the test for the last page: a page with fewer rows than this
                // ends the paging.
                int perPage = maxPartialListAmount;
                List<InventoryItem> newItems = null;
                bool offline = false;


                // Keeps asking for pages until one comes back shorter than perPage or the offline
                // data is taken. For example, pages of 50, 50 and 12 rows take three calls and
                // give 112 rows, while a last page of exactly 50 costs one more call, whose
                // shorter result ends the loop. After each page, the ColorIndex loop below
                // renumbers the whole list, so the indexes run from 0 to Count-1 across page
                // joins.
                while (!offline && (newItems == null || newItems.Count == perPage))   // newItems.Count = No of Lines in Current Fetched Page
                {
                    // "SData" Call --------------------------

                    _AsyncAction = RestManager.GetItemsAsync(currentPage, perPage); // Max Number of Lines in Pages is given by "perPage = maxPartialListAmount"

                    try
                    {
                        newItems = await _AsyncAction;
                    }
                    catch (OfflineException oEx)
                    {
                        // The offline data takes the place of all the server pages, so paging
                        // ends with it.
                        newItems = OfflineManager.GetInvetoryItems();
                        offline = true;
                    }
                    catch (Exception Ex)
                    {
                        // Any other failure is reported and stops the paging. The pages already
                        // added stay in the list and are still shown below.
                        App.ReportException(Ex);
                        break;
                    }
                    //---------------------------------------------


                    if (newItems != null)
                    { _InventoryItems.AddRange(newItems); } // Adds New Inventory Rows to Current List (aux) of Inventory Rows


                    // Color Row assignment
                    for (int i = 0; i < _InventoryItems.Count; i++)
                        _InventoryItems[i].ColorIndex = i;


                    // Pages are zero-based: the first request asks for page 0, then page 1, 2 and
                    // so on.
                    currentPage++;  // Go to Next Page, until (newItems == null || newItems.Count != perPage)
                }

            }
            catch (Exception e)
            { App.ReportException(e); }

                // This runs once paging ends, also after a failure caught above. ShowInvList reads
                // currentElements as it stands, because the bounds are not reset here, so a reload
                // redraws from wherever the bounds already point.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    inventorySearchBar.Entry.Text = "";
                    ShowInvList(_InventoryItems);

                    _Table.EndRefresh(); 
                });
        }



        //----------------------------------------------------------------



        public void SearchInventoryItems(string searchTerm, Page page, bool force = false)
        {
            // An empty term is ignored, and so is the term just searched, unless force is set.
            if (searchTerm != "" && (searchTerm != _PreviousSearch || force))
            {
                // _PreviousSearch keeps the original case for the alternate barcode lookup below;
                // only the text filtering uses the lower-case term.
                _PreviousSearch = searchTerm;
                searchTerm = searchTerm.ToLower();

                // Until the first load has built the full list, a search does nothing.
                if (_InventoryItems != null)
                {
                    ItemMasterUom uom = null;
                    _Table.ItemsSource = null;
                    // Every search starts again at the first page of its results, with an emptied
                    // page list.
                    currentElements.Start = 0;
                    currentElements.End = maxPartialListAmount;
                    partialInvItems.Clear();
                    // A copy, so that clearing the search later never empties the full list.
                    filteredInvItems = new List<InventoryItem>(_InventoryItems);

                    //S - Search sub-words separated by space
                    foreach (var word in searchTerm.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // A null separator splits the term on white space, and each word narrows
                        // the result of the previous word. So every word must match, but each word
                        // may match in any one field. For example, "red 12" keeps an item whose
                        // Description holds "red" and whose SKU holds "12". LocationId is compared
                        // as text without lower-casing, and each of the string fields must be
                        // non-null for the filter to run.
                        filteredInvItems = filteredInvItems.FindAll(
                        invItem => invItem.Description.ToLower().Contains(word) ||
                                   invItem.SKU.ToLower().Contains(word) ||
                                   invItem.LocationId.ToString().Contains(word) ||
                                   invItem.Category.ToLower().Contains(word) ||
                                   invItem.UPC.ToString().ToLower().Contains(word) ||
                                   invItem.Userfield1.ToLower().Contains(word) ||
                                   invItem.Userfield2.ToLower().Contains(word) ||
                                   invItem.Userfield3.ToLower().Contains(word) ||
                                   invItem.Userfield4.ToLower().Contains(word) ||
                                   invItem.Userfield5.ToLower().Contains(word));
                    }

                    // With no text match, the original-case term is tried as the alternate barcode
                    // of a unit of measure. A hit shows every loaded item with that UOM's item
                    // master id.
                    if (filteredInvItems.Count == 0)
                    {
                        //Check if its an alt key:
                        uom = ItemMasterUOMDataAccess.GetItemMasterUOMByAltBarcode(_PreviousSearch);
                        if (uom != null)
                        {
                            filteredInvItems = _InventoryItems.FindAll(invItem => invItem.IMasterId == uom.imasterid);
                        }
                    }

                    // If No Sku, Description, and was not focused, then it can be subject to search by other group of parameters
                    if (filteredInvItems.Count == 0 && !inventorySearchBar.Entry.IsFocused)
                    {
                        //S - If still empty try searching by SKU:
                        List<ItemMaster> FoundItems = ItemMasterDataAccess.GetItemMasterBySKU(searchTerm);
                        // Tries a SKU lookup first, then UPC, then the UOM found above. From a SKU
                        // or UPC lookup, only the first item found is opened for adjustment.
                        if (FoundItems.Count == 0)
                        {
                            List<ItemMaster> FoundItemsByUPC = ItemMasterDataAccess.GetItemMasterByUPC(searchTerm);

                            if (FoundItemsByUPC.Count > 0)
                            {
                                AddItemToStock(FoundItemsByUPC[0]);
                            }
                            else if (uom != null)
                            {
                                // Reached only when the alternate barcode matched a UOM whose item
                                // is not in the loaded list; the adjustment then starts from that
                                // UOM's quantity.
                                ItemMaster itemMaster = ItemMasterDataAccess.GetItemMasterById(uom.imasterid);
                                AddItemToStock(itemMaster, uom);
                            }
                        }
                        else
                        {
                            AddItemToStock(FoundItems[(0)]);
                        }
                    }

                    // The result is shown even when it is empty. With no rows, ShowInvList takes
                    // its no-paging branch and hides the paging buttons.
                    ShowInvList(filteredInvItems);
                }
            }
        }



        //----------------------------------------------------------------



        public void AddItemToStock(ItemMaster item, ItemMasterUom imuom = null)
        {
            // User Role
            if (!UserRoleManager.CheckAuthorizeAdjustmentsRole(userroles) || item == null)
            { return; }

            // Get Default Location
            InvLocation LocDefault = LocationDataAccess.GetDefaultLocation(App.LoggedInUser.whid);
            // The adjustment is prefilled with the default location of the user's warehouse, which
            // must exist. Found is the UOM quantity when a UOM is given, and 1 otherwise.
            // BasicItem is true only when the item is not serialized, not perishable and not
            // lot-tracked, and GridNeedsEditing is always the opposite of BasicItem. The image URL
            // joins the web service URL, the last company id and the item's image name.
            StockAdjustItem sa = new StockAdjustItem
            {
                ItemId = item.imasterid,
                Sku = item.imastersku,
                Expected = "",
                Location = LocDefault.ilname,
                InvId = LocDefault.ilid,
                LotNo = "",
                Date = "",
                ExactDate = DateTime.MinValue,
                Damaged = 0,
                Found = imuom != null ? imuom.quantity : 1,
                Description = item.imasterdesc,
                ItemImageSource = $"{App.Settings.webserviceurl}/customer/{App.Settings.lastcompanyid}/images/items/{item.imasterimage}",
                SerialNo = "",
                BasicItem = item.serialized == 0 && item.perishable == 0 && item.tracklot == 0,
                GridNeedsEditing = item.serialized != 0 || item.perishable != 0 || item.tracklot != 0,
                Serialized = (item.serialized == 0 ? false : true),
                Perishable = (item.perishable == 0 ? false : true),
                TrackLot = (item.tracklot == 0 ? false : true),
                ClientId = item.clientid.ToString(),
                ClientName = "",
                ItemInStock = false
            };

            // The modal push is not awaited, so this method returns before the page has finished
            // opening.
            Navigation.PushModalAsync(new StockAdjustPage(sa, true));
        }



        //----------------------------------------------------------------



        public void ShowInvList(List<InventoryItem> itemsList)
        {
            // Above one page of rows, the paging buttons are shown and partialInvItems is filled
            // with the current page. At 50 rows or fewer, the whole list goes on the table and the
            // buttons are hidden.
            if (itemsList.Count > maxPartialListAmount)                       // Partial Loading
            {
                InventoryList.loadPrevious.IsVisible = true;
                InventoryList.loadMoreItems.IsVisible = true;
                InventoryList.loadMoreItems.IsEnabled = true;

                _Modified = true;

                // Show Partial Result of itemsList for View on the Table ('_Table')
                int i = 0;
                
                // i is 0 here, so this tests whether Start is 0, the first page. From there every
                // row below End is added, and Start counts them: with 120 rows and End 50, it adds
                // rows 0 to 49 and leaves Start at 50. Rows are appended, so callers clear or
                // replace partialInvItems first.
                if (i == currentElements.Start)
                {
                   
                    if (currentElements.Start < currentElements.End)
                    {
                        foreach (InventoryItem inv in itemsList)
                        {
                            if (currentElements.Start <= itemsList.Count && i < currentElements.End)
                            {
                                partialInvItems.Add(inv);
                                currentElements.Start++;
                            }
                            i++;
                        }
                    }
                }
                else
                {
                    // Moving forward from a later page: once i meets Start, the two rise together,
                    // so the rows from Start up to End are appended. With Start 50 and End 100
                    // this adds rows 50 to 99. With 120 rows and End 150, it stops after row 119
                    // with Start at 120.
                    if (currentElements.Start < currentElements.End)
                    {
                        foreach (InventoryItem inv in itemsList)
                        {
                            if (i == currentElements.Start && currentElements.Start <= itemsList.Count && i < currentElements.End)
                            {
                                partialInvItems.Add(inv);
                                currentElements.Start++;
                            }
                            i++;
                        }
                    }
                    else
                    {
                        // Start has already reached End, meaning the bounds did not move since the
                        // last fill, so the window of up to one page ending just before Start is
                        // rebuilt. With Start and End both at 100, that window is rows 50 to 99.
                        partialInvItems.Clear();
                        int start = (currentElements.Start) - (maxPartialListAmount);
                        foreach (InventoryItem inv in itemsList)
                        {
                            if (i >= start && i < currentElements.Start && currentElements.Start <= itemsList.Count && i < currentElements.End)
                            {
                                partialInvItems.Add(inv);
                            }
                            i++;
                        }
                    }
                }
                
        
                _Table.ItemsSource = partialInvItems;


                // Previous is enabled only once Start has passed the first page, for example at
                // 100 but not at 50. Next stays enabled while rows remain beyond Start.
                if (currentElements.Start > maxPartialListAmount)
                { 
                    InventoryList.loadPrevious.IsEnabled = true;
                }    
                else
                { 
                    InventoryList.loadPrevious.IsEnabled = false;
                }

                if (currentElements.Start >= itemsList.Count)
                {
                    InventoryList.loadMoreItems.IsEnabled = false;
                }
                else
                {
                    InventoryList.loadMoreItems.IsEnabled = true;
                }
            }
            else                                                            //Without Partial Loading
            {
                InventoryList.loadMoreItems.IsEnabled = false;
                InventoryList.loadMoreItems.IsVisible = false;
                InventoryList.loadPrevious.IsEnabled = false;
                InventoryList.loadPrevious.IsVisible = false;

                _Table.ItemsSource = itemsList;
                _Modified = true;
            }
                
            // Both branches above set a List<InventoryItem>, so this cast holds. The loop keeps
            // the first row, or null when the list is empty.
            var listitems = (List<InventoryItem>)_Table.ItemsSource;
            bool firstItem = true;
            InventoryItem listitem = null;
            

            foreach(var item in listitems)
            {
                if (firstItem)
                {
                    listitem = item;
                    firstItem = false;
                }
            }

            // Scrolls to the first shown row. Any exception from scrolling is ignored, and the
            // rows stay shown.
            try
            {
                _Table.ScrollTo(listitem, ScrollToPosition.Start, false);
            }
            catch (Exception ex)
            {
            }
        }



        //----------------------------------------------------------------

        public void ExecutePrev()
        {
            // Original List of Items
            var TableList = (filteredInvItems == null || filteredInvItems.Count == 0 ? _InventoryItems : filteredInvItems);

            // Pages through the search result when it holds rows, and through the full list
            // otherwise. It acts only while PressedOnce is false and then sets it, so further
            // presses do nothing until PressedOnce is cleared again.
            if (!PressedOnce)
            {
                if (currentElements.Start > 0)
                {
                    PressedOnce = true;             // If pressed Prev or Next Page, this one will turn false
                    currentElements.End -= maxPartialListAmount;   // List Biundaries (Minus)
                    // Start goes back to one page before the new End, also after a short last
                    // page. For example, End 150 and Start 120 become End 100 and Start 50.
                    currentElements.Start = currentElements.End - maxPartialListAmount;   // List Biundaries (Minus)

                    // Clamped at 0, so moving back from the second page gives Start 0 and End 50,
                    // which ShowInvList fills as the first page.
                    if (currentElements.Start <= 0)
                    {
                        currentElements.Start = 0;
                    }
                    // A fresh list is needed because ShowInvList appends to partialInvItems in its
                    // first two cases.
                    partialInvItems = new List<InventoryItem>();
                    ShowInvList(TableList);     // Show List
                }
                else
                {
                    // Already at Start 0: the bounds go back to the first page, and Previous is
                    // disabled after the redraw.
                    PressedOnce = true;             // If pressed Prev or Next Page, this one will turn false
                    currentElements.End = maxPartialListAmount;  // List Biundaries (Base)
                    currentElements.Start = 0;      // List Biundaries (Base)
                    partialInvItems = new List<InventoryItem>();
                    ShowInvList(TableList);         // Show List
                    InventoryList.loadPrevious.IsEnabled = false;
                }
            }
        }


        //----------------------------------------------------------------------


        public void ExecuteNext()
        {
            if (!PressedOnce)
            {
                // Works only while the PressedOnce guard is false. The list used is the search
                // result when it holds rows, otherwise the full list.
                var TableList = (filteredInvItems == null || filteredInvItems.Count == 0 ? _InventoryItems : filteredInvItems);

                // Moves only while rows remain past Start. End grows by one page and Start stays
                // where the last fill stopped, so Start 50 with End 50 becomes End 100, and the
                // next fill adds rows 50 to 99.
                if (currentElements.Start < TableList.Count)
                {
                    PressedOnce = true;             // If pressed Prev or Next Page, this one will turn false

                    currentElements.End += maxPartialListAmount;
                    InventoryList.loadPrevious.IsEnabled = true;
                    partialInvItems = new List<InventoryItem>();
                    ShowInvList(TableList);     // Show List
                }
            }
        }
        
        
        //----------------------------------------------------------------



        public void ClearSearch()
        {
            // Does nothing unless ShowInvList has run since the last clear.
            if (_Modified)                          // When Clear Search "x" Button Pressed
            {
                if (_InventoryItems != null)
                {
                    // Sets each item's ColorIndex back to its position in the full list.
                    for (int i = 0; i < _InventoryItems.Count; i++)
                        _InventoryItems[i].ColorIndex = i;
                }

                // filteredInvItems is null before the first search; a search starts from a copy
                // of _InventoryItems, so Clear never empties the full inventory.
                try { filteredInvItems.Clear(); }
                catch (Exception ex) { }

                // List Biundaries
                currentElements.Start = 0;
                currentElements.End = maxPartialListAmount;
                partialInvItems = new List<InventoryItem>();

                // The full list goes back on screen from its first page.
                ShowInvList(_InventoryItems);   // Show Items List

                _Modified = false;
                // Emptied so that the next search for the same term runs again instead of being
                // skipped.
                _PreviousSearch = "";
            }
        }
    }
}
