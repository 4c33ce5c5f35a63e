using Core.Views.Elements.DataLists.Cells;

namespace Core
{
    /// <summary>
    /// Adjusts the stock of one item line.
    /// </summary>
    public class StockAdjustPage : ContentPage
    {
        public StockAdjustPage(StockAdjustItem item, bool isUnexpectedItem)
        {
        }
    }
}
