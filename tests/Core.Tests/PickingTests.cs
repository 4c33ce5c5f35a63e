/*
 * Drives the customer-order picking screens through a TestApp: each test signs in as admin, opens
 * the pick list, taps and types on the hosted UI, then checks the rendered screen text, the
 * server's in-memory store (read and edited only under its lock) and the device's SQLite files.
 * Edits to the store in the middle of a test play the part of other devices acting meanwhile. Rows
 * turns the screen dump into the list's order ids, and Stop opens an order that should be refused
 * and returns the alert's text. Offline cases point RestManager.ServiceUrl at an address where
 * nothing answers, then restore it and toggle the host network so queued claims and picks are
 * replayed.
 */
using CommunityToolkit.Mvvm.Messaging;
using Core.Elements;
using Core.Helpers;
using Core.Rest;
using Core.Views;
using Core.ZenLocalization;

namespace Core.Tests
{
    /// <summary>Jobs E1-E4: the pick list, opening (and claiming) an order, picking, unclaiming.</summary>
    public class PickingTests
    {
        /// <summary>
        /// Relative path of the device's base database, where offline claims and picks wait for
        /// upload.
        /// </summary>
        const string BaseDb = "offlinestorage/zen_base.sqlite";
        /// <summary>
        /// Row labels of transfer orders, id then date, as the pick list renders them.
        /// </summary>
        const string TO1 = "1 | 04/05/2025", TO3 = "3 | 04/07/2025";

        static TestApp OpenPicking()
        {
            var app = new TestApp();
            app.SignIn("admin", "admin123");
            app.Host.Tap("Customer Orders Picking");
            // The list fills in asynchronously, so this waits for a known order; on failure the
            // screen dump becomes the assertion message.
            Assert.True(app.Host.WaitUntil(() => Rows(app).Contains("CO-1001")), app.Host.Screen());
            return app;
        }

        /// <summary>
        /// Keeps the screen lines that start with "row " once trimmed, takes the text after the
        /// first ": " and then the part before the first " | ", and joins those with commas; for
        /// example, "  row 2: CO-1001 | x" gives "CO-1001".
        /// </summary>
        static string Rows(TestApp app) => string.Join(",", app.Host.Screen().Split('\n').Where(l => l.TrimStart().StartsWith("row ")).Select(l => l.Split(": ", 2)[1].Split(" | ")[0]));

        /// <summary>The message a stop shows (a ZenAlert page), closed again.</summary>
        static string Stop(TestApp app, string row)
        {
            app.Host.Tap(row);
            // A refused order shows an alert page instead of opening the order.
            Assert.IsType<ZenAlert>(app.Host.CurrentPage);
            // Read before the alert is closed, since closing it removes the message from the
            // screen.
            string screen = app.Host.Screen();
            app.Host.Tap(ZenStrings.Ok);
            // Checking that the list is back lets the next Stop start from the same place.
            Assert.IsType<PickingPage>(app.Host.CurrentPage);
            return screen;
        }

        [Fact]
        public void E1_ListSearchAndReload()
        {
            using var app = OpenPicking();
            // Transfer orders are listed before customer orders.
            Assert.Equal("1,3,CO-1001,CO-1002,CO-1003,CO-1004", Rows(app));

            // Typing part of a number narrows the list to the matching order; clearing the box
            // afterwards restores the full list for the next step.
            app.Host.Type("Order Number", "1003");
            Assert.Equal("CO-1003", Rows(app));
            app.Host.Type("Order Number", "");

            // Reloaded on the message other screens send: transfer order 1 shipped meanwhile.
            lock (app.Store)
            {
                app.Store.transferorders.First(t => t.transferorderid == 1).shipped = true;
            }
            // Sent on the UI thread, and WaitIdle lets the reload finish before the rows are read.
            app.Host.Ui.Invoke(() => WeakReferenceMessenger.Default.Send(new MessageHelper<SimpleMessage>(new SimpleMessage("RefreshPickPage"))));
            app.Host.WaitIdle();
            Assert.Equal("3,CO-1001,CO-1002,CO-1003,CO-1004", Rows(app));

            // The server cannot be reached: the orders saved at sign-in.
            RestManager.ServiceUrl = "http://127.0.0.1:9";
            // Called directly, with no message, to reload while the server cannot be reached.
            app.Host.Ui.Invoke(() => ((PickingPage)app.Host.CurrentPage).ReloadList());
            app.Host.WaitIdle();
            // (without partial orders, the fully allocated ones)
            Assert.Equal("1,3,CO-1001,CO-1002,CO-1004", Rows(app));
        }

        [Fact]
        public void E2_OpeningAnOrderClaimsIt()
        {
            using var app = OpenPicking();
            // Opening an order records the signed-in admin, user 1, as its claimer on the server.
            app.Host.Tap("CO-1003");

            Assert.IsType<PickCOPage>(app.Host.CurrentPage);
            Assert.Contains("A-01 | BOLT-M8 | M8 bolt | Picked 0 of 60", app.Host.Screen());
            lock (app.Store)
            {
                Assert.Equal(1, app.Store.customerorders.First(o => o.customerorderid == 3).pickclaimerid);
            }
        }

        [Fact]
        public void E3_PickQuantitiesAndSerialsThenSubmit()
        {
            using var app = OpenPicking();
            app.Host.Tap("CO-1001");
            // Entries are addressed by their index in the screen dump; here #1 is WIDGET-100's
            // quantity and #2 is SCANNER-X's, as the later assertions show.
            app.Host.Type("#1", "10");
            app.Host.Type("#2", "1");
            app.Host.Tap(ZenStrings.SerialNumber);
            // The lower-case scan still matches SN-1002, as the reservation checked below shows.
            app.Host.Type("Scan Serial Number", "sn-1002", true);
            app.Host.Tap(ZenStrings.Done);
            // SN-1002 reached the server after the last download.
            app.Scalar<int>("7/zen_inventory.sqlite", "delete from serials where serialno = 'SN-1002'");
            app.Host.Tap(ZenStrings.Submit);

            string screen = app.Host.Screen();
            Assert.Contains("WIDGET-100 | Steel widget | Picked 10 of 10", screen);
            Assert.Contains("SCANNER-X | Handheld scanner | Picked 1 of 1", screen);
            lock (app.Store)
            {
                Assert.Equal(new[] { 10.0, 1.0 }, app.Store.customerorderitems.Where(l => l.customerorderid == 1).Select(l => l.pickedquantity));
                // The server takes the picked amounts off stock: 10 units from invitem 1 and 1
                // unit from invitem 7.
                Assert.Equal(30, app.Store.stock.First(i => i.invitemid == 1).stockquantity);
                Assert.Equal(2, app.Store.stock.First(i => i.invitemid == 7).stockquantity);
                Assert.Equal(1, app.Store.serials.First(x => x.serialno == "SN-1002").reservefororderid);
            }
            // Besides the upload, the pick is also kept as a row in the local inventory database.
            Assert.Equal(1, app.Scalar<int>("7/zen_inventory.sqlite", "select count(*) from pickeditem where customerorderid = 1 and pickedquantity = 10"));

            // Back on the list the order shows complete.
            app.Host.Back();
            // The screen is read and the host waits idle so the list can reload before
            // percentComplete, a static list on PickingPage, is checked.
            app.Host.Screen();
            app.Host.WaitIdle();
            Assert.Contains(PickingPage.percentComplete, p => p.OrderId == 1);
        }

        [Fact]
        public void E4_Unclaim()
        {
            using var app = OpenPicking();
            app.Host.Tap("CO-1003");
            app.Host.Tap("Unclaim");

            Assert.IsType<PickingPage>(app.Host.CurrentPage);
            lock (app.Store)
            {
                Assert.Equal(0, app.Store.customerorders.First(o => o.customerorderid == 3).pickclaimerid);
            }
        }

        [Fact]
        public void OpeningStopsWithTheirMessages()
        {
            using var app = new TestApp();
            app.SignIn("admin", "admin123");
            // Order 1 is picked in full (it stays listed until shipped).
            lock (app.Store)
            {
                // Done before the list is opened, so the list and the later opening both see order
                // 1 fully picked.
                foreach (var line in app.Store.customerorderitems.Where(l => l.customerorderid == 1))
                {
                    line.pickedquantity = line.orderedquantity;
                }
            }
            app.Host.Tap("Customer Orders Picking");

            // Each Stop names a different refusal: claimed by another user, already completed, and
            // not allocated, for a customer order and for a transfer order.
            Assert.Contains("already claimed by another user", Stop(app, "CO-1004"));
            Assert.Contains("has already been completed", Stop(app, "CO-1001"));
            Assert.Contains(ZenStrings.OrderUnallocatedBody, Stop(app, "CO-1002"));
            Assert.Contains(ZenStrings.OrderUnallocatedBody, Stop(app, TO3));

            // With partial orders, a partially allocated order whose allocation is picked (by
            // someone else since the list was shown).
            app.Host.Back();
            // Set after going back, so the reopened list and the later opening read it.
            App.Settings.enablepartialorders = 1;
            app.Host.Tap("Customer Orders Picking");
            lock (app.Store)
            {
                // Changed after the list is shown, so CO-1003 is still listed but is found picked
                // when it is opened.
                app.Store.allocations.First(a => a.allocationid == 3).pickedquantity = 60;
            }
            Assert.Contains(ZenStrings.PartialOrderCompletedMessage, Stop(app, "CO-1003"));
            lock (app.Store)
            {
                // None of the refused openings left a claim: order 5 keeps its claimer 3 and every
                // other order has none.
                Assert.All(app.Store.customerorders, o => Assert.Equal(o.customerorderid == 5 ? 3 : 0, o.pickclaimerid));
            }
        }

        [Fact]
        public void QuantitiesCappedAndSerialsCounted()
        {
            using var app = OpenPicking();
            app.Host.Tap("CO-1001");
            app.Host.Tap(ZenStrings.EnableOneToOneScanning);

            // Typed above the allocation, a scan past it: the allocation.
            app.Host.Type("#1", "50");
            // Both scans are for SCANNER-X, one by SKU and one by its other label, and the checks
            // below show its entry staying at 1.
            app.Host.Type("Scan or search items", "SCANNER-X", true);
            app.Host.Type("Scan or search items", "IM+5", true);
            string screen = app.Host.Screen();
            // The dump shows the entry's id, type, empty label and value; the 50 typed above came
            // out as 10.
            Assert.Contains("#1 ItemPickerEntry \"\": 10", screen);
            Assert.Contains("#2 ItemPickerEntry \"\": 1", screen);

            // Serials: unknown ones refused, none past the quantity; submit needs one a unit.
            app.Host.Tap(ZenStrings.SerialNumber);
            // Return on the untouched box.
            app.ReturnOnUntouchedScanBox();
            Assert.Empty(app.Host.Ui.Errors);
            app.Host.Type("Scan Serial Number", "SN-9999", true);
            Assert.Contains("Serial Number not found.", app.Host.Screen());
            app.Host.Tap(ZenStrings.Done);
            app.Host.Tap(ZenStrings.Submit);
            // Submit is refused with the count of serials each serialized line still needs.
            Assert.Contains("SCANNER-X: 0 of 1", app.Host.Screen());
            app.Host.Tap(ZenStrings.Ok);
            app.Host.Tap(ZenStrings.SerialNumber);
            app.Host.Type("Scan Serial Number", "SN-1001", true);
            app.Host.Type("Scan Serial Number", "SN-1003", true);
            // SN-1001 fills the one unit; SN-1003 is turned away with the limit message and is not
            // listed.
            Assert.Contains("Serial Number: 1 of 1 Limit reached.", app.Host.Screen());
            Assert.DoesNotContain("SN-1003", app.Host.Screen());
            lock (app.Store)
            {
                // Every submit in this test was refused, so no picked quantity reached the server.
                Assert.All(app.Store.customerorderitems, l => Assert.Equal(0, l.pickedquantity));
            }
        }

        [Fact]
        public void OfflinePickAndClaimReplayedOnReconnect()
        {
            using var app = OpenPicking();
            // Set before the order is opened, so the claim is made offline as well as the pick.
            RestManager.ServiceUrl = "http://127.0.0.1:9";
            app.Host.Tap("CO-1003");
            app.Host.Type("#1", "5");
            app.Host.Tap(ZenStrings.Submit);

            Assert.True(app.Host.Screen().Contains("BOLT-M8 | M8 bolt | Picked 5 of 60"), app.Host.Screen());
            // The claim and the pick each wait in the base database until the connection returns.
            Assert.Equal(1, app.Scalar<int>(BaseDb, "select count(*) from offlineclaims where customerorderid = 3 and userid = 1"));
            Assert.Equal(5, app.Scalar<int>(BaseDb, "select quantity from customerorderpick where customerorderid = 3"));

            RestManager.ServiceUrl = app.Url;
            // Going offline and back online triggers the replay; the URL is restored first so the
            // replay can reach the server.
            app.Host.SetNetwork(false);
            app.Host.SetNetwork(true);
            lock (app.Store)
            {
                Assert.Equal(1, app.Store.customerorders.First(o => o.customerorderid == 3).pickclaimerid);
                Assert.Equal(5, app.Store.allocations.First(a => a.allocationid == 3).pickedquantity);
                // Invitem 2 held 150 bolts, so the replayed pick of 5 leaves 145.
                Assert.Equal(145, app.Store.stock.First(i => i.invitemid == 2).stockquantity);
            }
            // Both queues are emptied once replayed.
            Assert.Equal(0, app.Scalar<int>(BaseDb, "select count(*) from offlineclaims"));
            Assert.Equal(0, app.Scalar<int>(BaseDb, "select count(*) from customerorderpick"));
        }
    }
}
