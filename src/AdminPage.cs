namespace Core
{
    /// <summary>
    /// Settings page that the toolbar menu opens on iOS in place of the secondary toolbar items.
    /// </summary>
    public class AdminPage : ContentPage
    {
        public AdminPage(ContentPage page)
        {
        }
    }
}
