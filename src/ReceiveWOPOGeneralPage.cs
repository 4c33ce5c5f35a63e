namespace Core
{
    /// <summary>
    /// General details of a receipt without a purchase order.
    /// </summary>
    public class ReceiveWOPOGeneralPage : ContentPage
    {
        public ReceiveWOPOGeneralPage()
        {
        }
    }
}
