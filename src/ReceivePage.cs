namespace Core
{
    /// <summary>
    /// Entry to receiving: purchase orders, transfers and receipts without a purchase order.
    /// </summary>
    public class ReceivePage : ContentPage
    {
        public ReceivePage()
        {
        }
    }
}
