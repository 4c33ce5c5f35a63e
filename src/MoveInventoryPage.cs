namespace Core
{
    /// <summary>
    /// Moves stock from one location to another.
    /// </summary>
    public class MoveInventoryPage : ContentPage
    {
        public MoveInventoryPage()
        {
        }
    }
}
