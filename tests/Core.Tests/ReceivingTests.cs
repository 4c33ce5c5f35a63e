/*
 * Tests receiving: the list of receivables for the signed-in warehouse, receipts of transfer
 * orders, purchase orders and receipts without a purchase order, including serial, lot and expiry
 * handling. Each test drives the UI, then checks stock and order lines in the server store, taken
 * under its lock, and the local zen_inventory database. SetLine fills one line of a receipt page
 * and ReceiveWithoutPO runs the supplier-then-items carousel. Receipts made without a purchase
 * order wait as rows of receivednopoitem while offline and are uploaded on reconnect, whereas a
 * transfer-order receipt fails without a connection.
 */
using Core.ZenLocalization;
using Server;
using System.Globalization;

namespace Core.Tests
{
    /// <summary>Jobs G1-G4: receivables, receiving transfer orders, purchase orders and receipts without a purchase order.</summary>
    public class ReceivingTests
    {
        /// <summary>
        /// Local inventory database; its receivednopoitem table holds receipts not yet uploaded, so
        /// a count of 0 means none are pending.
        /// </summary>
        const string InventoryDb = "7/zen_inventory.sqlite";

        /// <summary>Signs admin (Main Warehouse) in and opens Receiving from the home page.</summary>
        static TestApp Receiving()
        {
            var app = new TestApp();
            app.SignIn("admin", "admin123");
            app.Host.Tap(ZenStrings.Receiving);
            return app;
        }

        /// <summary>Opens a line of the receipt page and saves its quantity (and lot, expiry).</summary>
        static void SetLine(TestApp app, string sku, int quantity, string lot = null, string expiry = null)
        {
            app.Host.Tap(sku);
            // On the line page #0 is the quantity box and #2 the expiry box; the expiry is typed
            // as a year-month-day string.
            app.Host.Type("#0", quantity.ToString());
            if (lot != null) app.Host.Type(ZenStrings.LotNumber, lot);
            if (expiry != null) app.Host.Type("#2", expiry);
            app.Host.Tap(ZenStrings.Save);
        }

        /// <summary>On the receive-without-PO carousel: picks the supplier, then enters items on the items page.</summary>
        static void ReceiveWithoutPO(TestApp app, params (string Sku, int Quantity)[] lines)
        {
            app.Host.Tap(ZenStrings.ReceiveWithoutPO);
            // Typing part of the supplier's name filters the list so that the supplier can be
            // tapped.
            app.Host.Type("#0", "Fresh");
            app.Host.Tap("Fresh Foods Co");
            // The swipe moves from the supplier page to the items page.
            app.Host.Swipe();
            foreach (var (sku, quantity) in lines)
            {
                // Entries for the same SKU are added to one line, so ("WIDGET-100", 3) then
                // ("WIDGET-100", 2) give a quantity of 5.
                app.Host.Type("#0", sku);
                app.Host.Type("#1", quantity.ToString());
                app.Host.Tap(ZenStrings.Save);
            }
        }

        static double Stock(TestApp app, int imasterid, int ilid)
        {
            // Summed over all rows because stock of one item at one location can be split, for
            // example by lot.
            lock (app.Store) return app.Store.stock.Where(i => i.imasterid == imasterid && i.invlocationid == ilid).Sum(i => i.stockquantity);
        }

        [Fact]
        public void G1_ReceivablesOfTheWarehouseReloadOnSync()
        {
            using var app = Receiving();
            string screen = app.Host.Screen();
            Assert.Contains("TO# 2 | North Depot | Truck", screen);
            Assert.Contains("PO-5001 | Global Parts Ltd", screen);
            Assert.Contains("PO-5002 | Fresh Foods Co", screen);
            Assert.DoesNotContain("PO-6001", screen);
            // The trailing space keeps the check from matching a longer number that starts with 1.
            Assert.DoesNotContain("TO# 1 ", screen);
            Assert.Contains("[" + ZenStrings.ReceiveWithoutPO + "]", screen);

            lock (app.Store)
            {
                // Added on the server after the list was shown, so it can appear only once a sync
                // downloads it; warehouse 2 is shown as North Depot.
                app.Store.transferorders.Add(new TransferOrder { transferorderid = 11000, originwhid = 2, destinationwhid = 1, shipvia = "Courier", shipped = true });
                app.Store.transferorderitems.Add(new TransferOrderItem { transferorderitemid = 11000, transferorderid = 11000, imasterid = 6, quantity = 3, pickedquantity = 3, shippedquantity = 3 });
            }
            app.Host.Tap(ZenStrings.SyncDatabase);
            // The sync runs asynchronously, so the test waits for the new row.
            Assert.True(app.Host.WaitUntil(() => app.Host.Screen().Contains("TO# 11000 | North Depot | Courier")), app.Host.Screen());
        }

        [Fact]
        public void G2_TransferOrderReceivedIntoTheChosenLocation()
        {
            using var app = Receiving();
            app.Host.Tap("TO# 2");
            Assert.Contains("CABLE-USB | USB cable | " + ZenStrings.Shipped + ": 10", app.Host.Screen());
            SetLine(app, "CABLE-USB", 10);
            // A-01 is location 4, where the stock of item 6 is checked below.
            app.Host.Type(ZenStrings.Location, "A-01");
            app.Host.Tap(ZenStrings.Receive);

            Assert.IsType<ReceivePage>(app.Host.CurrentPage);
            // After the receipt the page is back on the list, and the received order no longer
            // appears there.
            Assert.DoesNotContain("TO# 2", app.Host.Screen());
            Assert.Equal(10, Stock(app, 6, 4));
            lock (app.Store)
            {
                Assert.True(app.Store.transferorders.Single(t => t.transferorderid == 2).completed);
                // Receiving the full shipped quantity completes the transfer order.
                Assert.Equal(10, app.Store.transferorderitems.Single(l => l.transferorderitemid == 3).receivedquantity);
            }
        }

        [Fact]
        public void G3_PurchaseOrderReceiptWithLotAndExpiryIsUploaded()
        {
            using var app = Receiving();
            app.Host.Tap("PO-5002");
            SetLine(app, "PAINT-RED", 6, "L-77", "2027-03-31");
            app.Host.Tap(ZenStrings.Receive);

            lock (app.Store)
            {
                var line = app.Store.stock.Single(i => i.imasterid == 3 && i.lotnumber == "L-77");
                // Six units land at location 2, carrying the typed lot and the expiry parsed into
                // a date.
                Assert.Equal((6.0, 2, new DateTime(2027, 3, 31)), (line.stockquantity, line.invlocationid, line.expirydate));
                Assert.Equal(6, app.Store.purchaseorderlines.Single(l => l.polid == 5).polreceived);
            }
            // A purchase-order receipt leaves nothing in the table of receipts without a purchase
            // order.
            Assert.Equal(0, app.Scalar<int>(InventoryDb, "select count(*) from receivednopoitem"));
            // The order shows the receipt after the download that follows the upload.
            app.Host.Tap("PO-5002");
            // Reopening the order shows its received total out of the ordered amount.
            Assert.Contains("PAINT-RED | Red paint 1L | " + ZenStrings.Received + ": 6 / 10 EACH", app.Host.Screen());
        }

        [Fact]
        public void G4_ReceiptWithoutPOAddsRepeatedEntriesToOneLine()
        {
            using var app = Receiving();
            // Taken first so the check compares amounts added, not absolute stock.
            double before = Stock(app, 1, 1);
            ReceiveWithoutPO(app, ("WIDGET-100", 3), ("WIDGET-100", 2));
            // Saved with its quantity cleared, an entry adds nothing.
            app.Host.Type("#0", "WIDGET-100");
            // A cleared quantity is saved as an entry that adds nothing, so the line stays at 5.
            app.Host.Type("#1", "");
            app.Host.Tap(ZenStrings.Save);
            Assert.Contains("WIDGET-100 | Steel widget | DEFAULT | QTY: 5", app.Host.Screen());
            app.Host.Swipe();
            // Swiping back shows the supplier still chosen before the submit.
            Assert.Contains("Fresh Foods Co", app.Host.Screen());
            app.Host.Tap(ZenStrings.Submit);

            Assert.IsType<ReceivePage>(app.Host.CurrentPage);
            Assert.Equal(before + 5, Stock(app, 1, 1));
            Assert.Equal(0, app.Scalar<int>(InventoryDb, "select count(*) from receivednopoitem"));
        }

        [Fact]
        public void SerialsOfAPurchaseOrderLineAreNewUniqueAndAsManyAsReceived()
        {
            using var app = Receiving();
            app.Host.Tap("PO-5001");
            app.Host.Tap("SCANNER-X");
            app.Host.Type("#0", "2");
            // Opens the serial scanning page for the line just given a quantity of 2.
            app.Host.Tap("Scan Serial Number");
            // Return on the untouched box.
            app.ReturnOnUntouchedScanBox();
            Assert.Empty(app.Host.Ui.Errors);
            foreach (string serial in new[] { "SN-1001", "sn-9001", "SN-9001", "SN-9002", "SN-9003" })
            {
                // Trace: SN-1001 is refused as a serial that already exists; sn-9001 is accepted
                // and stored as SN-9001; SN-9001 is then refused as a duplicate, even with
                // different case; SN-9002 fills the second unit; SN-9003 is refused by the limit.
                app.Host.Type("#0", serial, submit: true);
            }
            string screen = app.Host.Screen();
            Assert.Contains("SN-9001", screen);
            Assert.Contains("SN-9002", screen);
            Assert.DoesNotContain("SN-1001", screen);
            Assert.DoesNotContain("SN-9003", screen);
            Assert.Contains(ZenStrings.SerialNumber + ": 2 of 2 Limit reached.", screen);
            app.Host.Tap(ZenStrings.Done);
            app.Host.Tap(ZenStrings.Save);

            // Fewer serials than units: the receipt is refused.
            SetLine(app, "SCANNER-X", 1);
            app.Host.Tap(ZenStrings.Receive);
            // The refusal message ends with the SKU of each line at fault.
            Assert.Contains(ZenStrings.MissingFieldsBody + "SCANNER-X", app.Host.Screen());
            app.Host.Tap(ZenStrings.Ok);
            SetLine(app, "SCANNER-X", 2);
            app.Host.Tap(ZenStrings.Receive);

            lock (app.Store)
            {
                var serials = app.Store.serials.Where(s => s.serialno.StartsWith("SN-9")).ToList();
                // The server keeps exactly the two new serials, in upper case.
                Assert.Equal(new[] { "SN-9001", "SN-9002" }, serials.Select(s => s.serialno).OrderBy(s => s));
                // Each new serial's stock row lies at location 2, where the receipt went.
                Assert.All(serials, s => Assert.Equal(2, app.Store.stock.Single(i => i.invitemid == s.invitemid).invlocationid));
            }
        }

        [Fact]
        public void SerialsShippedOnATransferOrderAreKnownAndMoveWithTheReceipt()
        {
            using var app = new TestApp();
            lock (app.Store)
            {
                // Added before sign-in, so the first download already carries the order.
                app.Store.transferorders.Add(new TransferOrder { transferorderid = 11000, originwhid = 2, destinationwhid = 1, shipped = true });
                app.Store.transferorderitems.Add(new TransferOrderItem { transferorderitemid = 11000, transferorderid = 11000, imasterid = 5, quantity = 1, pickedquantity = 1, shippedquantity = 1 });
            }
            app.SignIn("admin", "admin123");
            app.Host.Tap(ZenStrings.Receiving);
            app.Host.Tap("TO# 11000");
            app.Host.Tap("SCANNER-X");
            app.Host.Type("#0", "1");
            app.Host.Tap("Scan Serial Number");
            // SN-2001 is in stock at North Depot: known serials are what a transfer order brings.
            app.Host.Type("#0", "SN-2001", submit: true);
            Assert.Contains(ZenStrings.SerialNumber + ": 1 of 1 Limit reached.", app.Host.Screen());
            app.Host.Tap(ZenStrings.Done);
            app.Host.Tap(ZenStrings.Save);
            app.Host.Tap(ZenStrings.Receive);

            Assert.IsType<ReceivePage>(app.Host.CurrentPage);
            lock (app.Store)
            {
                var line = app.Store.stock.Single(i => i.invitemid == app.Store.serials.Single(x => x.serialno == "SN-2001").invitemid);
                // After the receipt the serial's stock row is at warehouse 1, location 2.
                Assert.Equal((1, 2), (line.whid, line.invlocationid));
            }
        }

        [Fact]
        public void OfflineReceiptIsKeptAsChangesAndUploadedOnReconnect()
        {
            using var app = Receiving();
            double before = Stock(app, 1, 1);
            // Offline from the start, so the receipt can only be queued locally.
            app.Host.SetNetwork(false);
            ReceiveWithoutPO(app, ("WIDGET-100", 4));
            app.Host.Swipe();
            app.Host.Tap(ZenStrings.Submit);

            Assert.IsType<ReceivePage>(app.Host.CurrentPage);
            // The row reads item 1, location 1, quantity 4, and an empty PO number, which coalesce
            // turns into the trailing colon.
            Assert.Equal("1:1:4:", app.Scalar<string>(InventoryDb, "select imasterid || ':' || invlocationid || ':' || deliveredquantity || ':' || coalesce(ponumber, '') from receivednopoitem"));
            // The server has not received anything yet.
            Assert.Equal(before, Stock(app, 1, 1));

            app.Host.SetNetwork(true);
            // Uploading after reconnect runs in the background, so the test waits for the stock
            // and then for idle before checking the queue.
            Assert.True(app.Host.WaitUntil(() => Stock(app, 1, 1) == before + 4));
            app.Host.WaitIdle();
            Assert.Equal(0, app.Scalar<int>(InventoryDb, "select count(*) from receivednopoitem"));
        }

        [Fact]
        public void TransferOrderIsReceivedOnlineOnly()
        {
            using var app = Receiving();
            app.Host.Tap("TO# 2");
            SetLine(app, "CABLE-USB", 4);
            // Offline only after the line is set, so just the Receive call meets the missing
            // connection.
            app.Host.SetNetwork(false);
            app.Host.Tap(ZenStrings.Receive);

            Assert.Contains(ZenStrings.ConnectionError, app.Host.Screen());
            app.Host.Tap(ZenStrings.Ok);
            // After the error the receipt page stays open rather than returning to the list.
            Assert.IsType<ReceivePOPage>(app.Host.CurrentPage);
            // Nothing was received on the server.
            lock (app.Store) Assert.Equal(0, app.Store.transferorderitems.Single(l => l.transferorderitemid == 3).receivedquantity);
        }

        [Fact]
        public void AnEditOfALotTrackedLineReplacesItsRow()
        {
            using var app = new TestApp();
            // Red paint tracked by serial as well, on a device whose culture puts the day first.
            lock (app.Store) app.Store.items.Single(i => i.imasterid == 3).serialized = 1;
            app.SignIn("admin", "admin123");
            // The culture is changed on the UI thread; the DatePicker check below still reads the
            // same year-month-day date under a day-first culture.
            app.Host.Ui.Invoke(() => CultureInfo.CurrentCulture = new CultureInfo("en-GB"));
            app.Host.Tap(ZenStrings.Receiving);
            app.Host.Tap(ZenStrings.ReceiveWithoutPO);
            // The general page starts at the warehouse's default location.
            Assert.Contains("DEFAULT", app.Host.Screen());
            app.Host.Swipe();

            // A lot-tracked item opens its detail; editing the lot keeps one row for the line.
            app.Host.Type("#0", "PAINT-RED");
            app.Host.Type("#3", "3");
            app.Host.Type(ZenStrings.LotNumber, "L-1");
            app.Host.Type("#1", "2027-03-31");
            app.Host.Tap("Scan Serial Number");
            app.ReturnOnUntouchedScanBox();
            Assert.Empty(app.Host.Ui.Errors);
            app.Host.Tap(ZenStrings.Done);
            app.Host.Tap(ZenStrings.Save);
            app.Host.Tap("PAINT-RED");
            Assert.Contains("DatePicker: 2027-03-31", app.Host.Screen());
            app.Host.Type(ZenStrings.LotNumber, "L-2");
            app.Host.Tap(ZenStrings.Save);
            string screen = app.Host.Screen();
            Assert.Contains("PAINT-RED | Red paint 1L | DEFAULT | Lot No: L-2", screen);
            Assert.DoesNotContain("L-1", screen);
            // Splitting on "row " gives one more part than there are rows, so one row means two
            // parts.
            Assert.Equal(1, screen.Split("row ").Length - 1);
        }
    }
}
