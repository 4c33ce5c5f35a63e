namespace Core
{
    /// <summary>
    /// Root page after sign-in: the menu of the app's areas.
    /// </summary>
    public class HomePage : ContentPage
    {
        public HomePage()
        {
        }
    }
}
