/*
 * Drives the app shell end to end through TestApp: each test gets a fresh server and app on a new
 * data folder, works the login page by typing into and tapping labelled controls, then checks the
 * screen text, the app's static session fields, the server's store and the SQLite files written
 * under the data folder. The sign-in tests cover an online download, offline reuse of an earlier
 * download, an SSO error, a wrong password and going offline with no local data. The other tests
 * cover the server address dialog and the home menu. The tests share process-wide statics, so they
 * rely on TestApp.Start clearing them and on test parallelization being turned off for the
 * assembly.
 */
using Core.Rest;
using Core.ZenLocalization;

namespace Core.Tests
{
    /// <summary>Jobs A1-A6: start, sign-in (online, offline, SSO), server address, home page.</summary>
    public class ShellTests
    {
        /// <summary>
        /// Path relative to TestApp.DataDir, which Scalar combines with it; this file holds the
        /// DeviceSettings row and the offline tables checked below.
        /// </summary>
        const string BaseDb = "offlinestorage/zen_base.sqlite";

        /// <summary>
        /// Matches the label wrapped in brackets rather than the bare label, so other screen text
        /// that only contains the same words does not count as the SSO button.
        /// </summary>
        static bool SSOShown(TestApp app) => app.Host.Screen().Contains("[" + ZenStrings.SignInWithSSO + "]");

        [Fact]
        public void A1_StartShowsLoginWithSSOOfferedByServer()
        {
            using var app = new TestApp();

            Assert.IsType<LoginPage>(app.Host.CurrentPage);
            // Start writes the server address into the settings row, so reading it back shows that
            // the address was kept before anyone signed in.
            Assert.Equal(app.Url, app.Scalar<string>(BaseDb, "select webserviceurl from DeviceSettings where devicesettinsid = 1"));
            // The seed has an SSO tenant for the subdomain "127".
            Assert.True(SSOShown(app), app.Host.Screen());
        }

        [Fact]
        public void A2_SignInOnlineDownloadsDatabasesAndOpensHome()
        {
            using var app = new TestApp();
            app.SignIn("clerk", "clerk123");

            // The screen is captured once so that later assertions can print it as their failure
            // message.
            string screen = app.Host.Screen();
            Assert.True(app.Host.Ui.Invoke(() => ((NavigationPage)app.Host.Window.Page).RootPage is HomePage), screen);
            Assert.Contains("North Depot", screen);
            Assert.Contains("Cycle Counts", screen);
            // Picking is absent because the clerk's seeded rights (STOCK, RECEIVE, TRANSFER,
            // VIEWINV) lack PICK, and the home menu hides that row.
            Assert.DoesNotContain("Picking", screen);
            Assert.Equal("sk-clerk-c4d615", App.LoggedInUser.securekey);
            Assert.Equal("mt-clerk-e3a2b7", App.LoggedInUser.mobiletoken);
            // Company 7 is the one that was signed into, and the next line expects the downloaded
            // databases in a folder named after that id.
            Assert.Equal(7, app.Scalar<int>(BaseDb, "select lastcompanyid from DeviceSettings"));
            Assert.All(new[] { "zen_core", "zen_inventory", "zen_reference" }, db => Assert.True(File.Exists(Path.Combine(app.DataDir, "7", db + ".sqlite"))));
            // The server updates its store on its own request threads, so reads take the same
            // lock, as the Store property asks.
            lock (app.Store)
            {
                // A session value of 3 shows that the server recorded a session for the clerk,
                // whose user id is 3 (the same id F4 expects in cancelledby).
                Assert.Contains(3, app.Store.sessions.Values);
            }

            // The offline tables. Orders left to pick in every warehouse, each filed under its
            // own (transfer orders under their origin, numbered by id), with allocation lines and
            // free serials.
            string List(string sql) => app.Scalar<string>(BaseDb, $"select group_concat(v, ',') from ({sql} order by 1)");
            // List orders the rows by their single column and joins them with commas, so the check
            // does not depend on insertion order. For example, rows 3 and 1 give "1,3", and digits
            // sort ahead of the "CO-" numbers.
            Assert.Equal("CO-2001", List("select OrderNumber v from offlineorder where CompanyId = 7 and WhId = 2"));
            Assert.Equal("1,3,CO-1001,CO-1002,CO-1003,CO-1004", List("select OrderNumber v from offlineorder where CompanyId = 7 and WhId = 1"));
            Assert.Equal("1,2,4,5,6", List("select CustomerOrderItemId v from offlinecustomerorderitem"));
            Assert.Equal("1,2", List("select TransferOrderItemId v from offlinetransferorderitem"));
            Assert.Equal("SN-1001,SN-1002,SN-1003", List("select SerialNumber v from offlineserial where CustomerOrderId = 1 and ItemMasterId = 5 and LocationId = 4"));
            // North Depot's open cycle count with its location's stock lines (a line per serial).
            Assert.Equal("2", List("select CycleCountId v from offlinecyclecount where CompanyId = 7 and WarehouseId = 2"));
            Assert.Equal(1, app.Scalar<int>(BaseDb, "select count(*) from offlinecyclecount"));
            Assert.Equal("B-01", List("select LocationName v from offlinecyclecountlocation where CycleCountId = 2"));
            // The cast turns the stored Expected value into a whole number, so 80 prints as "80".
            // SCANNER-X appears twice because each serial gets its own line.
            Assert.Equal("CABLE-USB:25,SCANNER-X:1,SCANNER-X:1,WIDGET-100:80", List("select SKU || ':' || cast(Expected as int) v from offlineitemmaster"));
            // Open transfer orders of every warehouse to receive; North Depot receives 1 and 3.
            Assert.Equal("1,3", List("select TransferOrderId v from transferorderreceiveoffline where CompanyId = 7 and DestinationWarehouseId = 2"));
            Assert.Equal("2", List("select TransferOrderId v from transferorderreceiveoffline where DestinationWarehouseId = 1"));
            // The join collects the item lines of every receive order bound for warehouse 2
            // (orders 1 and 3) into one sorted list.
            Assert.Equal("BOLT-M8:30,PAINT-RED:5,WIDGET-100:20", List("select i.Sku || ':' || cast(i.Quantity as int) v from transferorderitemreceiveoffline i join transferorderreceiveoffline r on r.OfflineTransferOrderReceiveId = i.OfflineTransferOrderReceiveId where r.DestinationWarehouseId = 2"));
        }

        [Fact]
        public void A3_SignInOfflineAgainstEarlierDownload()
        {
            using var app = new TestApp();
            app.SignIn("admin", "admin123");
            // Restarting on the same data folder clears the statics and connections as a new
            // process would, while keeping the databases the first sign-in downloaded.
            app.Start(app.Url);
            app.Host.SetNetwork(false);
            app.SignIn("admin", "admin123");

            Assert.IsType<HomePage>(app.Host.CurrentPage);
            Assert.Contains("Main Warehouse", app.Host.Screen());
            // A null session shows that the second sign-in was checked against the local copy and
            // never reached the server.
            Assert.Null(App.restfulSession);
            Assert.Equal("sk-admin-7f3a9c", App.LoggedInUser.securekey);
        }

        [Fact]
        public void A4_SSOShowsTheSignInServiceAnswer()
        {
            using var app = new TestApp();
            // Tapping SSO with no user name still runs the SSO login, and the seeded tenant's
            // sign-in service returns an error result.
            app.Host.Tap(ZenStrings.SignInWithSSO);

            Assert.True(App.auth0LoginResult.IsError);
            Assert.Contains(App.auth0LoginResult.Error, app.Host.Screen());
            // The error text names the tenant's SSO domain, which shows that the address came from
            // the server's SSO answer for this subdomain.
            Assert.Contains("acme-sso.example", App.auth0LoginResult.Error);
            Assert.IsType<LoginPage>(app.Host.CurrentPage);
            Assert.Null(App.LoggedInUser);
        }

        [Fact]
        public void A5_ServerDialogChangesAddressAndRechecksSSO()
        {
            using var app = new TestApp();
            var host = app.Host;
            // The same server under a subdomain that has no SSO tenant.
            string other = app.Url.Replace("127.0.0.1", "localhost");

            host.Type(ZenStrings.UserName, "admin");
            host.Type(ZenStrings.Password, "admin123");
            host.Tap(ZenStrings.Server);
            Assert.Contains(app.Url, host.Screen());
            host.Type("#0", other);
            host.Tap(ZenStrings.Save);
            // Saving the dialog rechecks SSO for the new address, and the button disappears. The
            // address is then checked both in RestManager and in the settings row.
            Assert.False(SSOShown(app));
            Assert.Equal(other, RestManager.ServiceUrl);
            Assert.Equal(other, app.Scalar<string>(BaseDb, "select webserviceurl from DeviceSettings"));

            // With the user name cleared, the dialog offers a hosted-domain form, so a bare name
            // such as "acme" is expanded to a full https address when saved.
            host.Type(ZenStrings.UserName, "");
            host.Tap(ZenStrings.Server);
            Assert.Contains(".pelviria.com", host.Screen());
            // With the network off, the save can only store the address; the page stays on login,
            // as the check after the save shows.
            host.SetNetwork(false);
            host.Type("#0", "acme");
            host.Tap(ZenStrings.Save);
            Assert.Equal("https://acme.pelviria.com", app.Scalar<string>(BaseDb, "select webserviceurl from DeviceSettings"));
            Assert.IsType<LoginPage>(host.CurrentPage);

            // An empty entry keeps the address; one typed without a scheme is saved and shown again.
            host.Tap(ZenStrings.Server);
            host.Type("#0", "");
            host.Tap(ZenStrings.Save);
            // The empty save left the stored address unchanged.
            Assert.Equal("https://acme.pelviria.com", app.Scalar<string>(BaseDb, "select webserviceurl from DeviceSettings"));
            host.Type(ZenStrings.UserName, "admin");
            host.Tap(ZenStrings.Server);
            host.Type("#0", "acme.example.com");
            host.Tap(ZenStrings.Save);
            host.Tap(ZenStrings.Server);
            Assert.Contains("acme.example.com", host.Screen());
            // No UI errors may have been raised at any point in the dialog sequence.
            Assert.Empty(host.Ui.Errors);
        }

        [Fact]
        public void A6_HomeMenuOpensEachAreaAndResetsInventoryList()
        {
            using var app = new TestApp();
            app.SignIn("admin", "admin123");
            var resetFrom = new List<Type>();
            // Records which page is on top each time HomePage sends "Reset", so the final check
            // can see when the message goes out.
            MessagingCenter.Subscribe<HomePage>(this, "Reset", _ => resetFrom.Add(app.Host.CurrentPage.GetType()));

            // Inventory is listed twice so that the reset is tested on a second visit as well as
            // the first.
            var areas = new (string Row, Type Page)[]
            {
                ("Inventory", typeof(InventoryList)), ("Move Inventory", typeof(MoveInventoryPage)), ("Cycle Counts", typeof(CycleCountPage)),
                ("Picking", typeof(PickingPage)), ("Receiving", typeof(ReceivePage)), ("Request Warehouse Transfer", typeof(TransferOrderRequestPage)),
                ("Inventory", typeof(InventoryList)),
            };
            foreach (var (row, page) in areas)
            {
                app.Host.Tap(row);
                Assert.IsType(page, app.Host.CurrentPage);
                app.Host.Back();
                Assert.IsType<HomePage>(app.Host.CurrentPage);
            }
            // Unsubscribing before the final check keeps the process-wide MessagingCenter from
            // calling this handler in later tests.
            MessagingCenter.Unsubscribe<HomePage>(this, "Reset");
            // Two entries match the two Inventory taps, and both were recorded while HomePage was
            // still on top, so the message is sent before the inventory list is shown.
            Assert.Equal(new[] { typeof(HomePage), typeof(HomePage) }, resetFrom);
        }

        [Fact]
        public void WrongPasswordIsShown()
        {
            using var app = new TestApp();
            app.SignIn("admin", "wrong");

            Assert.Contains("Invalid username or password", app.Host.Screen());
            Assert.IsType<LoginPage>(app.Host.CurrentPage);
            Assert.Null(App.LoggedInUser);
            // No company folder exists, so a refused sign-in downloads nothing.
            Assert.False(Directory.Exists(Path.Combine(app.DataDir, "7")));
        }

        [Fact]
        public void OfflineWithoutLocalDatabaseIsShown()
        {
            using var app = new TestApp();
            app.Host.SetNetwork(false);
            // With no network, the SSO button is not offered.
            Assert.False(SSOShown(app));
            app.SignIn("admin", "admin123");

            Assert.Contains(ZenStrings.OfflineSignInFailed, app.Host.Screen());
            Assert.IsType<LoginPage>(app.Host.CurrentPage);
            Assert.Null(App.LoggedInUser);
        }
    }
}
