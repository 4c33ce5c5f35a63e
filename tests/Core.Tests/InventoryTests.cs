/*
 * Drives the inventory pages the way a user would: each test signs in through a fresh TestApp,
 * opens Inventory from the home page and waits until the list's first page has loaded. The helpers
 * read the list straight from its ItemsSource as "SKU:InStock" strings and read the server store's
 * stock under a lock on the store, so each test can check both the screen and the saved
 * quantities. The tests cover paging, search, the stock popup, adjustments, unexpected items,
 * per-location stock, the offline queue that is replayed on reconnect, and the refusal at a
 * location in an open cycle count.
 */
using Core.Elements;
using Core.Rest;
using Core.Views;
using Core.ZenLocalization;

namespace Core.Tests
{
    /// <summary>Jobs B1-B6: the inventory list, its search, the stock popup, adjustments and an item's locations.</summary>
    public class InventoryTests
    {
        /// <summary>
        /// Path relative to the app's data directory; Scalar queries it to count offline
        /// adjustments still in the queue.
        /// </summary>
        const string BaseDb = "offlinestorage/zen_base.sqlite";

        /// <summary>Signs in, opens Inventory from the home page and waits for the list's first page.</summary>
        static TestApp OpenInventory(string user = "admin", string password = "admin123", int firstPage = 50)
        {
            var app = new TestApp();
            app.SignIn(user, password);
            app.Host.Tap(ZenStrings.Inventory);
            // firstPage is the exact row count the first page must reach; a clerk sees only three
            // items, so the clerk test passes 3.
            Assert.True(app.Host.WaitUntil(() => Rows().Count == firstPage), app.Host.Screen());
            return app;
        }

        /// <summary>
        /// Returns an empty list while ItemsSource is null or of another type, so the polling in
        /// WaitUntil can compare counts before the list has loaded.
        /// </summary>
        static List<string> Rows() => (InventoryList.InventoryListView.Table.ItemsSource as List<InventoryItem>)?.Select(i => i.SKU + ":" + i.InStock).ToList() ?? new();

        /// <summary>
        /// Read on the UI thread through Ui.Invoke; each SKU is the text before the first colon of
        /// its row.
        /// </summary>
        static List<string> Skus(TestApp app) => app.Host.Ui.Invoke(() => Rows().Select(r => r.Split(':')[0]).ToList());

        static void Search(TestApp app, string text) => app.Host.Type(ZenStrings.SearchInventoryPlaceholder, text);

        static double Stock(TestApp app, int invItemId)
        {
            // Taken on the store, as every store read in these tests is.
            lock (app.Store)
            {
                // First throws if the store holds no line with this invitemid.
                return app.Store.stock.First(i => i.invitemid == invItemId).stockquantity;
            }
        }

        [Fact]
        public void B1_ListPagesFiftyAtATime()
        {
            using var app = OpenInventory();
            // BIN-000 to BIN-099, zero-padded so that they sort before BOLT-M8 and fill exactly
            // the first two pages.
            var bins = Enumerable.Range(0, 100).Select(i => $"BIN-{i:000}").ToList();
            Assert.Equal(bins.Take(50), Skus(app));

            app.Host.Tap("Next 50");
            Assert.Equal(bins.Skip(50), Skus(app));
            app.Host.Tap("Next 50");
            // 105 items give pages of 50, 50 and 5, so the third page is the last one and Next is
            // disabled.
            Assert.Equal(new[] { "BOLT-M8", "MILK-1L", "PAINT-RED", "SCANNER-X", "WIDGET-100" }, Skus(app));
            Assert.Contains("[Next 50] (disabled)", app.Host.Screen());

            // Back from the short last page: the page before it, not a window of 80.
            app.Host.Tap("Prev 50");
            // From the five-row page at offset 100, Prev goes back to offset 50.
            Assert.Equal(bins.Skip(50), Skus(app));
            app.Host.Tap("Prev 50");
            Assert.Equal(bins.Take(50), Skus(app));
            Assert.Contains("[Prev 50] (disabled)", app.Host.Screen());
        }

        [Fact]
        public void B2_SearchByWordsAltBarcodeAndItemLabel()
        {
            using var app = OpenInventory();

            Search(app, "paint red");
            // A lower-case query of two words finds PAINT-RED, so words are matched separately and
            // case is ignored.
            Assert.Equal(new[] { "PAINT-RED" }, Skus(app));
            // The box barcode of BOLT-M8.
            Search(app, "112345678919");
            Assert.Equal(new[] { "BOLT-M8" }, Skus(app));
            // An item label: IM+ and the item id, replaced by the item's SKU.
            Search(app, "IM+4");
            // The box now shows the SKU that replaced the typed label.
            Assert.Contains("Search inventory\": MILK-1L", app.Host.Screen());
            Assert.Equal(new[] { "MILK-1L" }, Skus(app));
            // Cleared after a search of more than a page: the first page once.
            Search(app, "bin");
            Search(app, "");
            Assert.Equal(50, Skus(app).Count);
            Assert.IsType<InventoryList>(app.Host.CurrentPage);
        }

        [Fact]
        public void B3_RowShowsStockSplitByLocationLotSerialAndExpiry()
        {
            using var app = OpenInventory();
            Search(app, "PAINT-RED");
            app.Host.Tap("PAINT-RED");
            string screen = app.Host.Screen();
            Assert.Contains("row 0: A-02 | QTY: 12 | Lot # L-2024-01 | EXP. 06/30/2027", screen);
            Assert.Contains("row 1: A-02 | QTY: 8 | Lot # L-2024-02 | EXP. 12/31/2027", screen);
            app.Host.Tap("Close");

            Search(app, "SCANNER-X");
            app.Host.Tap("SCANNER-X");
            // Serial-tracked stock is split into one row per serial; SN-1003 is the third row of
            // SCANNER-X.
            Assert.Contains("row 2: A-01 | QTY: 1 | " + ZenStrings.SerialNoWithColonAndTrailingSpace + "SN-1003", app.Host.Screen());
            app.Host.Tap("Close");

            // A server error is shown, not an empty popup.
            RestManager.ServiceUrl = app.Url + "/none";
            // The service URL now points at a path with no handler, so loading the popup fails.
            app.Host.Tap("SCANNER-X");
            Assert.IsType<ZenAlert>(app.Host.CurrentPage);
            Assert.Contains(ZenStrings.Error, app.Host.Screen());
        }

        [Fact]
        public void B3_WithoutAdjustmentRoleThePopupOnlyShows()
        {
            using var app = OpenInventory("clerk", "clerk123", 3);
            app.Host.Tap("WIDGET-100");
            string screen = app.Host.Screen();
            Assert.Contains("row 0: B-01 | QTY: 80", screen);
            Assert.DoesNotContain("Add Unexpected Item", screen);

            app.Host.Tap("B-01");
            // Without the adjustment role, tapping a row leaves the popup open instead of opening
            // StockAdjustPage.
            Assert.IsType<PopupElement>(app.Host.CurrentPage);
        }

        [Fact]
        public void B4_AdjustLineKeepsFoundLessDamaged()
        {
            using var app = OpenInventory();
            Search(app, "BIN-007");
            app.Host.Tap("BIN-007");
            app.Host.Tap("BULK-01");
            Assert.IsType<StockAdjustPage>(app.Host.CurrentPage);
            app.Host.Type(ZenStrings.Found, "9");
            app.Host.Type(ZenStrings.Damaged, "2");
            app.Host.Tap(ZenStrings.Save);

            // Found 9 less damaged 2 leaves 7 on invitem 7007.
            Assert.Equal(7, Stock(app, 7007));
            Assert.IsType<InventoryList>(app.Host.CurrentPage);
            // The list reloads after the page closes, so the row is polled for until it shows the
            // new quantity.
            Assert.True(app.Host.WaitUntil(() => Rows().Contains("BIN-007:7")), app.Host.Screen());
        }

        [Fact]
        public void B5_UnexpectedItemTakesLocationLotAndExpiry()
        {
            using var app = OpenInventory();
            Search(app, "PAINT-RED");
            app.Host.Tap("PAINT-RED");
            app.Host.Tap("Add Unexpected Item");
            app.Host.Type(ZenStrings.Location, "BULK-01");
            app.Host.Type(ZenStrings.LotNumber, "L-NEW");
            app.Host.Type("#2", "2028-03-31");
            app.Host.Type(ZenStrings.Found, "6");
            app.Host.Type(ZenStrings.Damaged, "1");
            app.Host.Tap(ZenStrings.Save);

            lock (app.Store)
            {
                var line = app.Store.stock.Single(i => i.imasterid == 3 && i.invlocationid == 7000);
                // Found 6 less damaged 1 gives 5.0, saved with the lot and expiry typed on the
                // page.
                Assert.Equal(("L-NEW", new DateTime(2028, 3, 31), 5.0), (line.lotnumber, line.expirydate, line.stockquantity));
            }
            Assert.IsType<InventoryList>(app.Host.CurrentPage);
        }

        [Fact]
        public void B5_ScannedItemNotInListOpensUnexpectedItem()
        {
            using var app = OpenInventory();
            // CABLE-USB has no stock in Main Warehouse: the scan (typed, then focus lost) opens
            // the adjustment once, at the default location.
            Search(app, "CABLE-USB");
            Assert.IsType<StockAdjustPage>(app.Host.CurrentPage);
            // A modal stack of one shows that the typed scan and the lost focus opened the page
            // only once.
            Assert.Equal(1, app.Host.Ui.Invoke(() => app.Host.Window.Navigation.ModalStack.Count));
            Assert.Contains("Picker \"Location\": DEFAULT", app.Host.Screen());
            app.Host.Tap(ZenStrings.Save);

            lock (app.Store)
            {
                // Saving without typing a quantity leaves a stock of 1 for item 6 at location 1.
                Assert.Equal(1, app.Store.stock.Single(i => i.imasterid == 6 && i.whid == 1 && i.invlocationid == 1).stockquantity);
            }
            Assert.IsType<InventoryList>(app.Host.CurrentPage);
        }

        [Fact]
        public void B6_LocationsShowsStockPerLocation()
        {
            using var app = OpenInventory();
            Search(app, "BOLT-M8");
            app.Host.Tap("BOLT-M8");
            app.Host.Tap("Locations");

            Assert.IsType<InventoryLocationPage>(app.Host.CurrentPage);
            Assert.True(app.Host.WaitUntil(() => app.Host.CurrentPage.Title == "BOLT-M8"));
            app.Host.WaitIdle();
            string screen = app.Host.Screen();
            // The \r is removed so the header check holds for both kinds of line ending.
            Assert.Contains("Location\n  Quantity\n", screen.Replace("\r", ""));
            Assert.Contains("row 0: A-01 | 150", screen);
            Assert.Contains("row 1: A-02 | 50", screen);

            // A server error on the locations is shown, not an empty list.
            app.Host.Back();
            app.Host.Tap("BOLT-M8");
            RestManager.ServiceUrl = app.Url + "/none";
            app.Host.Tap("Locations");
            // The locations load in the background, so the alert is polled for rather than checked
            // at once.
            Assert.True(app.Host.WaitUntil(() => app.Host.CurrentPage is ZenAlert), app.Host.Screen());
        }

        [Fact]
        public void OfflineAdjustmentIsQueuedThenReplayedOnReconnect()
        {
            using var app = OpenInventory();
            // The local inventory holds exactly fifty items: a full page, but the last.
            app.Scalar<int>("7/zen_inventory.sqlite", "delete from invitem where imasterid >= 7045");
            // The server cannot be reached: the popup comes from the local inventory.
            RestManager.ServiceUrl = "http://127.0.0.1:1";
            // The search and the popup are served from the local inventory, because the
            // unreachable URL makes the server calls fail.
            Search(app, "BIN-007");
            app.Host.Tap("BIN-007");
            app.Host.Tap("BULK-01");
            app.Host.Type(ZenStrings.Found, "3");
            app.Host.Tap(ZenStrings.Save);

            // The adjustment is saved to the local queue, while the server's stock keeps its old
            // 12.
            Assert.Equal(1, app.Scalar<int>(BaseDb, "select count(*) from offlinestockadjustment"));
            Assert.Equal(12, Stock(app, 7007));
            // The list reloads from the local inventory, by SKU.
            Assert.True(app.Host.WaitUntil(() => Rows().FirstOrDefault() == "BIN-000:5" && Rows().Count == 50), app.Host.Screen());

            RestManager.ServiceUrl = app.Url;
            // The URL is restored first; turning the network off and on then triggers the replay,
            // and OK is given as the answer to the prompt between the two.
            app.Host.SetNetwork(false);
            app.Host.Answer("OK");
            app.Host.SetNetwork(true);
            // Polled because the replay runs in the background; 3 is the Found value queued while
            // offline.
            Assert.True(app.Host.WaitUntil(() => Stock(app, 7007) == 3));
            app.Host.WaitIdle();
            // Once it has been sent, the queued row is removed.
            Assert.Equal(0, app.Scalar<int>(BaseDb, "select count(*) from offlinestockadjustment"));
        }

        [Fact]
        public void AdjustmentAtLocationInOpenCycleCountIsRefused()
        {
            using var app = OpenInventory();
            Search(app, "PAINT-RED");
            app.Host.Tap("PAINT-RED");
            // L-2024-02 is at A-02, a location of the open count 1.
            app.Host.Tap("L-2024-02");
            app.Host.Type(ZenStrings.Found, "7");
            app.Host.Tap(ZenStrings.Save);

            Assert.Contains("This Location is in an active cycle count.", app.Host.Screen());
            app.Host.Tap(ZenStrings.Ok);
            Assert.IsType<StockAdjustPage>(app.Host.CurrentPage);
            // After OK the adjustment page stays open and invitem 5 keeps its 8.
            Assert.Equal(8, Stock(app, 5));
        }
    }
}
