using Core.Data;
using Core.Rest;
using HostStandIn;
using Microsoft.AspNetCore.Builder;
using SQLite;

// The host stand-in and the app's statics are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests
{
    /// <summary>
    /// One test's world: the server stand-in in-process on a free loopback port with a fresh store
    /// from its seed, and the app started in the host stand-in on a fresh data folder pointed at it.
    /// Seed users: admin/admin123 (ADMIN, MOBILE; Main Warehouse), picker/pick123 (PICK),
    /// clerk/clerk123 (STOCK, RECEIVE, TRANSFER, VIEWINV; North Depot).
    /// </summary>
    public sealed class TestApp : IDisposable
    {
        public WebApplication Server { get; }
        public string Url { get; }
        public string DataDir { get; }
        public AppHost Host { get; private set; }

        static bool started;

        /// <summary>The server's data, to check what the app changed there (take lock (Store)).</summary>
        public global::Server.Store Store => global::Server.ServerStandIn.StoreOf(Server);

        public TestApp()
        {
            Server = global::Server.ServerStandIn.Start("http://127.0.0.1:0");
            Url = global::Server.ServerStandIn.Address(Server);
            DataDir = Path.Combine(Path.GetTempPath(), "core-tests", Guid.NewGuid().ToString("N"));
            Start(Url);
        }

        /// <summary>
        /// Starts the app as a new process on this data folder would: statics and connections
        /// cleared, the host started with serverUrl written to the settings row.
        /// </summary>
        public AppHost Start(string serverUrl)
        {
            App.restfulSession = null;
            App.LoggedInUser = null;
            App.SSOEnabled = false;
            App.subdomainSSOEnabled = false;
            App.status = null;
            App._auth0Client = null;
            App.auth0LoginResult = null;
            App.auth0nonce = null;
            App.subDomain = null;
            CoreDataAccess.CloseConnection();
            InventoryDataAccess.CloseConnection();
            ReferenceDataAccess.CloseConnection();
            // RestManager's static constructor reads the settings row once per process; later
            // starts set what it would read.
            if (started)
            {
                RestManager.ServiceUrl = serverUrl;
            }
            Host = new AppHost();
            Host.Start(DataDir, serverUrl);
            started = true;
            return Host;
        }

        /// <summary>Types the user name and password on the login page and taps Sign In.</summary>
        public void SignIn(string user, string password)
        {
            Host.Type(ZenLocalization.ZenStrings.UserName, user);
            Host.Type(ZenLocalization.ZenStrings.Password, password);
            Host.Tap(ZenLocalization.ZenStrings.SignIn);
            Host.WaitUntil(() => Host.Ui.AsyncOperations == 0);
            Host.WaitIdle();
        }

        /// <summary>Presses return on the last scan box of the top page, which nothing was typed into.</summary>
        public void ReturnOnUntouchedScanBox()
        {
            Host.Ui.Invoke(() => ((IVisualTreeElement)Host.CurrentPage).GetVisualTreeDescendants().OfType<Elements.ZenSearchEntry>().Last().SendCompleted());
        }

        /// <summary>Runs a query on one of the app's SQLite files (path relative to the data folder).</summary>
        public T Scalar<T>(string file, string sql, params object[] args)
        {
            using var db = new SQLiteConnection(Path.Combine(DataDir, file));
            return db.ExecuteScalar<T>(sql, args);
        }

        public void Dispose()
        {
            // A request still open would end in the next test's host.
            Host.WaitIdle();
            global::Server.ServerStandIn.Stop(Server);
            // The host keeps its cache folder beside the data folder.
            foreach (string dir in new[] { DataDir, DataDir + "-cache" })
            {
                try
                {
                    Directory.Delete(dir, true);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
