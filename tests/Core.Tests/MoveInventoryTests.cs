using Core.Data;
using Core.Templates.MoveInventory;
using Core.ZenLocalization;

namespace Core.Tests
{
    /// <summary>Job C1: the move-inventory carousel (origin, stock, confirm) and PUT rest/inventory/move.</summary>
    public class MoveInventoryTests
    {
        /// <summary>Signs in as admin, opens Move Inventory and chooses the origin, then swipes to the stock page.</summary>
        static TestApp OpenAtOrigin(string origin, bool oneToOne = false)
        {
            var app = new TestApp();
            app.SignIn("admin", "admin123");
            if (oneToOne)
            {
                app.Host.Tap(ZenStrings.EnableOneToOneScanning);
            }
            app.Host.Tap(ZenStrings.MoveInventory);
            app.Host.Type(ZenStrings.ScanOrSearchLocation, origin);
            app.Host.Tap(origin);
            app.Host.Swipe();
            return app;
        }

        /// <summary>Taps the item's card and saves the quantity typed in its picker.</summary>
        static void SetQuantity(TestApp app, string sku, string quantity)
        {
            app.Host.Tap(sku);
            app.Host.Type("#0", quantity);
            app.Host.Tap(ZenStrings.Save);
        }

        static void SubmitTo(TestApp app, string target)
        {
            app.Host.Swipe();
            app.Host.Type(ZenStrings.ScanOrSearchLocation, target);
            app.Host.Tap(target);
            app.Host.Tap(ZenStrings.Submit);
        }

        static MoveItemObject Line(TestApp app, string sku) => app.Host.Ui.Invoke(() =>
            ((List<MoveInventoryCarouselObject>)((CarouselView)((MoveInventoryPage)app.Host.CurrentPage).Content).ItemsSource)[0].Model.inventoryItems.First(i => i.sku == sku).moveItemObj);

        static double Held(TestApp app, int imasterid, int location)
        {
            lock (app.Store)
            {
                return app.Store.stock.Where(i => i.imasterid == imasterid && i.invlocationid == location).Sum(i => i.stockquantity);
            }
        }

        [Fact]
        public void C1_MovesAQuantityAndChosenSerialsToAnotherLocation()
        {
            using var app = OpenAtOrigin("A-01");
            SetQuantity(app, "BOLT-M8", "20");
            // SCANNER-X by its label, typed key by key as a keyboard-wedge scanner sends it.
            app.Host.Type("#0", "IM+");
            app.Host.Type("#0", "IM+5");
            Assert.Empty(app.Host.Ui.Errors);
            app.Host.Type("#0", "2");
            app.Host.Tap(ZenStrings.Save);
            app.Host.Type(string.Format(ZenStrings.ScanSerial, ZenStrings.SerialNumber), "SN-1001", true);
            app.Host.Type(string.Format(ZenStrings.ScanSerial, ZenStrings.SerialNumber), "SN-1002", true);
            app.Host.Tap(ZenStrings.Done);
            Assert.Contains("SCANNER-X | 2 / 3", app.Host.Screen());

            SubmitTo(app, "A-02");
            Assert.Contains("Moved 22 from A-01 to A-02.", app.Host.Screen());
            app.Host.Tap(ZenStrings.Ok);
            // The page starts afresh for the next move.
            Assert.Contains(ZenStrings.Origin + ":", app.Host.Screen());

            Assert.Equal(130, Held(app, 2, 4));
            Assert.Equal(70, Held(app, 2, 5));
            Assert.Equal(1, Held(app, 5, 4));
            Assert.Equal(2, Held(app, 5, 5));
            lock (app.Store)
            {
                var at = app.Store.serials.Where(x => x.imasterid == 5).ToDictionary(x => x.serialno, x => app.Store.stock.First(i => i.invitemid == x.invitemid).invlocationid);
                Assert.Equal(5, at["SN-1001"]);
                Assert.Equal(5, at["SN-1002"]);
                Assert.Equal(4, at["SN-1003"]);
            }

            // A second serialized item at A-02: a move from there keeps the serials of both.
            lock (app.Store)
            {
                app.Store.items.First(i => i.imasterid == 2).serialized = 1;
                app.Store.serials.Add(new global::Server.Serial { serialid = 6, serialno = "SN-3001", imasterid = 2, invitemid = 3 });
            }
            app.Host.Type(ZenStrings.ScanOrSearchLocation, "A-02");
            app.Host.Tap("A-02");
            Assert.Equal(3, app.Scalar<int>("offlinestorage/zen_base.sqlite", "select count(*) from SimpleSerialObject where invlocationid = 5"));
        }

        [Fact]
        public void C1_MoveAllClearsMissingSerialsAndStockGoneMeanwhileIsRefused()
        {
            using var app = OpenAtOrigin("A-01", true);
            // One serial of two leaves the line flagged; moving all clears the flag.
            SetQuantity(app, "SCANNER-X", "2");
            app.Host.Type(string.Format(ZenStrings.ScanSerial, ZenStrings.SerialNumber), "SN-1001", true);
            app.Host.Tap(ZenStrings.Done);
            Assert.True(Line(app, "SCANNER-X").detailMissing);
            app.Host.Tap("SCANNER-X");
            app.Host.Tap(ZenStrings.MoveAll);
            app.Host.Tap(ZenStrings.Save);
            Assert.False(Line(app, "SCANNER-X").detailMissing);
            Assert.Contains("SCANNER-X | 3 / 3", app.Host.Screen());
            // The picker stops at the stock.
            SetQuantity(app, "BOLT-M8", "500");
            Assert.Contains("BOLT-M8 | 150 / 150", app.Host.Screen());
            // A scan of a line already at its stock changes nothing; the next tap opens the picker.
            app.Host.Type("#0", "BOLT-M8");
            SetQuantity(app, "BOLT-M8", "100");

            // Another device moves bolts away before this move is sent.
            lock (app.Store)
            {
                app.Store.stock.First(i => i.invitemid == 2).stockquantity = 60;
            }
            SubmitTo(app, "A-02");

            string screen = app.Host.Screen();
            Assert.Contains(ZenStrings.Error, screen);
            Assert.Contains("A-01 holds 60 of BOLT-M8; 100 cannot be moved.", screen);
            Assert.Equal(3, Held(app, 5, 4));
            Assert.Equal(50, Held(app, 2, 5));
        }
    }
}
