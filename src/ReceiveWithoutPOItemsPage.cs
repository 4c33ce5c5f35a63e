using Core.Elements;

namespace Core
{
    /// <summary>
    /// Items of a receipt without a purchase order.
    /// </summary>
    public class ReceiveWithoutPOItemsPage : ContentPage
    {
        public static ComboBox<ComboBoxListData> itemSearchBar { get; set; }

        public ReceiveWithoutPOItemsPage()
        {
        }
    }
}
