using Core.Data;
using Core.Rest;
using Core.Views;
using Core.Views.Elements;
using Core.ZenLocalization;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Core
{
    /// <summary>
    /// Dialog for changing the saved server address. It edits either the subdomain of the fixed
    /// root domain or, when built with userAndPassComboUsed, the whole URL.
    /// </summary>
    public class WebServerPage
    {
        public Label WebServerLabel;
        public Entry subdomainEntry;

        private string mPelviria;
        private string mWebServerURL;
        private string mCancel;
        private string mSave;
        private string mYes;
        private string mNo;

        public Entry fullUrlEntry;

        /// <summary>
        /// This is a variable we assign from DB
        /// containing subdomain name of the current
        /// you can also refer to it when figuring out
        /// where to direct if login servers change
        /// </summary>
        private string preloadedSubdomain;

        /// <summary>
        /// Save would happen twice as both the save button on DisplayAlert
        /// and the Enter button on the Entry passes through it so we check
        /// just so it doesn't happen twice.
        /// </summary>
        private bool savePressed;

        private bool userAndPassComboUsed;

        private DeviceSettings settings;
        StackLayout formStack;

        public WebServerPage(bool userAndPassComboUsed = false) 
        {
            InitLexicon();

            this.userAndPassComboUsed = userAndPassComboUsed;
            settings = DeviceSettingsDataAccess.GetDeviceSettings();
            WebServerLabel = new Label
            {
                Text = mWebServerURL,
                VerticalTextAlignment = TextAlignment.Center
            };
            WebServerLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

            if(!this.userAndPassComboUsed)
            {
                subdomainEntry = new Entry
                {
                    ClassId = mWebServerURL + " Field",
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                subdomainEntry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
                subdomainEntry.SetAppThemeColor(Entry.BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);
                // 63 is the longest label DNS allows in a host name, so one subdomain cannot be
                // longer.
                subdomainEntry.MaxLength = 63;
                subdomainEntry.WidthRequest = 150;
            }
            else
            {
                fullUrlEntry = new Entry
                {
                    ClassId = mWebServerURL + " Field",
                    HorizontalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    MinimumWidthRequest = 300
                };
                fullUrlEntry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
                fullUrlEntry.SetAppThemeColor(Entry.BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);
            }

            //root url is the http://pelviria.com or http://quaralix.com
            string[] rootUrl = settings.webserviceurl.Split('.'); 

            //subDomainRootUrl contains https://subdomain. 
            //can then split on / to get subdomain value
            //subDomainRootUrl[2] contains the "subdomain" 
            //portion of the url; an address without a scheme has none.
            preloadedSubdomain = rootUrl[0].Split('/').ElementAtOrDefault(2);

            // https://
            var httpSecure = new Label
            {
                Text = "https://",
                VerticalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Italic
            };
            httpSecure.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

            //.pelviria.com
            var webSite = new Label
            {
                Text = App.QuaralixMode ? ".quaralix.com" : ".pelviria.com",
                VerticalTextAlignment = TextAlignment.Center,
                FontAttributes = FontAttributes.Italic
            };
            webSite.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

            var fieldWrapper = new HorizontalStackLayout
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
            };


            if(this.userAndPassComboUsed)
            {
                fieldWrapper.Children.Add(fullUrlEntry);
                fullUrlEntry.Text = settings.webserviceurl;
            }  
            else
            {
                subdomainEntry.Text = preloadedSubdomain;
                fieldWrapper.Children.Add(httpSecure);
                fieldWrapper.Children.Add(subdomainEntry);
                fieldWrapper.Children.Add(webSite);
            }
                

            formStack = new StackLayout
            {
                Padding = new Thickness(10, 20, 5, 5),
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.Fill,
                Children =
                {
                    WebServerLabel,
                    fieldWrapper
                }
            };
        }

        public async Task<bool> DisplayDialog()
        {
            #region ZenAlert

            var alert = new ZenAlert("Server Change", "", mSave, mCancel, true, true);
            alert.RemoveBody();
            var idForWebServerUrl = System.Guid.NewGuid();

            // The returned id replaces the Guid made above and is the only one GetElementById can
            // resolve.
            idForWebServerUrl = alert.AddView(formStack, 75, GridUnitType.Star);

            await alert.DisplayZenAlert();

            if (alert.Result == true)
            {
                // Children[1] of formStack is fieldWrapper, as the constructor adds WebServerLabel
                // first.
                var wrapperOfWebServerUrlEntry = (HorizontalStackLayout)((StackLayout)alert.GetElementById(idForWebServerUrl)).Children[1];
                int childIndex = !userAndPassComboUsed ? 1 : 0;
                var webServerEntry = (Entry)wrapperOfWebServerUrlEntry.Children[childIndex];

                // The address is saved only after the checks below, so an empty entry or an
                // unchanged subdomain keeps the stored one. Each branch then clears savePressed so
                // the next dialog can save again.
                if (string.IsNullOrEmpty(webServerEntry.Text) || string.IsNullOrWhiteSpace(webServerEntry.Text))
                {
                    savePressed = false;
                    return await CheckIfSSOSubDomainEnabled();
                }

                else if (webServerEntry.Text == preloadedSubdomain && !userAndPassComboUsed)
                {
                    savePressed = false;
                    return await CheckIfSSOSubDomainEnabled();
                }

                else
                {
                    SaveServerName(webServerEntry.Text);
                    savePressed = false;
                }
            }

            // Cancel also ends here, so the SSO check always runs against the address now stored.
            return await CheckIfSSOSubDomainEnabled();
            #endregion
        }

        /// <summary>
        /// This is used for debugging purposes only to change the service url to our IP on the local machine
        /// Since the android emulator maps such that 10.0.2.2 is equal to host machine's 
        /// IP we can take advantage of that.
        /// </summary>
        [Conditional("DEBUG")]
        private void UseLocalMachine(ref DeviceSettings settings)
        {
            string dirName = "pelviria";
            settings.webserviceurl = string.Format("http://10.0.2.2/{0}", dirName);
        }


        /// <summary>
        /// Builds the full URL, stores it and points App and RestManager at it. savePressed stops
        /// the Save button and the Enter key from both saving the same value.
        /// </summary>
        private void SaveServerName (string entryValue)
        {
            if (!savePressed)
            {

                /*
                 * if user and pass combo was used the entryValue is already the full url
                 * so accomodating for this scenario this way
                 */
                string newUrl = userAndPassComboUsed ? entryValue : "https://" + entryValue + "." + (App.QuaralixMode ? "quaralix" : "pelviria") + ".com";
                savePressed = true;
                

                // The settings are read again so that the write is based on the stored row, not
                // the copy taken when the page was built.
                settings = DeviceSettingsDataAccess.GetDeviceSettings();

                //### Build URLS

                string httpAppUrl = "http://app.pelviria.com";

                string httpsAppUrl = "https://app.pelviria.com";

                if (App.QuaralixMode)
                {
                    httpAppUrl = "http://app.quaralix.com";
                    httpsAppUrl = "https://app.quaralix.com";
                }

                //Set new URL **********************
                if (settings != null)
                {

                    // The plain http app address is always stored as its https form, the same rule
                    // App applies at startup.
                    if (newUrl.Equals(httpAppUrl))
                    {
                        settings.webserviceurl = httpsAppUrl;
                    }
                    else
                    {
                        settings.webserviceurl = newUrl;
                    }

                    

                    // The settings are saved first, and every cached URL below is taken from them,
                    // so the database and memory hold the same address. FlushCache drops what
                    // RestManager cached for the old server.
                    DeviceSettingsDataAccess.UpdateSettings(settings);

                    App.WebServiceURL = settings.webserviceurl + "/services/pelviria.php";
                    RestManager.ServiceUrl = settings.webserviceurl;
                    RestManager.FlushCache();
                    App.Settings = settings;

                    // The subdomain is taken from the URL the same way as in the constructor, and
                    // it selects the SSO callback that CheckIfSSOSubDomainEnabled passes to the
                    // Auth0 client.
                    App.SetSSOCallback(App.subDomain = settings.webserviceurl.Split('.')[0].Split('/').ElementAtOrDefault(2));
                }
            }
        }

        /// <summary>
        /// Asks the current server for its SSO settings. Returns true only with internet access and
        /// a non-null status. Any exception from the request counts as no SSO.
        /// </summary>
        public async Task<bool> CheckIfSSOSubDomainEnabled ()
        {
            bool online = false;
            App.status = null;
            try
            {
                App.status = await RestManager.GetSSOStatusForSubdomain();
            }
            catch (System.Exception)
            {
            }
            //net access connected or local database
            if (Microsoft.Maui.Networking.Connectivity.NetworkAccess == Microsoft.Maui.Networking.NetworkAccess.Internet)
            {
                online = App.status != null;
            }
            else
            {
                online = false;
            }
            // The Auth0 client is replaced whenever a status came back, even if the result
            // returned is false because the device is offline.
            if (App.status != null)
            {
                    App._auth0Client = new Auth0.OidcClient.Auth0Client(new Auth0.OidcClient.Auth0ClientOptions
                    {
                        Domain = App.status.Domain,
                        ClientId = App.status.ClientId,
                        RedirectUri = App.ssoCallback,
                        PostLogoutRedirectUri = App.ssoCallback,
                        Scope = "openid profile email",
                    });

                
            }
            return online;
        }

        private void InitLexicon()
        {
            mPelviria = ZenStrings.Pelviria;
            mWebServerURL = ZenStrings.WebServerURL;
            mCancel = ZenStrings.Cancel;
            mSave = ZenStrings.Save;
            mYes = ZenStrings.Yes;
            mNo = ZenStrings.No;
        }
    }
}
