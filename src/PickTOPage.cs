/*
 * Supplies the transfer-order side of the picking screen that PickOrderPage drives: claiming and
 * unclaiming the order, loading its allocation lines online or from the offline store, and sending
 * or locally saving picks. Both loaders pass through Lines, which keeps the raw allocations in the
 * list's _Items. SaveOffline later writes the picked and allocated quantities back into those same
 * records.
 */
using Core.Data;
using Core.Elements;
using Core.Rest;

namespace Core
{
    /// <summary>
    /// Picks the allocation lines of one transfer order.
    /// </summary>
    public class PickTOPage : PickOrderPage
    {
        public static PickTODataListLoadable TransferOrderItemList { get; set; }
        public static ComboBox<ComboBoxListData> orderSearchBar { get; set; }

        int transferOrderId;
        /// <summary>
        /// Each new page replaces the static TransferOrderItemList with its own list, so the static
        /// refers to the most recently created page's list.
        /// </summary>
        PickTODataListLoadable list = TransferOrderItemList = new PickTODataListLoadable();

        public PickTOPage(int transferOrderId, bool claimedByCurrentUser, ref Order order)
            : base(order.OrderNumber, claimedByCurrentUser, order)
        {
            this.transferOrderId = transferOrderId;
            // Exposes the base page's search bar through the static property.
            orderSearchBar = searchBar;
        }

        protected override View List
        {
            get { return list; }
        }

        protected override Task<UserMini> ClaimAsync()
        {
            return RestManager.ClaimTransferOrderByIdAsync(transferOrderId);
        }

        protected override Task<UserMini> UnclaimAsync()
        {
            return RestManager.UnClaimTransferorderByIdAsync(transferOrderId);
        }

        protected override async Task<List<PickLine>> LoadLinesAsync()
        {
            var items = await RestManager.GetTransferOrderAllocationByIdAsync(transferOrderId);
            var serials = await RestManager.GetAvailableSerialsForTransferOrder(transferOrderId);
            return Lines(items, serials);
        }

        protected override List<PickLine> LoadOfflineLines()
        {
            // Offline lines come sorted by location name, while the online result keeps the
            // server's order.
            return Lines(OfflineManager.GetTransferOrderItemsAllocationById(transferOrderId).OrderBy(item => item.Location.Name).ToList(),
                CustomerOrderPickDataAccess.GetAvailableOfflineTransferOrderSerials(transferOrderId));
        }

        List<PickLine> Lines(List<TransferOrderItemAllocation> items, Dictionary<Tuple<int, int>, List<Serial>> serials)
        {
            // Keeps the allocations themselves, not the PickLine copies, because SaveOffline
            // updates and stores these objects.
            list._Items = items;
            return items.Select(i => new PickLine(i.TransferOrderItemId, i.ItemMaster, i.Location, i.LotNumber, i.ExpirationDate, i.AllocatedQuantity, i.PickedQuantity, serials)).ToList();
        }

        static List<TransferOrderItemPick> Picks(List<PickLine> picks)
        {
            // A line without an expiration date is sent with the default value of ExpirationDate's
            // type.
            return picks.Select(p => new TransferOrderItemPick { TransferOrderItemId = p.LineId, LocationId = p.LocationId, LotNumber = p.LotNumber, ExpirationDate = p.ExpirationDate ?? default, Quantity = p.Quantity, Serials = p.SerialNumbers() }).ToList();
        }

        protected override async Task SendAsync(List<PickLine> picks)
        {
            var sent = Picks(picks);
            await RestManager.PickTransferOrderByIdAsync(transferOrderId, sent);
            // The same pick list is recorded locally only after the server call returns, so a
            // failed upload leaves nothing saved here.
            CustomerOrderDataAccess.SaveTransferOrderPickFromRest(transferOrderId, sent);
        }

        protected override void SaveOffline(List<PickLine> picks)
        {
            TransferOrderPickDataAccess.SaveOfflineTransferOrderPicks(transferOrderId, Picks(picks));
            foreach (var item in list._Items)
            {
                // An allocation is matched to its pick line by line id, location id and lot number
                // together; allocations with no matching line are left unchanged.
                var line = picks.Find(p => p.LineId == item.TransferOrderItemId && p.LocationId == item.Location.Id && p.LotNumber == item.LotNumber);
                if (line != null)
                {
                    item.AllocatedQuantity = line.Allocated;
                    item.PickedQuantity = line.Picked;
                    CustomerOrderPickDataAccess.UpdateOfflineTransferOrderItem(item);
                }
            }
        }

        protected override void ShowLines(List<PickLine> shown)
        {
            list.Show(shown);
        }
    }

    /// <summary>
    /// Allocation lines of the transfer order being picked.
    /// </summary>
    public class PickTODataListLoadable : PickLineListLoadable<TransferOrderItemAllocation>
    {
    }
}
