/*
 * Builds a transfer order request: the user picks items by searching or scanning, sets a count for
 * each, and submits a request from the warehouse passed in to the logged-in user's warehouse. The
 * constructor loads the non-kit item masters into a search combo box. It also starts a background
 * load of par data and below-par inventory, which may pre-fill the lines. The working lines live
 * in toRequestItems, and TransferRequestItems is the bound copy that OnAppearing rebuilds from it.
 * Tapping a line opens a modal popup that edits its count. Submit either creates a request, edits
 * a stored receive or replaces an offline request, then syncs offline receives and pops the page.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Core.Data;
using Core.Elements;
using Core.Lang;
using Core.Rest;
using Core.Views.Elements;
using Core.Views.Elements.DataLists.Cells;
using Core.ZenLocalization;
using ItemMaster = Core.Data.ItemMaster;
namespace Core.Views
{
    /// <summary>
    /// The page works in one of three modes, fixed at construction by whether toReceive or
    /// toRequest is set. The constructor, GetItems and the Submit handler all branch on that same
    /// test.
    /// </summary>
    public class TransferOrderRequestDetailPage : ContentPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Id of the warehouse that items are requested from. On a new request it becomes
        /// originWarehouseId, and it gives the second stock figure for each line added by search.
        /// The destination is the logged-in user's warehouse.
        /// </summary>
        int warehouseId;
        bool autoReplenish;
        /// <summary>
        /// Shared latch for Cancel and Submit, set before their first await. A second tap, or a tap
        /// on the other button, is ignored while a save or pop runs. Only Submit's failure paths
        /// that keep the page open reset it.
        /// </summary>
        bool pageButtonTapped;
        /// <summary>
        /// Per-warehouse item rows for the logged-in user's warehouse, filled on the background
        /// thread. It is null until that load ends, which is why the search handlers look it up
        /// with ?. and fall back to par level 0.
        /// </summary>
        List<ItemMasterWh> itemMasterWhs;
        /// <summary>
        /// Below-par inventory rows derived from itemMasterWhs. GetItemsUnderPar turns them into
        /// lines, and GetItems reads par levels from them.
        /// </summary>
        List<InvItem> itemsToReplenish;
        /// <summary>
        /// The full, unfiltered dropdown list, with one row per non-kit item master. The text
        /// handler restores it whenever the search text is blank.
        /// </summary>
        List<ComboBoxListData> comboBoxListData;
        ComboBox<ComboBoxListData> comboBox;
        Image barcode;
        Grid searchGrid;
        CollectionView ReplenishItemsView;
        /// <summary>
        /// Non-kit item masters, loaded once. The text handler searches them in memory, so items
        /// created after the page opens are not offered.
        /// </summary>
        List<ItemMaster> itemMasters;
        /// <summary>
        /// The working list of request lines and the source that Submit reads. The search handlers
        /// bind the view straight to this list, or to a one-line filtered list, while OnAppearing
        /// copies it into TransferRequestItems.
        /// </summary>
        List<OfflineTransferOrderRequestItems> toRequestItems;

        /// <summary>
        /// If both of these are set, toReceive wins in GetItems and in Submit, and toRequest is
        /// then ignored.
        /// </summary>
        TransferOrderRequest? toRequest;
        TransferOrderReceive? toReceive;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Every background loader adds each line both here and to toRequestItems in the same
        /// main-thread call, so the two lists start out in step.
        /// </summary>
        public ZenObservableCollection<OfflineTransferOrderRequestItems> TransferRequestItems { get; set; } = new ZenObservableCollection<OfflineTransferOrderRequestItems>();
        /// <summary>
        /// The required-by date passed in. Submit writes it to the new request, the edited receive
        /// or the replacement request.
        /// </summary>
        DateTime requiredBy;

        EnhancedButton pageCancelButton;
        EnhancedButton pageSaveButton;
        string mSubmit;

        string mWarehouseTransferOrder;
        string mOk;
        string mCancel;
        string mFailedToScan;
        string mPermissionDenied;
        string mDenied;
        string mTransferOrderRequestErrorHeader;
        string mTransferOrderRequestErrorBody;
        string mSave;
        string mAdjustExpectedValueForSku;
        string mRequest;
        ActivityIndicator activityIndicator;
        /// <summary>
        /// whid is the source warehouse. autoReplenish only takes effect when neither toReceive nor
        /// toRequest is given: then lines under par are pre-filled. With an existing receive or
        /// request, its lines are loaded instead. With neither, the list starts empty.
        /// </summary>
        public TransferOrderRequestDetailPage(int whid, bool autoReplenish, DateTime requiredByDate, TransferOrderReceive toReceive = null, TransferOrderRequest? toRequest = null)
        {
            HideSoftInputOnTapped = true;
            activityIndicator = new ActivityIndicator
            {
                Color = ZenColor.SaveButtonBackground,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            // This must run before any control is built, because Title and both button texts read
            // the m* strings it sets.
            InitLexicon();
            Title = mWarehouseTransferOrder;

            this.SetAppThemeColor(Page.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            this.warehouseId = whid;
            this.autoReplenish = autoReplenish;
            this.toRequest = toRequest;
            this.toReceive = toReceive;
            toRequestItems = new List<OfflineTransferOrderRequestItems>();
            this.requiredBy = requiredByDate;


            // The indicator is stopped on the main thread by whichever of the three background
            // loads below runs.
            activityIndicator.IsRunning = true;
            comboBoxListData = new List<ComboBoxListData>();
            itemMasters = ItemMasterDataAccess.GetItemMasters();
            // Kits (imasterkit == 1) are dropped here, so neither the dropdown nor the in-memory
            // text search ever offers them.
            itemMasters.RemoveAll(im => im.imasterkit == 1);

            foreach (var i in itemMasters)
            {
                comboBoxListData.Add(new ComboBoxListData
                {
                    RowText = i.imastersku,
                    Id = i.imasterid
                });
            }
     

            // Losing focus runs the same handler as a text change. That is how leaving the search
            // box with an exact match adds the item.
            var comboBoxActions = new ComboBoxActions()
            {
                TextChanged = ItemMasterComboBox_TextChanged,
                SearchLostFocus = ItemMasterComboBox_TextChanged,
                SearchGainedFocus = ItemMasterComboBox_GainedFocus,
                ItemSelected = ItemMasterComboBox_ItemSelected
            };

            comboBox = new ComboBox<ComboBoxListData>(comboBoxListData, comboBoxActions, true);

            // Single selection drives ReplenishItemsView_SelectionChanged, which opens the count
            // editor for the tapped line.
            ReplenishItemsView = new CollectionView
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                SelectionMode = SelectionMode.Single
            };
            ReplenishItemsView.SelectionChanged += ReplenishItemsView_SelectionChanged;
            // Each cell is a three-column grid. Column 0 holds the image across two rows. Column 1
            // holds the sku, description and local stock. Column 2 holds the Request caption, the
            // count and the stock at the other warehouse. Every value is bound except the caption.
            ReplenishItemsView.ItemTemplate = new DataTemplate(() =>
            {
                var item = (OfflineTransferOrderRequestItems)BindingContext;
                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition{Width=new GridLength(100)},
                        new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)},
                        new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)},
                    },
                    RowDefinitions =
                    {
                        new RowDefinition(),
                        new RowDefinition(),
                        new RowDefinition()
                    },
                    Padding=5,
                    HorizontalOptions=LayoutOptions.Fill,
                    VerticalOptions=LayoutOptions.Fill

                };
                // Both the grid and the outer cell take theme colours for light and dark mode. The
                // grid's bottom margin of 5 lets the cell colour show as a separator.
                grid.SetAppThemeColor(Grid.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

                var image = new Image { MinimumHeightRequest=65, MinimumWidthRequest=65, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
                image.SetBinding(Image.SourceProperty, nameof(OfflineTransferOrderRequestItems.itemImageSource));

                var imageLayout = new StackLayout
                {
                    Children =
                    {
                        image
                    },
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };

                var skuLabel = new Label();
                skuLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
                skuLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                skuLabel.SetBinding(Label.TextProperty, nameof(OfflineTransferOrderRequestItems.sku));

                var descriptionLabel = new Label
                {
                    MaxLines = 2,
                    LineBreakMode = LineBreakMode.TailTruncation,
                };
                descriptionLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
                descriptionLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                descriptionLabel.SetBinding(Label.TextProperty, nameof(OfflineTransferOrderRequestItems.description));

                var inStockLabel = new Label();
                inStockLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
                inStockLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                inStockLabel.HorizontalOptions = LayoutOptions.Start;
                inStockLabel.SetBinding(Label.TextProperty, nameof(OfflineTransferOrderRequestItems.inStockString));

                var atWarehouseLabel = new Label();
                atWarehouseLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
                atWarehouseLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                atWarehouseLabel.HorizontalOptions = LayoutOptions.Center;
                atWarehouseLabel.SetBinding(Label.TextProperty, nameof(OfflineTransferOrderRequestItems.atWarehouseString));

                var requestLabel = new Label
                {
                   Text = mRequest
                };
                requestLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
                requestLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                requestLabel.HorizontalOptions = LayoutOptions.Center;

                var requestCountLabel = new Label();
                requestCountLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
                requestCountLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                requestCountLabel.HorizontalOptions = LayoutOptions.Center;
                requestCountLabel.SetBinding(Label.TextProperty, nameof(OfflineTransferOrderRequestItems.requestCount));

                // The image spans rows 0 and 1 only, so row 2 of column 0 stays empty beneath it.
                grid.AddWithSpan(imageLayout, row: 0, column: 0, rowSpan: 2, columnSpan: 1);
                grid.Add(skuLabel, column: 1, row: 0);
                grid.Add(requestLabel, column: 2, row: 0);
                grid.Add(descriptionLabel, column: 1, row: 1);
                grid.Add(requestCountLabel, column: 2, row: 1);
                grid.Add(inStockLabel, column: 1, row: 2);
                grid.Add(atWarehouseLabel, column: 2, row: 2);
                grid.Margin = new Thickness(0,0,0,5);

                var cell = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                    Children = { grid }
                };
                cell.SetAppThemeColor(StackLayout.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.GridCellBackgroundDark);
                return cell;
            });

            // ItemsSource is also assigned directly in OnAppearing and in the search handlers.
            // Those later assignments decide what the list shows.
            ReplenishItemsView.SetBinding(ItemsView.ItemsSourceProperty, nameof(TransferRequestItems));

            // Pre-filling applies only to a fresh request. An existing receive or request brings
            // its own lines.
            if (autoReplenish && toReceive is null && toRequest is null)
            {
                Task.Run(() =>
                {
                    // Par data is read for the logged-in user's warehouse, not for warehouseId.
                    // The below-par query takes that result as input, so these two calls must stay
                    // in this order.
                    itemMasterWhs = ItemMasterWarehouseDataAccess.GetItemMasterWhByWarehouseId(App.LoggedInUser.whid);

                    itemsToReplenish = InventoryDataAccess.GetInventoryBelowParLevelForWarhouse(itemMasterWhs);

                    // This runs on the background thread. Each qualifying line is posted to the
                    // main thread as it is found.
                    GetItemsUnderPar();

                    // The lines found are added on the main thread, and the indicator is stopped
                    // there after them.
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        activityIndicator.IsRunning = false;
                    });
                }).ConfigureAwait(continueOnCapturedContext: false);
            }

            else if(toReceive != null || toRequest != null)
            {
                // The same two loads run first because GetItems reads both itemsToReplenish and
                // itemMasterWhs.
                Task.Run(() =>
                {
                    itemMasterWhs = ItemMasterWarehouseDataAccess.GetItemMasterWhByWarehouseId(App.LoggedInUser.whid);

                    itemsToReplenish = InventoryDataAccess.GetInventoryBelowParLevelForWarhouse(itemMasterWhs);

                    // GetItems also runs on the background thread and posts each line to the main
                    // thread.
                    GetItems();

                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        activityIndicator.IsRunning = false;
                    });
                }).ConfigureAwait(continueOnCapturedContext: false);
            }

            else
            {
                // The list starts empty here. Par data is still loaded so that items added later
                // by search get their par level.
                Task.Run(() =>
                {
                    itemMasterWhs = ItemMasterWarehouseDataAccess.GetItemMasterWhByWarehouseId(App.LoggedInUser.whid);

                    itemsToReplenish = InventoryDataAccess.GetInventoryBelowParLevelForWarhouse(itemMasterWhs);

                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        activityIndicator.IsRunning = false;
                    });
                }).ConfigureAwait(continueOnCapturedContext: false);
            }


            // The Submit button. Its handler picks the create, edit or replace path from toRequest
            // and toReceive.
            pageSaveButton = new EnhancedButton
            {
                HorizontalOptions = LayoutOptions.Fill,
                Text = mSubmit,
                BackgroundColor = ZenColor.SaveButtonBackground,
                TextColor = Colors.White
            };

            pageSaveButton.Clicked += PageSaveButton_Clicked;

            pageCancelButton = new EnhancedButton
            {
                HorizontalOptions = LayoutOptions.Fill,
                Text = mCancel,
                BackgroundColor = ZenColor.CancelButtonBackground,
            };

            // Leaves without saving. Because the latch is shared, a Submit tapped after this is
            // also ignored.
            pageCancelButton.Clicked += async (sender, e) =>
            {
                if (pageButtonTapped)
                    return;

                pageButtonTapped = true;
                await Navigation.PopAsync();
            };

            // Two equal columns, with Cancel on the left and Submit on the right.
            var buttonGrid = new Grid
            {
                HorizontalOptions= LayoutOptions.Fill,
                VerticalOptions= LayoutOptions.End,
                ColumnDefinitions =
                {
                    new ColumnDefinition(),
                    new ColumnDefinition()
                },
                ColumnSpacing=10
            };
            buttonGrid.Add(pageCancelButton, 0, 0);
            buttonGrid.Add(pageSaveButton, 1, 0);

            // Row heights: the combo box sizes to its content, the list takes the remaining space,
            // and the buttons get a fixed 50.
            var contentGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength (1, GridUnitType.Auto) },
                    new RowDefinition { Height = new GridLength (1, GridUnitType.Star) },
                    new RowDefinition { Height = new GridLength (50, GridUnitType.Absolute) },
                },
                RowSpacing = 10,
                Padding = 10
            };
            contentGrid.Add(comboBox, 0, 0);
            contentGrid.Add(ReplenishItemsView, 0, 1);
            contentGrid.Add(buttonGrid, 0, 2);
            // The indicator spans all three rows, so it sits centred over the whole page.
            contentGrid.AddWithSpan(activityIndicator, 0, 0, 3, 1);

            Content = contentGrid;
        }


        /// <summary>
        /// Reads the localized strings once. The title and both error strings insert the
        /// configurable concept names, and the error body uses its concept in lower case.
        /// </summary>
        public void InitLexicon()
        {
            mFailedToScan = ZenStrings.FailedToScan;
            mOk = ZenStrings.Ok;
            mPermissionDenied = ZenStrings.PermissionDeniedHeader;
            mDenied = ZenStrings.CameraPermissionBody;
            mSubmit = ZenStrings.Submit;
            mCancel = ZenStrings.Cancel;
            mSave = ZenStrings.Save;
            mTransferOrderRequestErrorHeader = string.Format(ZenStrings.TransferOrderRequestErrorHeader, Lexicon.GetConcept("TRANSFERORDER"));
            mTransferOrderRequestErrorBody = string.Format(ZenStrings.TransferOrderRequestErrorBody, Lexicon.GetConcept("TRANSFERORDER").ToLower());
            mWarehouseTransferOrder = string.Format(ZenStrings.RequestWarehouseTransfer, Lexicon.GetConcept("WAREHOUSETRANSFER"));
            mAdjustExpectedValueForSku = ZenStrings.AdjustExpectedValueForSku;
            mRequest = ZenStrings.Request;
        }
        /// <summary>
        /// Submit has three paths: create a new request, edit a received transfer order, or replace
        /// an offline-saved request. In every path except a failed edit, or a create that fails
        /// neither offline nor with a server message, the page is popped at the end.
        /// </summary>
        async void PageSaveButton_Clicked(object? sender, EventArgs e)
        {
            // The latch is set before any await, so a second tap during the REST call returns
            // here.
            if (pageButtonTapped)
                return;
            activityIndicator.IsRunning = true;

            pageButtonTapped = true;
            // True when an existing receive or offline request is being saved. False selects the
            // create path.
            bool notTransferOrderRequest = toRequest != null || toReceive != null;

            List<TransferOrderRequestItem> items = new List<TransferOrderRequestItem>();

            if (!notTransferOrderRequest)
            {
                // Lines left at 0 are dropped from toRequestItems itself. They stay gone from the
                // page even if submission then fails and the page stays open.
                toRequestItems.RemoveAll(i => i.requestCount == 0);

                // The origin is the warehouse passed to the constructor and the destination is the
                // logged-in user's warehouse. Both are read back to get their names.
                var warehouseFrom = WarehouseDataAccess.GetWarehouse(warehouseId);
                var destinationWh = WarehouseDataAccess.GetWarehouse(App.LoggedInUser.whid);


                foreach (var item in toRequestItems)
                {
                    // Create lines carry the stock, par level and source-warehouse stock alongside
                    // the quantity.
                    items.Add(new TransferOrderRequestItem
                    {
                        itemId = item.imasterid,
                        sku = item.sku,
                        quantity = item.requestCount,
                        instock = item.stock,
                        parlevel = item.parLevel,
                        originwarehousestock = item.stockAtRequestedWarehouse,
                    });
                }

                
                TransferOrderRequest transferOrderRequest = new TransferOrderRequest
                {
                    originWarehouseId = warehouseFrom.whid,
                    originWarehouseName = warehouseFrom.whname,
                    destinationWarehouseId = destinationWh.whid,
                    destinationWarehouseName = destinationWh.whname,
                    requiredBy = requiredBy,
                    items = items
                };
                try
                {
                    // With no lines left, nothing is sent. Control still reaches the offline sync
                    // and the pop after the try.
                    if (items.Count > 0)
                    {
                        await RestManager.CreateTransferOrderRequest(transferOrderRequest);
                    }
                }
                catch (OfflineException ex)
                {
                    // When offline, the request is stored locally with TransferOrderId set to
                    // "--". The replace path below sets the same value on the requests it stores.
                    if (items.Count > 0)
                    {
                        transferOrderRequest.TransferOrderId = "--";
                        TransferOrderRequestDataAccess.SaveTransferOrderRequest(transferOrderRequest);
                    }
                }
                catch (ApiException ex)
                {
                    // The server's code and message are shown, and flow then continues past the
                    // try to the sync and the pop.
                    await new ZenAlert(ex.Code, ex.Message, mOk, "", true).DisplayZenAlert();
                }
                catch (Exception ex)
                {
                    // Any other failure keeps the page open, so the request is not lost.
                    await new ZenAlert(mTransferOrderRequestErrorHeader, mTransferOrderRequestErrorBody, mOk, "", true).DisplayZenAlert();

                    // Reset so the user can correct the input and tap Submit again.
                    pageButtonTapped = false;
                    activityIndicator.IsRunning = false;
                    return;
                }
            }
            else
            {
                // Edit path for an existing receive. Zero-count lines are kept and sent along with
                // the rest.
                if (toReceive != null)
                {
                    // Edit lines carry only the item id, sku and quantity, without stock or par
                    // data.
                    foreach (var item in toRequestItems)
                    {
                        TransferOrderRequestItem requestItem = new TransferOrderRequestItem
                        {
                            itemId = item.imasterid,
                            sku = item.sku,
                            quantity = item.requestCount
                        };

                        // Lines loaded from the receive carry its TransferOrderItemId. Lines added
                        // by search have 0, so their id is left unset.
                        if(item.transferOrderItemId != 0)
                        {
                            requestItem.id = item.transferOrderItemId;
                        }

                        items.Add(requestItem);
                    }

                    // The stored offline receive is loaded and its date updated before the call.
                    // On an offline failure, this same object is written back.
                    TransferOrderReceiveOffline transferOrderReceive = TransferOrderReceiveDataAccess.GetOfflineTransferOrderReceive(0, App.Settings.lastcompanyid, toReceive.OfflineTransferOrderReceiveId);
                    transferOrderReceive.RequiredBy = requiredBy;


                    try
                    {
                        await RestManager.EditTransferOrderRequest(transferOrderReceive, items);
                    }
                    catch (ApiException ex)
                    {
                        // An API error keeps the page open, with the latch and indicator reset so
                        // Submit can be retried.
                        await new ZenAlert(ex.Code, ex.Message, mOk, "", true).DisplayZenAlert();

                        pageButtonTapped = false;
                        activityIndicator.IsRunning = false;
                        return;
                    }
                    catch(OfflineException ex)
                    {
                        // The stored receive lines are fetched first. Each page line is matched by
                        // its offline item id: a match gets its quantity overwritten, and a miss
                        // is saved as a new receive line.
                        List<TransferOrderItemReceiveExtra> itemsRec = TransferOrderReceiveDataAccess.GetExtendedTransferOrderItemReceives(App.Settings.lastcompanyid, transferOrderReceive.OfflineTransferOrderReceiveId);
                        _ = TransferOrderReceiveDataAccess.UpdateTransferOrderReceive(transferOrderReceive);

                        foreach(var item in toRequestItems)
                        {
                            var itemrec = itemsRec.Find(i => i.OfflineTransferOrderItemId == item.offlineTransferOrderRequestItemId);
                            if(itemrec != null)
                            {
                                TransferOrderItemReceiveOffline offlineRec = TransferOrderReceiveDataAccess.GetTransferOrderItemReceive(0, App.Settings.lastcompanyid, toReceive.OfflineTransferOrderReceiveId, itemrec.OfflineTransferOrderItemId);
                                // requestCount is a double and the stored Quantity is a float, so
                                // this narrowing cast may round large values.
                                offlineRec.Quantity = (float)item.requestCount;
                                _ = TransferOrderReceiveDataAccess.UpdateTransferOrderItemReceive(offlineRec);

                            }
                            else
                            {
                                _ = TransferOrderReceiveDataAccess.SaveTransferOrderItemReceive(new TransferOrderItemReceiveExtra(null)
                                {
                                    Quantity = (float)item.requestCount,
                                    ItemId = item.imasterid,
                                    Sku = item.sku
                                }, transferOrderReceive.OfflineTransferOrderReceiveId);
                            }
                        }
                        // Written after the receive and its lines are updated. It is keyed by
                        // company id and offline receive id.
                        TransferOrderRequestDataAccess.SaveEditedTransferOrderRequest(new EditedOfflineTransferOrderRequest() { companyId = App.Settings.lastcompanyid, offlineTransferOrderId = toReceive.OfflineTransferOrderReceiveId, isCancelEdit = false });

                    }
                    catch(Exception ex)
                    {
                        // Any other failure shows the generic error and keeps the page open for
                        // another try.
                        await new ZenAlert(mTransferOrderRequestErrorHeader, mTransferOrderRequestErrorBody, mOk, "", true).DisplayZenAlert();

                        pageButtonTapped = false;
                        activityIndicator.IsRunning = false;
                        return;
                    }

                }
                else
                {
                    // Replace path for a request saved offline. Every line is copied, including
                    // zero counts, into a new request built from the old one's warehouses.
                    foreach (var item in toRequestItems)
                    {
                        items.Add(new TransferOrderRequestItem
                        {
                            itemId = item.imasterid,
                            sku = item.sku,
                            quantity = item.requestCount,
                            instock = item.stock,
                            originwarehousestock = item.stockAtRequestedWarehouse,
                            parlevel = item.parLevel

                        });
                    }

                    // A fresh object is built instead of updating the stored request. The
                    // delete-then-save below stands in for an update.
                    TransferOrderRequest toRe = new TransferOrderRequest();
                
                        toRe.requiredBy = requiredBy;
                        toRe.TransferOrderId = "--";
                        toRe.originWarehouseId = toRequest.OriginWarehouse.WarehouseId;
                        toRe.originWarehouseName = toRequest.OriginWarehouse.WarehouseName;
                        toRe.destinationWarehouseId = toRequest.DestinationWarehouse.WarehouseId;
                        toRe.destinationWarehouseName = toRequest.DestinationWarehouse.WarehouseName;
                        toRe.items = items;

                    //just going to delete the old one and resubmit - less work
                    TransferOrderRequestDataAccess.DeleteTransferOrderRequestById(toRequest.OfflineRequestId);
                    TransferOrderRequestDataAccess.SaveTransferOrderRequest(toRe);
                }
            }

            // The create, edit and replace paths all reach this sync of stored receives unless
            // they returned early above.
            await OfflineManager.SaveTransferOrderReceivesOffline().ConfigureAwait(false);

            // Because of ConfigureAwait(false) above, this code may no longer be on the UI thread,
            // so the indicator and navigation are marshalled back to the main thread.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                activityIndicator.IsRunning = false;
                await Navigation.PopAsync();
            });
        }

        /// <summary>
        /// Opens a modal popup to edit the tapped line's count. The selection is not cleared here.
        /// OnAppearing clears it, which lets the same line raise SelectionChanged again.
        /// </summary>
        async void ReplenishItemsView_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection raises this event with an empty selection, which is ignored.
            if (e.CurrentSelection.Count == 0)
            {
                return;
            }

            var item = (OfflineTransferOrderRequestItems)e.CurrentSelection[0];

            // A per-popup latch shared by the popup's Save and Cancel, so only the first tap
            // closes it.
            bool buttonPressed = false;

            var adjustExpectedValueLabel = new Label()
            {
                Text = string.Format(mAdjustExpectedValueForSku, item.sku),
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Center
            };
            adjustExpectedValueLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);



            ItemPicker itemPicker = new ItemPicker(false, false);
            // The count is capped at 1,000,000. The field starts with the line's current count, so
            // a line at 12 opens showing 12.
            itemPicker.PickerEntry.Max = 1000000; //can't request over 
            itemPicker.PickerEntry.Text = item.requestCount.ToString();

            EnhancedButton requestCancelButton = new EnhancedButton
            {
                BackgroundColor = ZenColor.CancelButtonBackground,
                Text = mCancel,
                TextColor = Colors.Black,
                HorizontalOptions = LayoutOptions.Fill,
            };

            // Cancel closes the popup and leaves requestCount unchanged.
            requestCancelButton.Clicked += async (s, requestCancelEvent) =>
            {
                if (buttonPressed)
                    return;

                buttonPressed = true;

                await Navigation.PopModalAsync();
            };

            EnhancedButton requestSaveButton = new EnhancedButton
            {
                BackgroundColor = ZenColor.SaveButtonBackground,
                Text = mSave,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.Fill
            };

            // The line object is changed in place. Both lists hold the same object, so Submit sees
            // the new count without further copying.
            requestSaveButton.Clicked += async (s, requestSaveEvent) =>
            {
                if (buttonPressed)
                    return;

                buttonPressed = true;

                // An empty field counts as 0, as the picker's own buttons read it.
                item.requestCount = string.IsNullOrEmpty(itemPicker.PickerEntry.Text) ? 0 : Convert.ToDouble(itemPicker.PickerEntry.Text);
                await Navigation.PopModalAsync();
            };

            HorizontalStackLayout requestButtons = new HorizontalStackLayout
            {
                Children =
                {
                    requestCancelButton,
                    requestSaveButton
                },
                HorizontalOptions = LayoutOptions.Fill
            };

            VerticalStackLayout contentLayout = new VerticalStackLayout
            {
                Children =
                {
                    adjustExpectedValueLabel,
                    itemPicker,
                    requestButtons
                },
                HorizontalOptions = LayoutOptions.Center
            };

            PopupElement popupPage = new PopupElement(contentLayout, true, true);

            // Pushed modally. Both popup buttons close it with PopModalAsync.
            await Navigation.PushModalAsync(popupPage);
        }

        /// <summary>
        /// Handles both text changes and loss of focus. Blank text resets the dropdown and the
        /// list. Text starting "IM+" is read as a scanned item id. While the box is focused, the
        /// dropdown is filtered by substring. Once focus is lost, an exact match adds that item or
        /// shows its existing line.
        /// </summary>
        void ItemMasterComboBox_TextChanged(object? sender, EventArgs e)
        {
            var entry = (ZenSearchEntry)sender;

            // The dropdown is shown only while the search box has focus, so the lost-focus call
            // hides it.
            comboBox.DropDown.IsVisible = entry.IsFocused ? true : false;

            if (string.IsNullOrWhiteSpace(entry.Text))
            {
                comboBox.DropDown.ItemsSource = comboBoxListData;
                // Shows at most three rows: 2 items give 2 × RowHeight, 10 items give 3 ×
                // RowHeight, and 0 items give height 0.
                comboBox.DropDown.HeightRequest = comboBoxListData.Count < 3 ? comboBox.DropDown.RowHeight * comboBoxListData.Count : comboBox.DropDown.RowHeight * 3;
                // Restores the full list, undoing a one-line filter left by an earlier match.
                ReplenishItemsView.ItemsSource = toRequestItems;
            }
            else
            {
                if (entry.Text.StartsWith("IM+"))
                {
                    // Strips the 3-character prefix, so "IM+42" looks up item master 42.
                    var imId = entry.Text.Substring(3, entry.Text.Length - 3);

                    try
                    {
                        // The text is replaced with that item's sku for the normal search to
                        // handle. A bad id throws, the exception is swallowed, and the typed text
                        // stays.
                        ItemMaster itemMaster = ItemMasterDataAccess.GetItemMasterById(Convert.ToInt32(imId));

                        entry.Text = itemMaster.imastersku;
                    }
                    catch (Exception ex)
                    {
                    }
                }
                else
                {
                    // Matching is made case-insensitive by lowercasing both the text and each
                    // field.
                    var textToLower = entry.Text.ToLower();

                    if (entry.IsFocused)
                    {
                        var comboBoxList = new List<ComboBoxListData>();

                        // A substring of the sku, UPC or any of the five user fields counts as a
                        // match, so "ab" matches the sku "CAB-01".
                        var _itemMasters = itemMasters.FindAll(im => im.imastersku.ToLower().Contains(textToLower) ||
                        im.imasterupc.ToLower().Contains(textToLower) ||
                        im.userfield1.ToLower().Contains(textToLower) ||
                        im.userfield2.ToLower().Contains(textToLower) ||
                        im.userfield3.ToLower().Contains(textToLower) ||
                        im.userfield4.ToLower().Contains(textToLower) ||
                        im.userfield5.ToLower().Contains(textToLower));

                        foreach (var i in _itemMasters)
                        {
                            comboBoxList.Add(new ComboBoxListData
                            {
                                RowText = i.imastersku,
                                Id = i.imasterid
                            });
                        }
                        comboBox.DropDown.ItemsSource = comboBoxList;
                        // The same three-row cap as above, applied to the filtered count.
                        comboBox.DropDown.HeightRequest = _itemMasters.Count < 3 ? comboBox.DropDown.RowHeight * _itemMasters.Count : comboBox.DropDown.RowHeight * 3;

                        // Jumps to the first match without animation, so the dropdown does not
                        // stay scrolled from an earlier search.
                        if (comboBoxList.Count > 0)
                            comboBox.DropDown.ScrollTo(comboBoxList[0], ScrollToPosition.Start, false);
                    }
                    else
                    {
                        // After focus leaves, only an exact match over the same seven fields
                        // counts, and the first match in list order wins.
                        ItemMaster itemMaster = itemMasters.Find(im =>
                        im.imastersku.ToLower().Equals(textToLower) ||
                        im.imasterupc.ToLower().Equals(textToLower) ||
                        im.userfield1.ToLower().Equals(textToLower) ||
                        im.userfield2.ToLower().Equals(textToLower) ||
                        im.userfield3.ToLower().Equals(textToLower) ||
                        im.userfield4.ToLower().Equals(textToLower) ||
                        im.userfield5.ToLower().Equals(textToLower));

                        if (itemMaster != null)
                        {
                            foreach (var item in itemMasters)
                            {
                                // Reference equality picks the found master out of itemMasters.
                                if (item == itemMaster)
                                {
                                    List<OfflineTransferOrderRequestItems> filteredAndUpdatedToRequestItems = new List<OfflineTransferOrderRequestItems>();
                                    // An item is never added twice. When it is already present,
                                    // the list shows only that line instead.
                                    OfflineTransferOrderRequestItems itemAlreadyinToRequestList = toRequestItems.Find(im => im.imasterid == item.imasterid);
                                    if (itemAlreadyinToRequestList != null)
                                    {
                                        filteredAndUpdatedToRequestItems.Add(itemAlreadyinToRequestList);
                                        ReplenishItemsView.ItemsSource = filteredAndUpdatedToRequestItems;
                                        return;
                                    }

                                    // Reads stock at the user's warehouse and at the source
                                    // warehouse. The par level is 0 when there is no per-warehouse
                                    // row or the background load has not finished yet.
                                    var localInventory = InventoryDataAccess.GetInventoryFromWarehouse(App.LoggedInUser.whid, item.imasterid);
                                    var requestedWarehouseInventory = InventoryDataAccess.GetInventoryFromWarehouse(warehouseId, item.imasterid);
                                    var imwh = itemMasterWhs?.Find(imwh => imwh.imasterid == item.imasterid);
                                    var parLevel = imwh != null ? imwh.parlevel : 0;

                                    OfflineTransferOrderRequestItems found = new OfflineTransferOrderRequestItems
                                    {
                                        imasterid = item.imasterid,
                                        description = item.imasterdesc,
                                        sku = item.imastersku,
                                        parLevel = parLevel,
                                        stock = localInventory,
                                        stockAtRequestedWarehouse = requestedWarehouseInventory,
                                        iMasterImage = item.imasterimage
                                    };

                                    // The line is added only to toRequestItems.
                                    // TransferRequestItems picks it up the next time OnAppearing
                                    // runs.
                                    toRequestItems.Add(found);

                                    // A List<T> raises no change events, so ItemsSource is nulled
                                    // and then set again to make the view re-read it.
                                    ReplenishItemsView.ItemsSource = null;
                                    ReplenishItemsView.ItemsSource = toRequestItems;
                                    return;
                                }
                            }
                        }
                        else
                            return;

                    }
                }
            }
        }

        /// <summary>
        /// Clears the last dropdown selection so that choosing the same row again counts as a new
        /// selection.
        /// </summary>
        void ItemMasterComboBox_GainedFocus(object? sender, EventArgs e)
        {
            if (comboBox.DropDown.SelectedItem != null)
                comboBox.DropDown.SelectedItem = null;

            var entry = (ZenSearchEntry)sender;
            // With blank text, focus is moved to the search bar on the main thread after the
            // current event has finished.
            if (string.IsNullOrEmpty(entry.Text) || string.IsNullOrWhiteSpace(entry.Text))
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    comboBox.Unfocus();
                    comboBox.DropDown.Unfocus();
                    comboBox.SearchBar.Focus();
                });
            }
        }

        /// <summary>
        /// Same add-or-show logic as the exact-match branch of the text handler, but the item is
        /// looked up by the dropdown row's Id. Exceptions are swallowed, so a null selection leaves
        /// the list unchanged.
        /// </summary>
        void ItemMasterComboBox_ItemSelected(object? sender, EventArgs e)
        {
            try
            {
                var comboBoxItem = (ComboBoxListData)comboBox.DropDown.SelectedItem;
                ItemMaster itemMaster = ItemMasterDataAccess.GetItemMasterById(comboBoxItem.Id);

                List<OfflineTransferOrderRequestItems> filteredAndUpdatedToRequestItems = new List<OfflineTransferOrderRequestItems>();
                // A repeat pick shows only the existing line, with the same no-duplicates rule as
                // the text handler.
                OfflineTransferOrderRequestItems itemAlreadyinToRequestList = toRequestItems.Find(im => im.imasterid == itemMaster.imasterid);
                if (itemAlreadyinToRequestList != null)
                {
                    filteredAndUpdatedToRequestItems.Add(itemAlreadyinToRequestList);
                    ReplenishItemsView.ItemsSource = filteredAndUpdatedToRequestItems;
                }
                else
                {
                    var localInventory = InventoryDataAccess.GetInventoryFromWarehouse(App.LoggedInUser.whid, itemMaster.imasterid);
                    var requestedWarehouseInventory = InventoryDataAccess.GetInventoryFromWarehouse(warehouseId, itemMaster.imasterid);
                    // The par level falls back to 0 when itemMasterWhs is still null or has no row
                    // for the item.
                    var imwh = itemMasterWhs?.Find(imwh => imwh.imasterid == itemMaster.imasterid);
                    var parLevel = imwh != null ? imwh.parlevel : 0;

                    OfflineTransferOrderRequestItems found = new OfflineTransferOrderRequestItems
                    {
                        imasterid = itemMaster.imasterid,
                        description = itemMaster.imasterdesc,
                        sku = itemMaster.imastersku,
                        parLevel = parLevel,
                        stock = localInventory,
                        stockAtRequestedWarehouse = requestedWarehouseInventory,
                        iMasterImage = itemMaster.imasterimage
                    };

                    toRequestItems.Add(found);

                    // The same null-then-set refresh as in the text handler.
                    ReplenishItemsView.ItemsSource = null;
                    ReplenishItemsView.ItemsSource = toRequestItems;
                }

                // Focus is released on the main thread, after the list has been updated.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    comboBox.Unfocus();
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Builds the auto-fill list on the background thread, adding each line on the main
        /// thread. It adds only non-kit items whose stock at the user's warehouse is below par,
        /// with the suggested count taken from the inventory query.
        /// </summary>
        void GetItemsUnderPar()
        {
            foreach (var itemToReplenish in itemsToReplenish)
            {
                // Each row costs two inventory reads and an item master read, all on the
                // background thread.
                var localInventory = InventoryDataAccess.GetInventoryFromWarehouse(App.LoggedInUser.whid, itemToReplenish.imasterid);
                var fromInventory = InventoryDataAccess.GetInventoryFromWarehouse(warehouseId, itemToReplenish.imasterid);
                var itemMaster = ItemMasterDataAccess.GetItemMasterById(itemToReplenish.imasterid);

                // Kits are skipped here as well, matching the constructor's filter.
                if (itemMaster.imasterkit != 1)
                {
                    // Stock is checked against par again: with par 10, a stock of 4 qualifies and
                    // a stock of 10 does not.
                    if (localInventory < itemToReplenish.parlevel)
                    {
                        OfflineTransferOrderRequestItems found = new OfflineTransferOrderRequestItems
                        {
                            imasterid = itemToReplenish.imasterid,
                            sku = itemMaster.imastersku,
                            description = itemMaster.imasterdesc,
                            stock = localInventory,
                            requestCount = itemToReplenish.requestCount,
                            parLevel = itemToReplenish.parlevel,
                            stockAtRequestedWarehouse = fromInventory,
                            iMasterImage = itemMaster.imasterimage
                        };

                        // Both lists are changed on the main thread, where OnAppearing rebuilds
                        // the bound collection from toRequestItems.
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            toRequestItems.Add(found);
                            TransferRequestItems.Add(found);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Loads the lines of an existing receive or offline request on the background thread. Each
        /// line is posted to both lists on the main thread.
        /// </summary>
        void GetItems()
        {
            if (toReceive != null)
            {
                
                foreach (TransferOrderItemReceive item in toReceive.Items)
                {
                    // For a receive, stock is read at its own destination and origin warehouses,
                    // not at the constructor's warehouses.
                    var localInventory = InventoryDataAccess.GetInventoryFromWarehouse(toReceive.DestinationWarehouse.WarehouseId, item.ItemId);
                    var warehouseToInventory = InventoryDataAccess.GetInventoryFromWarehouse(toReceive.OriginWarehouse.WarehouseId, item.ItemId);

                    var itemMaster = ItemMasterDataAccess.GetItemMasterById(item.ItemId);

                    // The par level comes from the below-par row when there is one, then from the
                    // per-warehouse row, and otherwise it is 0.
                    var itemToReplenish = itemsToReplenish.Find(im => im.imasterid == item.ItemId);

                    OfflineTransferOrderRequestItems found = new OfflineTransferOrderRequestItems
                    {
                        imasterid = item.ItemId,
                        sku = itemMaster.imastersku,
                        description = itemMaster.imasterdesc,
                        requestCount = item.Quantity,
                        stockAtRequestedWarehouse = warehouseToInventory,
                        iMasterImage = itemMaster.imasterimage,
                        transferOrderItemId = item.TransferOrderItemId,
                        offlineTransferOrderRequestItemId = item.offlineTransferOrderItemId
                    };

                    // Stock is set the same way in both branches. Only the source of the par level
                    // differs.
                    if(itemToReplenish != null)
                    {
                        found.stock = localInventory;
                        found.parLevel = itemToReplenish.parlevel;
                    }
                    else
                    {
                        found.stock = localInventory;
                        var imwh = itemMasterWhs.Find(imwh => imwh.imasterid == item.ItemId);
                        if(imwh != null)
                        {
                            found.parLevel = imwh.parlevel;
                        }
                        else
                        {
                            found.parLevel = 0;
                        }
                    }

                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        toRequestItems.Add(found);
                        TransferRequestItems.Add(found);
                    });
                }
            }
            else
            {
                // For an offline request, the stored line objects are shown as they are, keeping
                // their saved counts, local stock and par level.
                var warehouseFromId = toRequest.OriginWarehouse.WarehouseId;


                foreach (OfflineTransferOrderRequestItems item in TransferOrderRequestDataAccess.GetOfflineTransferOrderRequestItems(toRequest.OfflineRequestId))
                    {
                        var itemMaster = ItemMasterDataAccess.GetItemMasterById(item.imasterid);
                    // Only the source-warehouse stock, image and description are refreshed from
                    // current data.
                    var localInventory = InventoryDataAccess.GetInventoryFromWarehouse(warehouseFromId, item.imasterid);
                    item.stockAtRequestedWarehouse = localInventory;
                    item.iMasterImage = itemMaster.imasterimage;
                    item.description = itemMaster.imasterdesc;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        toRequestItems.Add(item);
                        TransferRequestItems.Add(item);
                    });
                }

                    
            }
        }

        /// <summary>
        /// Runs whenever the page is shown. It rebuilds TransferRequestItems from toRequestItems,
        /// so lines added by search appear, and clears the selection so the same line can be tapped
        /// again.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            ReplenishItemsView.SelectedItem = null;

            TransferRequestItems.Clear();

            // Copies the same line objects, so an edit made through either list is seen by both.
            TransferRequestItems.AddRange(toRequestItems);

            // Setting ItemsSource to null first makes the view reload, even though it gets back
            // the same collection instance.
            ReplenishItemsView.ItemsSource = null;
            ReplenishItemsView.ItemsSource = TransferRequestItems;
        }
    }
}
