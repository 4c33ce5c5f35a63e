using Core.Elements;
using Core.Rest;

namespace Core
{
    /// <summary>
    /// Picks the allocation lines of one customer order.
    /// </summary>
    public class PickCOPage : ContentPage
    {
        public static PickCODataListLoadable CustomerOrderItemList { get; set; }
        public static ComboBox<ComboBoxListData> orderSearchBar { get; set; }

        public PickCOPage(int customerOrderId, string orderNumber, bool claimedByCurrentUser, ref Order order)
        {
        }
    }

    /// <summary>
    /// Allocation lines of the customer order being picked.
    /// </summary>
    public class PickCODataListLoadable : DataListLoadable<CustomerOrderItemAllocation>
    {
        public List<CustomerOrderItemAllocation> _Items = new List<CustomerOrderItemAllocation>();
    }
}
