namespace Core
{
    /// <summary>
    /// Inventory of one location.
    /// </summary>
    public class InventoryLocationPage : ContentPage
    {
        public InventoryLocationPage()
        {
        }
    }
}
