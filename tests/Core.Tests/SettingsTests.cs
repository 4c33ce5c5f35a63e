/*
 * Tests the settings reached from the home page: changing warehouse, manual sync, the scanning
 * toggles, role-based offering of Change Warehouse and reactions to the network going off and on.
 * Server state is read under the store's lock through helpers, and local state through Scalar on
 * the zen_core, zen_base and zen_inventory files. ReceiveLocally writes a pending receipt straight
 * into zen_inventory, so LocalChanges and ServerHasReceipt show whether a sync or a reconnect
 * uploaded it. The network is toggled with SetNetwork, and a failing server is simulated by
 * pointing RestManager.ServiceUrl at an address where nothing answers.
 */
using Core.Data;
using Core.ZenLocalization;

namespace Core.Tests
{
    /// <summary>Jobs A7-A10: change warehouse, manual sync, settings toggles, network changes.</summary>
    public class SettingsTests
    {
        const string BaseDb = "offlinestorage/zen_base.sqlite";
        const string CoreDb = "7/zen_core.sqlite";
        const string InventoryDb = "7/zen_inventory.sqlite";

        static void ChangeWarehouse(TestApp app, string name)
        {
            // Types the first word of the name into the search box, then taps the full name and
            // confirms.
            app.Host.Tap("Change Warehouse");
            app.Host.Type("#0", name.Split(' ')[0]);
            app.Host.Tap(name);
            app.Host.Tap("Ok");
        }

        /// <summary>A receipt of 7 USB cables at A-01 (Main Warehouse), kept locally until uploaded.</summary>
        static void ReceiveLocally(TestApp app)
        {
            // Written on the UI thread through the data layer, as a receipt of 7 units of item 6
            // at location 4 with empty lot and expiry.
            app.Host.Ui.Invoke(() => InventoryDataAccess.InsertReceivedNoPo(
                new List<ReceivedNoPoItem> { new ReceivedNoPoItem { imasterid = 6, invlocationid = 4, deliveredquantity = 7, datedelivered = "2025-05-01 10:00:00", lotnumber = "", expirydate = "" } },
                new List<ReceivedNoPoSerial>()));
        }

        /// <summary>
        /// Pending receipts not yet uploaded; 0 means they reached the server.
        /// </summary>
        static int LocalChanges(TestApp app) => app.Scalar<int>(InventoryDb, "select count(*) from receivednopoitem");

        static bool ServerHasReceipt(TestApp app)
        {
            lock (app.Store)
            {
                // Matches the exact receipt ReceiveLocally queues.
                return app.Store.stock.Any(s => s.imasterid == 6 && s.invlocationid == 4 && s.stockquantity == 7);
            }
        }

        static int ServerWarehouseOf(TestApp app, int userid)
        {
            lock (app.Store)
            {
                return app.Store.users.First(u => u.userid == userid).whid;
            }
        }

        [Fact]
        public void A7_ChangeWarehouseFromToolbar()
        {
            using var app = new TestApp();
            app.SignIn("admin", "admin123");
            Assert.Contains("Main Warehouse", app.Host.Screen());

            ChangeWarehouse(app, "North Depot");

            Assert.IsType<HomePage>(app.Host.CurrentPage);
            Assert.Contains("North Depot", app.Host.Screen());
            // The change shows in the running app, the local zen_core and the server alike.
            Assert.Equal(2, App.LoggedInUser.whid);
            Assert.Equal(2, app.Scalar<int>(CoreDb, "select whid from users where userid = 1"));
            Assert.Equal(2, ServerWarehouseOf(app, 1));
        }

        [Fact]
        public void ChangeWarehouseRefusedByServerIsShownAndKeepsTheWarehouse()
        {
            using var app = new TestApp();
            app.SignIn("admin", "admin123");
            lock (app.Store)
            {
                // With warehouse 2 gone from the server, the change is refused.
                app.Store.warehouses.RemoveAll(w => w.whid == 2);
            }

            app.Host.Tap("Change Warehouse");
            app.Host.Type("#0", "North");
            app.Host.Tap("North Depot");
            app.Host.Tap("Ok");
            Assert.Contains("Could not change warehouse", app.Host.Screen());
            app.Host.Tap(ZenStrings.Ok);

            Assert.Contains("Main Warehouse", app.Host.Screen());
            // The refusal leaves both the local copy and the server on warehouse 1.
            Assert.Equal(1, app.Scalar<int>(CoreDb, "select whid from users where userid = 1"));
            Assert.Equal(1, ServerWarehouseOf(app, 1));
        }

        [Fact]
        public void A8_ManualSyncUploadsDownloadsAndStampsLastSync()
        {
            using var app = new TestApp();
            app.SignIn("admin", "admin123");
            // Taken before the sync so the stamped lastsync can be compared against it.
            DateTime before = DateTime.UtcNow;
            ReceiveLocally(app);

            app.Host.Tap(ZenStrings.SyncDatabase);

            Assert.IsType<HomePage>(app.Host.CurrentPage);
            Assert.Empty(app.Host.Dialogs);
            Assert.True(ServerHasReceipt(app));
            Assert.Equal(0, LocalChanges(app));
            // The downloaded zen_inventory holds the uploaded receipt as stock.
            Assert.Equal(1, app.Scalar<int>(InventoryDb, "select count(*) from invitem where imasterid = 6 and invlocationid = 4 and stockquantity = 7"));
            Assert.True(app.Host.Ui.Invoke(() => DeviceSettingsDataAccess.GetDeviceSettings().lastsync) >= before);

            // The server's file is gone and the local zen_core is older: its download fails and so does the sync.
            foreach (string file in Directory.GetFiles(((global::Server.Databases)app.Server.Services.GetService(typeof(global::Server.Databases))).Folder))
            {
                File.Delete(file);
            }
            // Setting the local version to 0 makes zen_core look older than the server's, which
            // forces a download of the deleted file.
            app.Scalar<int>(CoreDb, "PRAGMA user_version = 0");
            var sent = new List<string>();
            foreach (string message in new[] { SyncMessager.DownloadCoreSuccess, SyncMessager.DownloadCoreFailure, SyncMessager.DownloadDatabasesSuccess, SyncMessager.DownloadDatabasesFailure })
            {
                // Records which of the four sync outcomes are sent, in order.
                MessagingCenter.Subscribe<SyncMessager>(this, message, _ => sent.Add(message));
            }
            app.Host.Tap(ZenStrings.SyncDatabase);
            // The core download fails first, and then the databases download fails too.
            Assert.Equal(new[] { SyncMessager.DownloadCoreFailure, SyncMessager.DownloadDatabasesFailure }, sent);
        }

        [Fact]
        public void SyncWithoutNetworkSaysSoAndKeepsChanges()
        {
            using var app = new TestApp();
            app.SignIn("admin", "admin123");
            ReceiveLocally(app);
            // The server drops away while the network is up: the sync says so.
            Core.Rest.RestManager.ServiceUrl = "http://127.0.0.1:9";
            app.Host.Tap(ZenStrings.SyncDatabase);
            Assert.Equal(ZenStrings.Error, Assert.Single(app.Host.Dialogs).Title);
            app.Host.Answer(ZenStrings.Ok);
            Core.Rest.RestManager.ServiceUrl = app.Url;
            app.Host.SetNetwork(false);

            app.Host.Tap(ZenStrings.SyncDatabase);
            // With the network off, the sync stops at a different dialog before trying the server.
            Assert.Equal("No Connection", Assert.Single(app.Host.Dialogs).Title);
            app.Host.Answer("Ok");

            // Neither failed sync uploaded the receipt or stamped lastsync, which stays at
            // DateTime.MinValue.
            Assert.Equal(1, LocalChanges(app));
            Assert.False(ServerHasReceipt(app));
            Assert.Equal(DateTime.MinValue, app.Host.Ui.Invoke(() => DeviceSettingsDataAccess.GetDeviceSettings().lastsync));
        }

        [Fact]
        public void A9_ToolbarTogglesAndAdminPageStoreSettings()
        {
            using var app = new TestApp();
            app.SignIn("admin", "admin123");

            app.Host.Tap(ZenStrings.EnableOneToOneScanning);
            app.Host.Tap(ZenStrings.DisableBarcodeScanner);

            string screen = app.Host.Screen();
            Assert.Contains("toolbar [" + ZenStrings.DisableOneToOneScanning + "]", screen);
            Assert.Contains("toolbar [" + ZenStrings.EnableBarcodeScanner + "]", screen);
            // Both toggles are stored in the DeviceSettings row of the base database.
            Assert.Equal(1, app.Scalar<int>(BaseDb, "select enableonetoonescanning from DeviceSettings"));
            Assert.Equal(0, app.Scalar<int>(BaseDb, "select enablebarcodeapplication from DeviceSettings"));

            // What the iOS toolbar's admin item does.
            app.Host.Ui.Invoke(() => { var home = (ContentPage)app.Host.CurrentPage; return home.Navigation.PushAsync(new AdminPage(home)); });
            app.Host.WaitIdle();
            Assert.IsType<AdminPage>(app.Host.CurrentPage);
            // Tapping here turns the scanner back on, so its stored flag returns to 1.
            app.Host.Tap(ZenStrings.EnableBarcodeScanner);

            screen = app.Host.Screen();
            Assert.Contains("[" + ZenStrings.DisableOneToOneScanning + "]", screen);
            Assert.Contains("[" + ZenStrings.DisableBarcodeScanner + "]", screen);
            Assert.Contains("[Change Warehouse]", screen);
            Assert.Contains("[" + ZenStrings.SyncDatabase + "]", screen);
            Assert.Equal(1, app.Scalar<int>(BaseDb, "select enablebarcodeapplication from DeviceSettings"));
        }

        [Fact]
        public void ChangeWarehouseIsOfferedOnlyToAdminOrMobileRoles()
        {
            using var app = new TestApp();
            // A picker signs in to see only Sync on the toolbar, without Change Warehouse.
            app.SignIn("picker", "pick123");

            Assert.DoesNotContain("Change Warehouse", app.Host.Screen());
            Assert.Contains("toolbar [" + ZenStrings.SyncDatabase + "]", app.Host.Screen());
        }

        [Fact]
        public void A10_BackOnlineReplaysWarehouseAndUploadsChanges()
        {
            using var app = new TestApp();
            app.SignIn("admin", "admin123");
            // Offline before the change, so it is saved locally and waits for the connection.
            app.Host.SetNetwork(false);

            ChangeWarehouse(app, "North Depot");
            ReceiveLocally(app);
            // No dialog appears offline; the change is local, with the server still on warehouse
            // 1.
            Assert.Empty(app.Host.Dialogs);
            Assert.Equal(2, app.Scalar<int>(CoreDb, "select whid from users where userid = 1"));
            Assert.Equal(1, ServerWarehouseOf(app, 1));

            // Reconnecting sends the warehouse change and uploads the receipt before the
            // assertions below read them.
            app.Host.SetNetwork(true);

            Assert.Equal(2, ServerWarehouseOf(app, 1));
            Assert.True(ServerHasReceipt(app));
            Assert.Equal(0, LocalChanges(app));
            // The download after the upload holds the receipt's stock row.
            Assert.Equal(1, app.Scalar<int>(InventoryDb, "select count(*) from invitem where imasterid = 6 and invlocationid = 4"));
            Assert.Contains("North Depot", app.Host.Screen());
        }

        [Fact]
        public void GoingOfflineSendsAnOnlineOnlyPageHome()
        {
            using var app = new TestApp();
            app.SignIn("admin", "admin123");
            app.Host.Tap(ZenStrings.Inventory);
            // The inventory list is a page that needs the network.
            Assert.IsType<InventoryList>(app.Host.CurrentPage);

            app.Host.SetNetwork(false);
            Assert.Equal(ZenStrings.OfflineCurrentPageToRootHeader, Assert.Single(app.Host.Dialogs).Title);
            app.Host.Answer(ZenStrings.Ok);

            Assert.IsType<HomePage>(app.Host.CurrentPage);
            // The navigation stack is reduced to the home page alone.
            Assert.Single(app.Host.Ui.Invoke(() => app.Host.Window.Page.Navigation.NavigationStack.ToList()));
        }

        [Fact]
        public void NetworkChangeOnLoginPageUpdatesSSOButton()
        {
            using var app = new TestApp();
            Assert.Contains("[" + ZenStrings.SignInWithSSO + "]", app.Host.Screen());

            // The SSO button follows the network state on the sign-in page, hidden offline and
            // shown again online.
            app.Host.SetNetwork(false);
            Assert.DoesNotContain(ZenStrings.SignInWithSSO, app.Host.Screen());

            app.Host.SetNetwork(true);
            Assert.Contains("[" + ZenStrings.SignInWithSSO + "]", app.Host.Screen());
        }
    }
}
