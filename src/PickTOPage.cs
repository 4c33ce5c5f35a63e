using Core.Elements;
using Core.Rest;

namespace Core
{
    /// <summary>
    /// Picks the allocation lines of one transfer order.
    /// </summary>
    public class PickTOPage : ContentPage
    {
        public static PickTODataListLoadable TransferOrderItemList { get; set; }
        public static ComboBox<ComboBoxListData> orderSearchBar { get; set; }

        public PickTOPage(int transferOrderId, bool claimedByCurrentUser, ref Order order)
        {
        }
    }

    /// <summary>
    /// Allocation lines of the transfer order being picked.
    /// </summary>
    public class PickTODataListLoadable : DataListLoadable<TransferOrderItemAllocation>
    {
        public List<TransferOrderItemAllocation> _Items = new List<TransferOrderItemAllocation>();
    }
}
