using Core.ZenLocalization;
using Server;

namespace Core.Tests
{
    /// <summary>
    /// Jobs D1-D5 (cycle counts) through the pages as admin (Main Warehouse: count 1 with A-01
    /// and A-02), then the rules they rest on: grouping and totals with the completion payload,
    /// and offline create, count and removal replayed on reconnect.
    /// </summary>
    public class CycleCountTests
    {
        /// <summary>Signs in as admin and opens Cycle Counts, once its list has loaded.</summary>
        static TestApp Open(Action<Store> setup = null)
        {
            var app = new TestApp();
            if (setup != null)
            {
                lock (app.Store)
                {
                    setup(app.Store);
                }
            }
            app.SignIn("admin", "admin123");
            app.Host.Tap("Cycle Counts");
            Assert.True(app.Host.WaitUntil(() => CycleCountPage.CycleCountList.Table.ItemsSource is List<Rest.CycleCount> { Count: > 0 }), app.Host.Screen());
            app.Host.WaitIdle();
            return app;
        }

        /// <summary>Opens a location of count 1 from the list (claiming the count).</summary>
        static void OpenLocation(TestApp app, string location)
        {
            app.Host.Tap("A-01, A-02");
            app.Host.Tap(location);
            Assert.IsType<CycleCountDetailPage>(app.Host.CurrentPage);
        }

        /// <summary>Opens a line's count, types found (and damaged), submits.</summary>
        static void Count(TestApp app, string line, int found, int damaged = 0)
        {
            app.Host.Tap(line);
            app.Host.Type("#0", found.ToString());
            app.Host.Type("#2", damaged.ToString());
            app.Host.Tap(ZenStrings.Submit);
        }

        static void Menu(TestApp app, string action)
        {
            app.Host.Tap(ZenStrings.Menu);
            app.Host.Tap(action);
        }

        static Server.CycleCount Count1(TestApp app) => app.Store.cyclecounts.First(c => c.ccid == 1);

        static double Stock(TestApp app, int ilid, int imasterid, string lot = "")
            => app.Store.stock.Where(i => i.invlocationid == ilid && i.imasterid == imasterid && i.lotnumber == lot).Sum(i => i.stockquantity);

        [Fact]
        public void D1_ListHidesCountsClaimedByOthersAndSearchesByNumber()
        {
            using var app = Open(s =>
            {
                s.cyclecounts.Add(new Server.CycleCount { ccid = 12, userid = 1, datestarted = DateTime.Today, whid = 1 });
                s.cyclecountlocations.Add(new Server.CycleCountLocation { cclid = 12, ccid = 12, invlocid = 1 });
                s.cyclecounts.Add(new Server.CycleCount { ccid = 13, userid = 1, claimerid = 2, datestarted = DateTime.Today, whid = 1 });
                s.cyclecountlocations.Add(new Server.CycleCountLocation { cclid = 13, ccid = 13, invlocid = 2 });
            });

            string screen = app.Host.Screen();
            Assert.Contains("row 0: 1 | 04/10/2025 | A-01, A-02", screen);
            Assert.Contains("row 1: 12 | ", screen);
            Assert.DoesNotContain("13 |", screen);

            app.Host.Type("Count Number", "12");
            screen = app.Host.Screen();
            Assert.Contains("row 0: 12 | ", screen);
            Assert.DoesNotContain("A-01, A-02", screen);
            // A term that every count matches lists them all again.
            app.Host.Type("Count Number", "1");
            Assert.Contains("A-01, A-02", app.Host.Screen());

            app.Host.Type("Count Number", "");
            Assert.Contains("A-01, A-02", app.Host.Screen());
        }

        [Fact]
        public void D2_CreateCountOfChosenLocation()
        {
            using var app = Open();
            app.Host.Tap(string.Format(ZenStrings.NewCycleCount, "Cycle Count"));
            app.Host.Tap("Location");
            // A-01 and A-02 are in count 1 and offer no button.
            Assert.DoesNotContain("A-01 | +", app.Host.Screen());
            // Save with nothing chosen keeps the page, and Save works once a location is chosen.
            app.Host.Tap(ZenStrings.Save);
            Assert.IsType<CreateNewCycleCountPage>(app.Host.CurrentPage);
            app.Host.Type(ZenStrings.ScanOrSearchLocation, "RECEIVING");
            app.Host.Tap("+");
            app.Host.Tap(ZenStrings.Save);

            Assert.IsType<CycleCountPage>(app.Host.CurrentPage);
            Assert.Contains("| RECEIVING", app.Host.Screen());
            lock (app.Store)
            {
                var created = app.Store.cyclecounts.Single(c => c.ccid > 2);
                Assert.Equal(new[] { 2 }, app.Store.cyclecountlocations.Where(l => l.ccid == created.ccid).Select(l => l.invlocid));
                Assert.Equal((1, 1, 0), (created.whid, created.userid, created.claimerid));
            }
        }

        [Fact]
        public void D3_OpeningClaimsTheCountAndUnclaimReleasesIt()
        {
            using var app = Open();
            app.Host.Tap("A-01, A-02");

            Assert.IsType<CycleCountLocationsPage>(app.Host.CurrentPage);
            string screen = app.Host.Screen();
            Assert.Contains("row 0: A-01", screen);
            Assert.Contains("row 1: A-02", screen);
            lock (app.Store)
            {
                Assert.Equal(1, Count1(app).claimerid);
            }

            app.Host.Tap(ZenStrings.Unclaim);
            Assert.IsType<CycleCountPage>(app.Host.CurrentPage);
            lock (app.Store)
            {
                Assert.Equal(0, Count1(app).claimerid);
            }
        }

        [Fact]
        public void D4_CountLocationAndComplete()
        {
            using var app = Open();
            OpenLocation(app, "A-01");
            Count(app, "WIDGET-100", 38, 1);
            Assert.Contains("WIDGET-100 | Steel widget | QTY: 40 | Found: 38 | Damaged: 1", app.Host.Screen());

            app.Host.Tap(ZenStrings.CompleteLocation);
            // BOLT-M8, MILK-1L and the serials were not counted.
            app.Host.Tap(ZenStrings.Ok);

            Assert.IsType<CycleCountLocationsPage>(app.Host.CurrentPage);
            Assert.DoesNotContain("A-01", app.Host.Screen());
            lock (app.Store)
            {
                Assert.True(app.Store.cyclecountlocations.First(l => l.cclid == 1).completed);
                Assert.Equal(37, Stock(app, 4, 1));
                Assert.Equal(0, Stock(app, 4, 2));
                Assert.Equal(0, Stock(app, 4, 5));
                Assert.DoesNotContain(app.Store.serials, x => x.serialno == "SN-1001");
            }
        }

        [Fact]
        public void D5_RemoveLastLocationWithNotifyEmail()
        {
            using var app = Open(s => s.cyclecountlocations.RemoveAll(l => l.cclid == 1));
            app.Host.Tap("A-02");
            app.Host.Tap("A-02");
            Menu(app, ZenStrings.RemoveLocation);
            app.Host.Type("Add Notification Email", "boss@acme.test");
            app.Host.Tap(ZenStrings.Yes);

            // The count has no location left: back to the list, which no longer shows it.
            Assert.IsType<CycleCountPage>(app.Host.CurrentPage);
            Assert.DoesNotContain("A-02", app.Host.Screen());
            lock (app.Store)
            {
                Assert.True(Count1(app).completed);
                Assert.Equal("boss@acme.test", Count1(app).notifyemail);
                Assert.DoesNotContain(app.Store.cyclecountlocations, l => l.cclid == 2);
                Assert.Equal(50, Stock(app, 5, 2));
            }
        }

        /// <summary>
        /// A scan that matches an expected line (item, lot, expiry) is counted into it; adding
        /// another line does not sum the totals again, and the payload carries each line once.
        /// </summary>
        [Fact]
        public void ScannedLotJoinsItsExpectedLineAndTotalsStay()
        {
            using var app = Open();
            OpenLocation(app, "A-02");
            app.Host.Type(ZenStrings.ScanOrSearchItems, "IM+3");
            app.Host.Type(string.Format(ZenStrings.EnterOrScan, "Lot #"), "L-2024-01");
            app.Host.Type("#5", "2027-06-30");
            app.Host.Type("#0", "11");
            app.Host.Type("#2", "1");
            app.Host.Tap(ZenStrings.Submit);
            // An item added from the menu, picked a second time: the shown box keeps its drop-down.
            Menu(app, ZenStrings.AddUnexpectedItem);
            app.Host.Type(ZenStrings.ScanOrSearchItems, "BOLT-M8");
            app.Host.Type(ZenStrings.ScanOrSearchItems, "WIDGET-100");
            Assert.DoesNotContain("row 0: BOLT-M8", app.Host.Screen());
            app.Host.Tap(ZenStrings.Submit);

            string screen = app.Host.Screen();
            Assert.Contains("Lot No: L-2024-01 | Expires: 06/30/2027 | QTY: 12 | Found: 11 | Damaged: 1", screen);
            Assert.Contains("WIDGET-100 | Steel widget | QTY: 0 | Found: 1", screen);

            // BOLT-M8 by its label, typed key by key: "IM" filters the list first, yet its own line opens.
            app.Host.Type(ZenStrings.ScanOrSearchItems, "IM");
            app.Host.Type(ZenStrings.ScanOrSearchItems, "IM+2");
            app.Host.Tap(ZenStrings.Submit);
            Count(app, "L-2024-02", 8);
            app.Host.Tap(ZenStrings.CompleteLocation);
            // Every expected line is counted: the last confirm (no e-mail: A-01 is still open).
            Assert.Contains("Finalize", app.Host.Screen());
            app.Host.Tap("Finalize");

            lock (app.Store)
            {
                Assert.Equal(10, Stock(app, 5, 3, "L-2024-01"));
                Assert.Equal(8, Stock(app, 5, 3, "L-2024-02"));
                Assert.Equal(50, Stock(app, 5, 2));
                Assert.Equal(1, Stock(app, 5, 1));
            }
        }

        /// <summary>
        /// Offline, a count made of a chosen location is saved and created on reconnect; a
        /// location completed and the last one removed by its red X (with the e-mail) are queued
        /// and sent, and the claim made offline reaches the server.
        /// </summary>
        [Fact]
        public void OfflineCreateCountAndRemovalAreReplayed()
        {
            using var app = Open(s =>
            {
                s.locations.Add(new Server.InvLocation { ilid = 20, ilname = "C-01", ildescription = "Cage", warehouseid = 1, lft = 13, rgt = 14 });
                s.stock.Add(new InvItem { invitemid = 20, whid = 1, imasterid = 2, invlocationid = 20, deliveredquantity = 30, stockquantity = 30, putaway = 1, accepted = 1, lotnumber = "" });
            });
            app.Host.SetNetwork(false);

            app.Host.Tap(string.Format(ZenStrings.NewCycleCount, "Cycle Count"));
            app.Host.Tap("Location");
            app.Host.Type(ZenStrings.ScanOrSearchLocation, "C-01");
            app.Host.Tap("+");
            app.Host.Tap(ZenStrings.Save);
            Assert.Contains("| C-01", app.Host.Screen());
            Assert.Equal(1, app.Scalar<int>("offlinestorage/zen_base.sqlite", "select count(*) from offlinecyclecount where MadeOffline = 1"));

            OpenLocation(app, "A-01");
            Count(app, "WIDGET-100", 33);
            app.Host.Tap(ZenStrings.CompleteLocation);
            app.Host.Tap(ZenStrings.Ok);
            app.Host.Tap("A-02");
            Menu(app, "redx.png");
            app.Host.Type("Add Notification Email", "boss@acme.test");
            app.Host.Tap(ZenStrings.Yes);
            // Nothing is left to count in count 1: it leaves the list.
            Assert.IsType<CycleCountPage>(app.Host.CurrentPage);
            Assert.DoesNotContain("04/10/2025", app.Host.Screen());
            lock (app.Store)
            {
                Assert.False(Count1(app).completed);
                Assert.Equal(2, app.Store.cyclecounts.Count);
            }

            app.Host.SetNetwork(true);
            Assert.True(app.Host.WaitUntil(() => { lock (app.Store) return app.Store.cyclecounts.Count == 3 && Count1(app).completed; }), app.Host.Screen());
            app.Host.WaitIdle();
            lock (app.Store)
            {
                var created = app.Store.cyclecounts.Single(c => c.ccid > 2);
                Assert.Equal(new[] { 20 }, app.Store.cyclecountlocations.Where(l => l.ccid == created.ccid).Select(l => l.invlocid));
                Assert.Equal(33, Stock(app, 4, 1));
                Assert.DoesNotContain(app.Store.cyclecountlocations, l => l.cclid == 2);
                Assert.Equal("boss@acme.test", Count1(app).notifyemail);
                Assert.Equal(1, Count1(app).claimerid);
            }
            Assert.Equal(0, app.Scalar<int>("offlinestorage/zen_base.sqlite", "select count(*) from offlineclaims") + app.Scalar<int>("offlinestorage/zen_base.sqlite", "select count(*) from OfflineRemovedCycleCountLocation"));
        }
    }
}
