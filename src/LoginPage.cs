using Core.Data;
using Core.Lang;
using Core.Rest;
using Core.ZenLocalization;

namespace Core
{
    /// <summary>
    /// Sign-in page shown while there is no session: user name and password (online, or against
    /// the local zen_core when the server cannot be reached), single sign-on, and the server
    /// address.
    /// </summary>
    public class LoginPage : ContentPage
    {
        Entry userEntry;
        Entry passwordEntry;
        Button ssoButton;
        Label messageLabel;

        /// <summary>
        /// Whether the server offers single sign-on for this subdomain; App sets it once the
        /// lookup ends. It shows or hides the SSO button.
        /// </summary>
        public bool SSOAvailable
        {
            get { return ssoButton.IsVisible; }
            set { ssoButton.IsVisible = value; }
        }

        public LoginPage()
        {
            Title = ZenStrings.SignIn;
            userEntry = new Entry { Placeholder = ZenStrings.UserName };
            passwordEntry = new Entry { Placeholder = ZenStrings.Password, IsPassword = true };

            var signInButton = new Button { Text = ZenStrings.SignIn };
            signInButton.Clicked += SignIn_Clicked;

            ssoButton = new Button { Text = ZenStrings.SignInWithSSO, IsVisible = false };
            ssoButton.Clicked += SSO_Clicked;

            // A user name and password typed before opening the server dialog unlock the whole-URL
            // mode; otherwise only the subdomain can be changed.
            var serverButton = new Button { Text = ZenStrings.Server };
            serverButton.Clicked += async (s, e) =>
            {
                bool combo = !string.IsNullOrEmpty(userEntry.Text) && !string.IsNullOrEmpty(passwordEntry.Text);
                SSOAvailable = await new WebServerPage(combo).DisplayDialog();
            };

            messageLabel = new Label { TextColor = Colors.Red };

            Content = new ScrollView
            {
                Content = new VerticalStackLayout
                {
                    Padding = 20,
                    Spacing = 10,
                    Children = { userEntry, passwordEntry, signInButton, ssoButton, serverButton, messageLabel, new Label { Text = App.VersionNumber } }
                }
            };

            // Sent by App when the network changes while nobody is signed in.
            MessagingCenter.Subscribe<App, bool>(this, "updateSSOAvailable", (app, available) => SSOAvailable = available);
        }

        async void SignIn_Clicked(object sender, EventArgs e)
        {
            messageLabel.Text = "";
            string user = userEntry.Text ?? "";
            string password = passwordEntry.Text ?? "";
            try
            {
                await StartSession(await RestManager.mobileLogin(user, password));
            }
            catch (OfflineException)
            {
                // No server: the users row left by the last online sign-in is checked instead.
                App.LoggedInUser = OfflineManager.GetUserByLoginCredentials(user, password);
                if (App.LoggedInUser == null)
                {
                    messageLabel.Text = ZenStrings.OfflineSignInFailed;
                    return;
                }
                Lexicon.Build();
                ShowHomePage();
            }
            catch (HttpRequestException)
            {
                messageLabel.Text = ZenStrings.ConnectionError;
            }
        }

        async void SSO_Clicked(object sender, EventArgs e)
        {
            messageLabel.Text = "";
            App.auth0nonce = Guid.NewGuid().ToString("N");
            App.auth0LoginResult = await App._auth0Client.LoginAsync(new { nonce = App.auth0nonce, organization = App.status?.OrganizationId });
            if (App.auth0LoginResult.IsError)
            {
                messageLabel.Text = App.auth0LoginResult.Error;
                return;
            }
            try
            {
                // The reconnect handler renews the session only for an SSO sign-in.
                App.SSOEnabled = await StartSession(await RestManager.ssoMobileLogin(App.auth0LoginResult, App.auth0nonce));
            }
            catch (Exception ex) when (ex is OfflineException || ex is HttpRequestException)
            {
                messageLabel.Text = ZenStrings.ConnectionError;
            }
        }

        /// <summary>
        /// Opens the session: the company folder is chosen before the databases are downloaded
        /// into it, the signed-in user comes from the downloaded users row (it holds securekey and
        /// mobiletoken), the offline tables are filled, and HomePage becomes the root. Returns false,
        /// showing the server's error, when the answer holds no session.
        /// </summary>
        async Task<bool> StartSession(ZenSessionResponse response)
        {
            if (response?.Session == null)
            {
                messageLabel.Text = response?.Error ?? ZenStrings.SignInFailed;
                return false;
            }
            App.restfulSession = response.Session;
            App.Settings.lastcompanyid = int.Parse(response.Session.user.customerid);
            DeviceSettingsDataAccess.UpdateSettings(App.Settings);
            CoreDataAccess.ResetConnection();
            InventoryDataAccess.ResetConnection();
            ReferenceDataAccess.ResetConnection();

            // Downloads the three databases and builds the lexicon.
            await SyncManager.ForceSync();
            App.LoggedInUser = UserDataAccess.GetUser(int.Parse(response.Session.user.userid));
            await OfflineManager.SaveOfflineTableData();
            ShowHomePage();
            return true;
        }

        static void ShowHomePage()
        {
            // HomePage is the root, so going home (PopToRootAsync) never returns here.
            Application.Current.MainPage = new NavigationPage(new HomePage());
            Application.Current.MainPage.SetValue(NavigationPage.BarTextColorProperty, ZenColor.NavBarText);
            Application.Current.MainPage.SetValue(NavigationPage.BarBackgroundColorProperty, ZenColor.NavBarBackground);
        }
    }
}
