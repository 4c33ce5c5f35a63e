namespace Core
{
    /// <summary>
    /// Sign-in page shown while there is no session.
    /// </summary>
    public class LoginPage : ContentPage
    {
        /// <summary>
        /// Whether the server offers single sign-on for this subdomain; App sets it once the
        /// lookup ends.
        /// </summary>
        public bool SSOAvailable { get; set; }

        public LoginPage()
        {
        }
    }
}
