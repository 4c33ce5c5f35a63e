/*
 * Starts the app and reacts to changes in network access. The constructor creates the local
 * tables, loads the device settings and works out the web service address, upgrading a stored
 * plain-http app host to https. It then shows the login or home page and, on the main thread, asks
 * the server whether the subdomain uses SSO and builds the Auth0 client. Connectivity changes are
 * handled only between OnResume and OnSleep. Going online with a logged-in user renews the SSO
 * session, resets the data connections and syncs offline data. On the login page, the handler
 * instead tells the page whether SSO is available.
 */
using Core.Classes;
using Core.Data;
using Core.Rest;
using IdentityModel.OidcClient;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;
using Networking = Microsoft.Maui.Networking;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Android.Content;
using Auth0.OidcClient;

namespace Core
{
    public class App : Application
    {
        #region Properties
        public static string WebServiceURL;
        public static string subDomain;
        public static ZenSession restfulSession;
        public static User LoggedInUser;
        public static bool QuaralixMode;
        /// <summary>
        /// Holds a marker value while the certificate health check runs and is set back to null
        /// when it finishes.
        /// </summary>
        public static string GainAccessToRest;
        public static string VersionNumber;
        public static string userPassForReconnectingSession;
        public static string auth0nonce;
        public static bool SSOEnabled;
        public static bool subdomainSSOEnabled;
        /// <summary>
        /// A null value means the SSO status lookup failed or returned nothing, which the code
        /// treats as SSO being unavailable for the subdomain.
        /// </summary>
        public static SSOStatus status;
        public static string ssoCallback;
        public static Auth0Client _auth0Client;
        public static LoginResult auth0LoginResult;
        public static Context BaseContext;

        public static DeviceSettings Settings { get; set; }
        #endregion

        #region Constructor
        public App()
        {
            Data.BaseDataAccess.CreateTables();
            Settings = DeviceSettingsDataAccess.GetDeviceSettings();

            auth0LoginResult = null;

            string httpAppUrl = "http://app.pelviria.com";

            string httpsAppUrl = "https://app.pelviria.com";

            System.Net.ServicePointManager.ServerCertificateValidationCallback += CheckCert;
            VersionNumber = AppInfo.Current.VersionString;

            // When QuaralixMode is set, both hosts switch to the alternate domain, so the
            // http-to-https upgrade below compares against that pair.
            if (QuaralixMode)
            {
                httpAppUrl = "http://app.quaralix.com";
                httpsAppUrl = "https://app.quaralix.com";
            }
            
            // There are three cases. A stored URL is kept, except that the plain-http app host is
            // rewritten to https and saved. A settings row with an empty URL gets the https
            // default and is saved. With no settings at all, the default is used without being
            // saved.
            if (Settings != null && Settings.webserviceurl != null && Settings.webserviceurl != "")
            {
                if (Settings.webserviceurl.Equals(httpAppUrl))
                {
                    Settings.webserviceurl = httpsAppUrl;
                    Data.DeviceSettingsDataAccess.UpdateSettings(Settings);
                }

                WebServiceURL = Settings.webserviceurl + "/services/pelviria.php";
            }
            else if (Settings != null)
            {
                Settings.webserviceurl = httpsAppUrl;
                WebServiceURL = Settings.webserviceurl + "/services/pelviria.php";
                Data.DeviceSettingsDataAccess.UpdateSettings(Settings);
            }
            else
            {
                WebServiceURL = httpsAppUrl + "/services/pelviria.php";
            }

            LoginPage loginPage = new LoginPage
            {
                SSOAvailable = false
            };

            // The SSO lookup runs after the constructor returns. The loginPage reference is
            // created first so this lambda can turn on SSOAvailable once the lookup ends.
            MainThread.BeginInvokeOnMainThread(async () => {
                if (restfulSession == null)
                {
                    status = null;
                    try
                    {
                        subDomain = Settings.webserviceurl.Split('.')[0].Split('/')[2];
                        SetSSOCallback(subDomain);
                        status = await RestManager.GetSSOStatusForSubdomain();

                        if (status != null)
                        {
                            _auth0Client = new Auth0Client(new Auth0ClientOptions
                            {
                                Domain = status.Domain,
                                ClientId = status.ClientId,
                                RedirectUri = ssoCallback,
                                PostLogoutRedirectUri = ssoCallback,
                                Scope = "openid profile email",
                            });
                        }
                    }
                    catch (Exception e)
                    {

                    }
                    // Any exception or null reply leaves SSO disabled on the login page.
                    subdomainSSOEnabled = status != null;
                    loginPage.SSOAvailable = subdomainSSOEnabled ? true : false;
                }
            });

            // An existing session opens the home page; otherwise the login page is shown. Both get
            // the same navigation bar colours.
            if (restfulSession == null)
            {

                MainPage = new NavigationPage(loginPage);
                MainPage.SetValue(NavigationPage.BarTextColorProperty, ZenColor.NavBarText);
                MainPage.SetValue(NavigationPage.BarBackgroundColorProperty, ZenColor.NavBarBackground);
            }
            else
            {
                MainPage = new NavigationPage(new HomePage());
                MainPage.SetValue(NavigationPage.BarTextColorProperty, ZenColor.NavBarText);
                MainPage.SetValue(NavigationPage.BarBackgroundColorProperty, ZenColor.NavBarBackground);
            }
        }

        public static void SetSSOCallback(string subdomain)
        {
            // These three subdomain values select one callback URI. Every other value, null
            // included, gets the other one.
            if (subdomain == "auth0qa" || subdomain == "10" || subdomain == "qa7")
            {
                ssoCallback = "com.pelviria.pelviriadroid://qa-tenant.example/android/com.pelviria.pelviriadroid/callback";
            }

            else ssoCallback = "com.pelviria.pelviriadroid://prod-tenant.example/android/com.pelviria.pelviriadroid/callback";
        }
        #endregion

        #region Rest Methods
        /// <summary>
        /// Stores the SSO status in the shared status field. Being async void, it gives its caller
        /// nothing to await.
        /// </summary>
        private async void Setup ()
        {
            status = await RestManager.GetSSOStatusForSubdomain();
            

        }

        /// <summary>
        /// Our "Certificate validator is always called"
        /// everything EXCEPT our Health Check. When we have
        /// a network access we call the health check if its null
        /// we block access.
        /// </summary>
        bool CheckCert(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Any error reported by the platform's own validation rejects the connection before
            // the health check runs.
            if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.None)
                return false;

            // Waits synchronously for the health check, so the certificate is accepted only if a
            // REST call succeeds.
            return CheckCertValidationAsync ( sender,  certificate,  chain,  sslPolicyErrors).Result;

            
        }

        private async Task<bool> CheckCertValidationAsync(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            GainAccessToRest = "-12345";
            //net access connected or local database
            if (Networking.Connectivity.NetworkAccess == Networking.NetworkAccess.Internet)
            {
                var count = default(List<CycleCount>);
                try
                {
                    count = await RestManager.GetCycleCountsAsync(true);
                }
                catch (Exception e)
                {
                    ReportException(e);
                }
                GainAccessToRest = null;
                // The result is true only when the cycle count request returns a non-null list. An
                // exception is passed to ReportException and counts as failure, and having no
                // internet access also gives false.
                return count != null;
            }
            else
            {
                GainAccessToRest = null;
                return false;
            }

        }

#pragma warning disable CS0809
        /// <summary>
        /// The body is empty, so calls to this method have no effect.
        /// </summary>
        [Obsolete]
        public static void ReportException(Exception e)
        {
        }
        #endregion

        #region Lifecycle of App

        protected override void OnStart()
        {
            // Subscribes to connectivity events at launch through the same path as a resume.
            OnResume();
            
        }

        protected override void OnSleep()
        {
            // Unsubscribing here balances the subscription in OnResume, so a sleep/resume cycle
            // does not attach the handler twice.
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }

        protected override void OnResume()
        {
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
        }

        #region Network Change
        /// <summary>
        /// If there is a network connection when the app resumes from sleep this method should fire
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            // The top page is read before dispatching. The login-page branches use its exact type,
            // so a subclass of LoginPage does not match.
            var page = Current.MainPage.Navigation.NavigationStack.Last();
            MainThread.BeginInvokeOnMainThread(async () => {
                // There are four cases: online and logged in means a full sync; offline and logged
                // in means only a refresh; online on the login page means an SSO status check;
                // offline on the login page means SSO is reported as unavailable.
                if (e.NetworkAccess == NetworkAccess.Internet && LoggedInUser != null)
                {
                    if (status != null && SSOEnabled)
                    {
                        // With SSO on, the stored Auth0 login result and nonce are reused to get a
                        // new session. The old session is kept if none is returned.
                        ZenSessionResponse result = await RestManager.ssoMobileLogin(auth0LoginResult, auth0nonce);

                        if (result.Session != null)
                        {
                            restfulSession = result.Session;
                        }

                    }

                    // The data access connections are reset before the sync steps below use them.
                    BaseDataAccess.ResetConnection();
                    CoreDataAccess.ResetConnection();
                    InventoryDataAccess.ResetConnection();
                    ReferenceDataAccess.ResetConnection();

                    await OfflineManager.AttemptRestServices();

                    try
                    {
                        // An inventory sync failure is only written to the debug log, so the
                        // offline table save and the page refresh still run.
                        await SyncManager.ProcessInventoryData(true).ConfigureAwait(false);
                    }
                    catch (System.Exception exc)
                    {

                        Debug.WriteLine($"DEBUG ERROR SOURCE: {exc.Source}");
                        Debug.WriteLine($"DEBUG ERROR STACK: {exc.StackTrace}");
                        Debug.WriteLine($"DEBUG ERROR MESSAGE: {exc.Message}");
                    }
                    
                    await OfflineManager.SaveOfflineTableData(false);

                    // The refresh comes last so the page shows data after the sync has finished.
                    GenericPageRefresh.RefreshPage();//after sync and all is complete then tell them to refresh
                }
                else if (e.NetworkAccess != NetworkAccess.Internet && LoggedInUser != null)
                {
                    //Don't go nuts, just refresh the page
                    GenericPageRefresh.RefreshPage();
                }   //Phone has no internet but was navigating app. Just refresh the page.
                else if (e.NetworkAccess == NetworkAccess.Internet && LoggedInUser == null && typeof(LoginPage) == page.GetType())
                {

                    // The status is fetched again only while SSO is not yet known to be enabled.
                    // Once it is enabled, the earlier result is reused.
                    if (!subdomainSSOEnabled)
                    {
                        try
                        {
                            status = await RestManager.GetSSOStatusForSubdomain();

                            if (status != null)
                            {
                                _auth0Client = new Auth0Client(new Auth0ClientOptions
                                {
                                    Domain = status.Domain,
                                    ClientId = status.ClientId
                                });
                            }
                        }
                        catch (Exception ex)
                        {

                        }
                        subdomainSSOEnabled = status != null;
                    }

                    // The login page receives the current SSO availability through the
                    // "updateSSOAvailable" message.
                    MessagingCenter.Send<App, bool>(this, "updateSSOAvailable", subdomainSSOEnabled ? true : false);
                }   
                else if (e.NetworkAccess != NetworkAccess.Internet && LoggedInUser == null && typeof(LoginPage) == page.GetType())
                {
                    MessagingCenter.Send<App, bool>(this, "updateSSOAvailable", false);
                }

            });
            
        }
        #endregion
        #endregion
    }
}
