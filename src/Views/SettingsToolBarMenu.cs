/*
 * Builds the settings toolbar for a content page and handles its clicks. On iOS it adds only an
 * admin item that opens AdminPage. On other platforms it loads localized labels into fields, then
 * adds toggles for one-to-one scanning and the barcode scanner, a change-warehouse item when the
 * user's roles allow it, and a sync item. The toggles keep their state in App.Settings and save it
 * through DeviceSettingsDataAccess, and each item's current text decides which way a click flips
 * it. Changing warehouse and syncing both end in RefreshCurrentPage, which reloads static lists
 * and sends refresh messages.
 */
using Core.Data;
namespace Core.Views;
using CommunityToolkit.Mvvm.Messaging;
using Core.Data;
using Core.Helpers;
using Core.Lang;
using Core.Rest;
using Core.ViewModels;
using Core.Views.Elements;
using Core.ZenLocalization;
using Newtonsoft.Json;
using Roles = Core.Roles;

public class SettingsToolBarMenu
{
    /// <summary>
    /// Set from the logged-in user's roles in AddSettingsToolBar and read only there, to decide
    /// whether the warehouse item is added.
    /// </summary>
    private bool UserHasChangeWarehouseRole;
    /// <summary>
    /// These label fields are filled by InitLexicon. The click handlers also compare an item's Text
    /// against the Disable labels to decide the toggle direction, so the fields must hold the same
    /// strings the items were built with.
    /// </summary>
    string mEnableOneToOne;
    string mEnableBarcodeScanner;
    string mSyncDatabase;
    string mDisableOneToOne;
    string mDisableBarcodeScanner;

    public void AddSettingsToolBar(ContentPage contentPage)
    {
        // On iOS the label fields are never set and none of the settings items are created.
        if (DeviceInfo.Current.Platform == DevicePlatform.iOS) {
            var adminItem = new ToolbarItem()
            {
                ClassId = "admin",
                IconImageSource = "adminwhite.png"
            };

            adminItem.Clicked += async (sender, e) =>
            {
                await contentPage.Navigation.PushAsync(new AdminPage(contentPage));
            };

            contentPage.ToolbarItems.Add(adminItem);
        }
        else
        {
            // Must run before the items are built, because OneToOneItem, BarcodeItem and SyncItem
            // take their texts from the label fields; without it those texts would be null.
            InitLexicon();

            contentPage.ToolbarItems.Add(OneToOneItem(contentPage));
            contentPage.ToolbarItems.Add(BarcodeItem());

            // The change-warehouse item appears only when UserRoleManager.CheckChangeWarehouse
            // accepts the logged-in user's roles.
            List<Roles> roles = UserDataAccess.GetAllUserRoles(App.LoggedInUser.userid);
            UserHasChangeWarehouseRole = UserRoleManager.CheckChangeWarehouse(roles);
            if (UserHasChangeWarehouseRole)
            {
                contentPage.ToolbarItems.Add(ChangeWarehouse(contentPage));
            }

            contentPage.ToolbarItems.Add(SyncItem(contentPage));
        }
    }

    /// <summary>
    /// Returns a secondary (overflow menu) item with a fixed English text that is not taken from
    /// ZenStrings. The page is captured so the handler can remove or refresh it after a switch.
    /// </summary>
    internal ToolbarItem ChangeWarehouse(ContentPage page = null)
    {
        ToolbarItem warehouseItem = new ToolbarItem()
        { Order = ToolbarItemOrder.Secondary };
        warehouseItem.Text = "Change Warehouse";
        warehouseItem.Clicked += (object? sender, EventArgs e) =>
        {
            Warehouse_Clicked(sender, e, page);
        };
        return warehouseItem;
    }

    private async void Warehouse_Clicked(object? sender, EventArgs e, ContentPage page = null)
    {
        List<Warehouse> warehouses = WarehouseDataAccess.GetWarehouses();
        int counter = 0;
        string[] warehouseNames = new string[warehouses.Count];
        foreach (var warehouse in warehouses)
        {
            warehouseNames[counter++] = warehouse.whname;
        }

        WarehouseComboBox warehouseComboBox = new();
        ZenAlert warehouseAlert = new ZenAlert("Change Warehouse", "Select a warehouse to switch to.", "Ok");
        warehouseAlert.AddView(warehouseComboBox, 200);
        // Unfocuses the combo box's entry when the alert closes.
        warehouseAlert.Disappearing += (object m, EventArgs o) => { warehouseComboBox.UnfocusEntry(); };

        await warehouseAlert.DisplayZenAlert();
        // Continues only when the alert result is true and a positive warehouse id was picked; a
        // SelectedWhid of 0 or less counts as no choice.
        if (warehouseAlert.Result && warehouseComboBox.SelectedWhid > 0)
        {
            // clear filters and search if new warehouse
            var oldWhid = App.LoggedInUser.whid;

            try
            {
                // The local user's warehouse is set before the server call, so on OfflineException
                // it stays switched locally; any other failure switches it back. The rest of this
                // method still runs.
                App.LoggedInUser.whid = warehouseComboBox.SelectedWhid;
                await RestManager.ChangeWarehouse(App.LoggedInUser.userid, warehouseComboBox.SelectedWhid);
            }
            catch (OfflineException)
            {
            }
            catch (Exception ex)
            {
                App.LoggedInUser.whid = oldWhid;
                await new ZenAlert("", "Could not change warehouse").DisplayZenAlert();
            }

            // Runs whether or not the server call succeeded, so the local warehouse always follows
            // App.LoggedInUser.whid.
            WarehouseDataAccess.setWarehouse();

            // Uses exact type matches, so subclasses of these pages are not caught. Example: with
            // oldWhid 3 and a successful switch to 5, the page is removed from the stack; if the
            // call failed and whid went back to 3, the page stays.
            if (page.GetType() == typeof(PickCOPage) ||
                page.GetType() == typeof(PickTOPage) ||
                page.GetType() == typeof(ReceivePOPage) ||
                page.GetType() == typeof(ReceiveWOPOGeneralPage))
            {
                if (App.LoggedInUser.whid != oldWhid)
                {
                    // this will make sure old orders do not get displayed
                    // note assumes only loggedinuser warehouse is used for Order list filtering
                    page.Navigation.RemovePage(page);
                }
            }

            // Broadcast to WeakReferenceMessenger recipients even when the warehouse id ended up
            // unchanged.
            WeakReferenceMessenger.Default.Send(new SimpleMessage("WarehouseChanged"));

            Warehouse warehouse = null;
            // A whid of 0 or less skips the lookup, so no home-page name update is sent.
            if (App.LoggedInUser.whid > 0)
            {
                warehouse = WarehouseDataAccess.GetWarehouse(App.LoggedInUser.whid);
            }

            if (warehouse != null && warehouse.whname != null)
            {
                WeakReferenceMessenger.Default.Send(new MessageHelper<ComplexMessage<string>>(new ComplexMessage<string>("UpdateWarehouseOnHomePage", warehouse.whname)));
            }

            // Runs last, after the messages, and may refresh a page that was just removed from
            // navigation.
            RefreshCurrentPage(page);
        }
    }

    /// <summary>
    /// A setting of 1 gives the item the Disable label; any other value gives the Enable label.
    /// </summary>
    internal ToolbarItem OneToOneItem(ContentPage page = null)
    {
        ToolbarItem oneToOneItem = new ToolbarItem();
        if (App.Settings.enableonetoonescanning == 1)
        {
            oneToOneItem.Text = mDisableOneToOne;
        }
        else
        {
            oneToOneItem.Text = mEnableOneToOne;
        }

        oneToOneItem.Order = ToolbarItemOrder.Secondary;

        oneToOneItem.Clicked += (object? sender, EventArgs e) =>
        {
            OneToOne_Clicked(sender, e, page);
        };
        return oneToOneItem;
    }

    internal ToolbarItem BarcodeItem()
    {
        ToolbarItem barcodeScanning = new ToolbarItem();
        // Same rule as the one-to-one item: 1 shows the Disable label, anything else shows the
        // Enable label.
        if (App.Settings.enablebarcodeapplication == 1)
        {
            barcodeScanning.Text = mDisableBarcodeScanner;
        }
        else
        {
            barcodeScanning.Text = mEnableBarcodeScanner;
        }

        barcodeScanning.Order = ToolbarItemOrder.Secondary;

        // Attached directly because this toggle needs no page for any follow-up work.
        barcodeScanning.Clicked += BarcodeScanning_Clicked;
        return barcodeScanning;
    }

    internal ToolbarItem SyncItem(ContentPage page = null)
    {
        ToolbarItem syncSetting = new ToolbarItem();
        syncSetting.Text = mSyncDatabase;
        syncSetting.Order = ToolbarItemOrder.Secondary;

        syncSetting.Clicked += (object sender, EventArgs e) =>
        {
            SyncSetting_Clicked(sender, e, page);
        };
        return syncSetting;
    }

    /// <summary>
    /// The item's Text, not App.Settings, decides the new value. Turning the setting off saves and
    /// returns at once. Turning it on also saves, then refocuses the search bar of certain pages.
    /// </summary>
    void OneToOne_Clicked(object sender, EventArgs e, ContentPage page = null)
    {
        ToolbarItem oneToOne = (ToolbarItem)sender;
        var contentView = new ContentView();
        var layout = new AbsoluteLayout
        {
            BackgroundColor = ZenColor.MenuBackground,
            Opacity = 0.9
        };

        AbsoluteLayout.SetLayoutBounds(layout, new Microsoft.Maui.Graphics.Rect(50, 50, 100, 100));

        contentView.Content = layout;

        if (oneToOne.Text == mDisableOneToOne)
        {
            App.Settings.enableonetoonescanning = Convert.ToByte(0);
            DeviceSettingsDataAccess.UpdateSettings(App.Settings);
            oneToOne.Text = mEnableOneToOne;
            // This return is why the search-bar refocus below happens only when one-to-one
            // scanning is being enabled.
            return;
        }
        else
        {
            App.Settings.enableonetoonescanning = Convert.ToByte(1);
            DeviceSettingsDataAccess.UpdateSettings(App.Settings);
            oneToOne.Text = mDisableOneToOne;
        }

        // Each branch runs on the main thread: it unfocuses the page type's static search bar,
        // waits 150 ms, then focuses it again. Page types not listed here get no refocus.
        if (typeof(ReceivePOPage) == page.GetType())
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                ReceivePOPage.itemSearchBar.SearchBar.Unfocus();
                await Task.Delay(150);
                ReceivePOPage.itemSearchBar.SearchBar.Focus();
            });
        }
        else if (typeof(ReceiveWithoutPOItemsPage) == page.GetType())
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                ReceiveWithoutPOItemsPage.itemSearchBar.SearchBar.Unfocus();
                await Task.Delay(150);
                ReceiveWithoutPOItemsPage.itemSearchBar.SearchBar.Focus();
            });
        }
        else if (typeof(PickCOPage) == page.GetType())
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                PickCOPage.orderSearchBar.SearchBar.Unfocus();
                await Task.Delay(150);
                PickCOPage.orderSearchBar.SearchBar.Focus();
            });
        }
        else if (typeof(PickTOPage) == page.GetType())
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                PickTOPage.orderSearchBar.SearchBar.Unfocus();
                await Task.Delay(150);
                PickTOPage.orderSearchBar.SearchBar.Focus();
            });
        }
    }

    /// <summary>
    /// Flips enablebarcodeapplication between 0 and 1 by comparing the item's text, saves the
    /// settings, and swaps the label. Unlike the one-to-one toggle, it does nothing page-specific.
    /// </summary>
    void BarcodeScanning_Clicked(object sender, EventArgs e)
    {
        ToolbarItem barcodeScanning = (ToolbarItem)sender;

        if (barcodeScanning.Text == mDisableBarcodeScanner)
        {
            App.Settings.enablebarcodeapplication = Convert.ToByte(0);
            DeviceSettingsDataAccess.UpdateSettings(App.Settings);
            barcodeScanning.Text = mEnableBarcodeScanner;
        }
        else
        {
            App.Settings.enablebarcodeapplication = Convert.ToByte(1);
            DeviceSettingsDataAccess.UpdateSettings(App.Settings);
            barcodeScanning.Text = mDisableBarcodeScanner;
        }
    }

    /// <summary>
    /// Queues its work on the main thread and returns at once. Each refresh sits in its own try, so
    /// an exception in one step is swallowed and the next steps still run.
    /// </summary>
    void RefreshCurrentPage(ContentPage page = null)
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try { InventoryList.InventoryListView.ReloadDataList(); }
            catch (Exception e) { }

            try { CycleCountPage.CycleCountList.LoadDataList(); }
            catch (Exception e) { }

            try
            {
                // The pick and receive pages are refreshed through messages, while
                // TransferOrderRequestPage has its list reloaded by a direct call.
                if (page != null && typeof(PickingPage) == page.GetType())
                {
                    WeakReferenceMessenger.Default.Send(new MessageHelper<SimpleMessage>(new SimpleMessage("RefreshPickPage")));
                }
            }
            catch (Exception e) { }

            try
            {
                if (page != null && typeof(ReceivePage) == page.GetType())
                {
                    WeakReferenceMessenger.Default.Send(new MessageHelper<SimpleMessage>(new SimpleMessage("RefreshReceivePage")));
                }
            }
            catch (Exception e) { }

            try
            {
                if (page != null && typeof(TransferOrderRequestPage) == page.GetType())
                {
                    ((TransferOrderRequestPage)page).LoadDataList();
                }
            }
            catch (Exception e) { }
        });
    }

    async void SyncSetting_Clicked(object sender, EventArgs e, ContentPage page = null)
    {
        // Only full Internet access counts. Any other NetworkAccess value shows the alert (when a
        // page is given) and skips the sync.
        if (Connectivity.NetworkAccess != NetworkAccess.Internet)
        {
            if (page != null)
            {
                await page.DisplayAlert("No Connection",
                    "Please sync when you have a network connection", "Ok");
            }
            return;
        }

        try
        {
            // ConfigureAwait(false) lets the following steps continue off the UI thread. This is
            // why the error alert below is dispatched through MainThread, and why
            // RefreshCurrentPage dispatches its own work.
            await SyncManager.ProcessInventoryData(false).ConfigureAwait(false);
            ZenDatabases newVersions = await RestManager.GetZenDatabases();
            // Replays the saved requests before the offline tables they point at are refilled.
            SyncManager.DownloadDatabases(newVersions);
            await OfflineManager.SaveOfflineTableData().ConfigureAwait(false);
            // Stamped in UTC, and only after all the steps above have completed.
            App.Settings.lastsync = DateTime.UtcNow;
            // The lexicon is rebuilt after the downloads, before the settings carrying the new
            // lastsync are saved.
            Lexicon.Build();
            DeviceSettingsDataAccess.UpdateSettings(App.Settings);
            RefreshCurrentPage(page);
        }
        catch (Exception ex)
        {
            // A step that fails, e.g. when the connection drops, ends the sync without stamping
            // lastsync, and the user is told.
            if (page != null)
            {
                MainThread.BeginInvokeOnMainThread(async () => await page.DisplayAlert(ZenStrings.Error, ZenStrings.ConnectionError, ZenStrings.Ok));
            }
        }
    }

    /// <summary>
    /// Takes a snapshot of the current ZenStrings values. Items built earlier keep their old texts,
    /// so calling this again with different strings would make the toggle comparisons no longer
    /// match those items.
    /// </summary>
    internal void InitLexicon()
    {
        mEnableBarcodeScanner = ZenStrings.EnableBarcodeScanner;
        mEnableOneToOne = ZenStrings.EnableOneToOneScanning;
        mSyncDatabase = ZenStrings.SyncDatabase;
        mDisableBarcodeScanner = ZenStrings.DisableBarcodeScanner;
        mDisableOneToOne = ZenStrings.DisableOneToOneScanning;
    }
}
