/*
 * Drives the warehouse transfer request screens as the clerk through TestApp. Open signs in and
 * opens the request list, and the helpers tap through the request, edit, quantity and cancel
 * dialogs by label and by position. Results are read from the server's store under its lock
 * (Order, OrderCount) and from the local base database, where Saved counts new requests and edits
 * that are waiting to be sent. The offline tests turn the network off or point
 * RestManager.ServiceUrl at an unreachable port, then restore it and check that the store changed
 * and that the local queue emptied. Rows can appear after a background load, so row checks go
 * through Shows, which polls the screen.
 */
using Core.Elements;
using Core.Rest;
using Core.ZenLocalization;

namespace Core.Tests
{
    /// <summary>
    /// Jobs F1-F4: warehouse transfer requests, signed in as clerk (North Depot, which receives
    /// transfer orders 1 and 3 from Main Warehouse; BOLT-M8 is 40 under its par there).
    /// </summary>
    public class TransferRequestTests
    {
        const string BaseDb = "offlinestorage/zen_base.sqlite";

        /// <summary>
        /// Every test starts from the request list, and the page check fails early if the menu row
        /// did not open it.
        /// </summary>
        static TestApp Open()
        {
            var app = new TestApp();
            app.SignIn("clerk", "clerk123");
            app.Host.Tap("Request Warehouse Transfer");
            Assert.IsType<TransferOrderRequestPage>(app.Host.CurrentPage);
            return app;
        }

        /// <summary>
        /// The message argument is evaluated after WaitUntil returns, so a failure prints the
        /// screen as it was when the wait timed out.
        /// </summary>
        static void Shows(TestApp app, string text) => Assert.True(app.Host.WaitUntil(() => app.Host.Screen().Contains(text), 10000), app.Host.Screen());

        /// <summary>The popup of Request Transfer with Main Warehouse as origin, then the detail page.</summary>
        static void StartRequest(TestApp app, bool auto)
        {
            app.Host.Tap(ZenStrings.RequestTransfer);
            // The popup starts in automatic mode, which fills lines from items under par; tapping
            // Manually gives an empty line list instead.
            if (!auto)
            {
                app.Host.Tap(ZenStrings.Manually);
            }
            // Typing part of the name filters the origin list so that the Main Warehouse row can
            // be tapped.
            app.Host.Type("#2", "Main");
            app.Host.Tap("Main Warehouse");
            app.Host.Tap(ZenStrings.Submit);
        }

        /// <summary>The nth row's Edit with a new required-by date, then the detail page.</summary>
        static void StartEdit(TestApp app, int nth, string date)
        {
            // nth counts EDIT buttons from 0 in screen order. In the seeded list, 0 is order 1 and
            // 1 is order 3, and a request saved offline comes next at 2.
            app.Host.Tap("EDIT", nth);
            app.Host.Type("#0", date);
            app.Host.Tap(ZenStrings.Submit);
        }

        /// <summary>Waits for the line's row, which a background load may still be adding, and sets its quantity.</summary>
        static void SetQuantity(TestApp app, string sku, int quantity)
        {
            // The row label is "SKU | Request", and tapping before it exists would miss the line.
            Shows(app, sku + " | " + ZenStrings.Request);
            app.Host.Tap(sku);
            app.Host.Type("#0", quantity.ToString());
            app.Host.Tap(ZenStrings.Save);
        }

        static void Cancel(TestApp app, int nth)
        {
            // Yes confirms the cancel; F4 checks that No leaves the order as it was.
            app.Host.Tap("CANCEL", nth);
            app.Host.Tap(ZenStrings.Yes);
        }

        /// <summary>The server's transfer order: "origin>destination SKU:quantity,..." and its required-by date.</summary>
        static (string lines, DateTime requiredBy, bool cancelled) Order(TestApp app, int id)
        {
            // The store is shared with the server's request threads, so it is read under its lock.
            lock (app.Store)
            {
                var s = app.Store;
                var t = s.transferorders.First(o => o.transferorderid == id);
                // Each line's SKU is looked up in the store's items. A line whose item was removed
                // gives an empty SKU instead of throwing. Order 1 after F3, for example, reads
                // "1>2 WIDGET-100:25,PAINT-RED:0,BOLT-M8:6".
                var lines = s.transferorderitems.Where(l => l.transferorderid == id).Select(l => s.items.FirstOrDefault(i => i.imasterid == l.imasterid)?.imastersku + ":" + l.quantity);
                return ($"{t.originwhid}>{t.destinationwhid} {string.Join(",", lines)}", t.requiredby, t.cancelled);
            }
        }

        static int OrderCount(TestApp app)
        {
            lock (app.Store)
            {
                return app.Store.transferorders.Count;
            }
        }

        /// <summary>
        /// The sum counts new requests plus edit and cancel markers stored locally; 0 means nothing
        /// is waiting to be sent.
        /// </summary>
        static int Saved(TestApp app) => app.Scalar<int>(BaseDb, "select (select count(*) from offlinetransferorderrequest) + (select count(*) from editedofflinetransferorderrequest)");

        [Fact]
        public void F1_ListShowsOpenTransferOrdersToTheUsersWarehouse()
        {
            using var app = Open();

            string screen = app.Host.Screen();
            // "| 1 |" matches the id column of order 1's row.
            Assert.Contains("| 1 |", screen);
            Assert.Contains("| 3 |", screen);
            // Order 2 goes to Main Warehouse.
            Assert.DoesNotContain("| 2 |", screen);
            Assert.Contains("[" + ZenStrings.RequestTransfer + "]", screen);
        }

        [Fact]
        public void F2_AutoRequestOfItemsUnderParCreatesATransferOrder()
        {
            using var app = Open();

            // No origin chosen: the popup stays.
            app.Host.Tap(ZenStrings.RequestTransfer);
            // Submitting with no origin chosen leaves the popup open, and Cancel closes it before
            // the real request.
            app.Host.Tap(ZenStrings.Submit);
            Assert.IsType<PopupElement>(app.Host.CurrentPage);
            app.Host.Tap(ZenStrings.Cancel);

            StartRequest(app, auto: true);
            // Only BOLT-M8 is under par (WIDGET-100 has 80 of 30), for par - stock.
            Shows(app, "BOLT-M8 | Request | M8 bolt | 40");
            Assert.DoesNotContain("WIDGET-100", app.Host.Screen());
            SetQuantity(app, "BOLT-M8", 35);
            Shows(app, "BOLT-M8 | Request | M8 bolt | 35");
            // A scanned item left at 0 is not requested.
            app.Host.Type("#0", "IM+3", submit: true);
            Shows(app, "PAINT-RED");
            // The scanned PAINT-RED line stays at 0, so the server order below holds only BOLT-M8.
            app.Host.Tap(ZenStrings.Submit);

            Assert.IsType<TransferOrderRequestPage>(app.Host.CurrentPage);
            // The seed has orders 1 to 3, so the new one is 4, from warehouse 1 to warehouse 2.
            // With no date given, required-by is today.
            Assert.Equal("1>2 BOLT-M8:35", Order(app, 4).lines);
            Assert.Equal(DateTime.Today, Order(app, 4).requiredBy);
            Assert.Contains("| 4 |", app.Host.Screen());
            Assert.Equal(0, Saved(app));
        }

        [Fact]
        public void F3_EditOfATransferOrderChangesDateQuantitiesAndAddsLines()
        {
            using var app = Open();

            // Row 0 is order 1.
            StartEdit(app, 0, "2026-12-20");
            Shows(app, "WIDGET-100");
            SetQuantity(app, "WIDGET-100", 25);
            // A cleared quantity is 0.
            app.Host.Tap("PAINT-RED");
            app.Host.Type("#0", "");
            app.Host.Tap(ZenStrings.Save);
            // Entering a SKU in the scan box adds a line that the order did not have.
            app.Host.Type("#0", "BOLT-M8", submit: true);
            SetQuantity(app, "BOLT-M8", 6);
            app.Host.Tap(ZenStrings.Submit);

            Assert.IsType<TransferOrderRequestPage>(app.Host.CurrentPage);
            Assert.Equal(("1>2 WIDGET-100:25,PAINT-RED:0,BOLT-M8:6", new DateTime(2026, 12, 20), false), Order(app, 1));
            // After the submit, the local receive table lists three lines for order 1, matching
            // the edited server order.
            Assert.Equal(3, app.Scalar<int>(BaseDb, "select count(*) from transferorderitemreceiveoffline where TransferOrderId = 1"));
        }

        [Fact]
        public void F4_CancelOfATransferOrderAfterConfirmation()
        {
            using var app = Open();

            // No is tapped first, so the order must stay open.
            app.Host.Tap("CANCEL");
            app.Host.Tap(ZenStrings.No);
            Assert.False(Order(app, 1).cancelled);

            Cancel(app, 0);

            Assert.True(Order(app, 1).cancelled);
            lock (app.Store)
            {
                // cancelledby holds the clerk's user id, 3.
                Assert.Equal(3, app.Store.transferorders.First(o => o.transferorderid == 1).cancelledby);
            }
            Assert.DoesNotContain("| 1 |", app.Host.Screen());
        }

        [Fact]
        public void OfflineRequestEditAndCancelAreSavedAndReplayedOnReconnect()
        {
            using var app = Open();
            app.Host.SetNetwork(false);

            // A manual request saved offline, then edited: it is rewritten locally.
            StartRequest(app, auto: false);
            app.Host.Type("#0", "CABLE-USB", submit: true);
            SetQuantity(app, "CABLE-USB", 7);
            app.Host.Tap(ZenStrings.Submit);
            // A request saved offline has no server id yet, so its row shows "--" in the id
            // column.
            Shows(app, "| -- |");
            StartEdit(app, 2, "2026-12-24");
            SetQuantity(app, "CABLE-USB", 9);
            app.Host.Tap(ZenStrings.Submit);
            // The edit rewrote the saved item in place, so there is still one item row and it now
            // holds 9.
            Assert.Equal(9, app.Scalar<int>(BaseDb, "select requestCount from offlinetransferorderrequestitems"));

            // Order 3 edited, then cancelled: only its first marker is kept.
            StartEdit(app, 1, "2026-12-24");
            SetQuantity(app, "BOLT-M8", 33);
            app.Host.Tap(ZenStrings.Submit);
            Cancel(app, 1);
            Assert.DoesNotContain("| 3 |", app.Host.Screen());
            // One saved request and one marker for order 3 remain: the cancel kept the edit's
            // marker. The server still has its three seeded orders.
            Assert.Equal(2, Saved(app));
            Assert.Equal(3, OrderCount(app));

            // Reconnecting replays the saved work: the request becomes order 4 with the edited
            // date and quantity, and order 3 is cancelled.
            app.Host.SetNetwork(true);

            Assert.Equal(("1>2 CABLE-USB:9", new DateTime(2026, 12, 24), false), Order(app, 4));
            Assert.True(Order(app, 3).cancelled);
            Assert.Equal(0, Saved(app));
            Shows(app, "| 4 |");
        }

        [Fact]
        public void ManualSyncSendsAnEditSavedWhileTheServerWasUnreachable()
        {
            using var app = Open();
            // Port 1 has no listener, so the submit fails to reach the server and the edit is
            // saved locally.
            RestManager.ServiceUrl = "http://127.0.0.1:1";

            StartEdit(app, 1, "2026-12-24");
            SetQuantity(app, "BOLT-M8", 33);
            app.Host.Tap(ZenStrings.Submit);
            Assert.Equal(1, Saved(app));

            RestManager.ServiceUrl = app.Url;
            // The sync button sends the saved edit without any change in network state.
            app.Host.Tap(ZenStrings.SyncDatabase);

            Assert.Equal(("1>2 BOLT-M8:33", new DateTime(2026, 12, 24), false), Order(app, 3));
            Assert.Equal(0, Saved(app));
        }

        [Fact]
        public void RefusalsAreReportedOnlineAndAfterReplay()
        {
            using var app = Open();

            // Online: an item the server no longer has.
            lock (app.Store)
            {
                // Removing item 3 makes the server refuse the PAINT-RED request made next.
                app.Store.items.RemoveAll(i => i.imasterid == 3);
            }
            StartRequest(app, auto: false);
            app.Host.Type("#0", "PAINT-RED", submit: true);
            SetQuantity(app, "PAINT-RED", 2);
            app.Host.Tap(ZenStrings.Submit);
            Shows(app, "Item not found");
            app.Host.Tap(ZenStrings.Ok);
            // An online refusal is only reported: no order is created and nothing is queued.
            Assert.Equal(3, OrderCount(app));
            Assert.Equal(0, Saved(app));

            // Replayed: a cancel of an order shipped meanwhile; the marker goes.
            app.Host.SetNetwork(false);
            Cancel(app, 0);
            lock (app.Store)
            {
                // The order is marked shipped after the offline cancel was saved, so the replay
                // meets a changed order.
                app.Store.transferorders.First(o => o.transferorderid == 1).shipped = true;
            }
            app.Host.SetNetwork(true);

            Shows(app, "Transfer order 1 is already shipped");
            Assert.False(Order(app, 1).cancelled);
            // The refused cancel is reported, and its marker is dropped instead of being kept for
            // another try.
            Assert.Equal(0, Saved(app));
        }
    }
}
