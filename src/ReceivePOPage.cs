using Core.Elements;

namespace Core
{
    /// <summary>
    /// Receives the lines of a purchase order.
    /// </summary>
    public class ReceivePOPage : ContentPage
    {
        public static ComboBox<ComboBoxListData> itemSearchBar { get; set; }

        public ReceivePOPage()
        {
        }
    }
}
