/*
 * Supplies the customer-order side of the pick page. The base class gets its claim, unclaim, load,
 * send and offline-save steps from here, each keyed by the customer order id, and the order's
 * allocation rows are turned into PickLines. The allocation rows are kept on the list control so
 * that offline saves can write the remaining quantities back to them.
 */
using Core.Data;
using Core.Elements;
using Core.Rest;

namespace Core
{
    /// <summary>
    /// Picks the allocation lines of one customer order.
    /// </summary>
    public class PickCOPage : PickOrderPage
    {
        public static PickCODataListLoadable CustomerOrderItemList { get; set; }
        public static ComboBox<ComboBoxListData> orderSearchBar { get; set; }

        int customerOrderId;
        /// <summary>
        /// The field initializer also publishes the new list through the static property, so the
        /// latest PickCOPage's list can be reached from elsewhere; a second page replaces it.
        /// </summary>
        PickCODataListLoadable list = CustomerOrderItemList = new PickCODataListLoadable();

        public PickCOPage(int customerOrderId, string orderNumber, bool claimedByCurrentUser, ref Order order)
            : base(orderNumber, claimedByCurrentUser, order)
        {
            this.customerOrderId = customerOrderId;
            // The base constructor has already built searchBar, so it can be shared through the
            // static property here.
            orderSearchBar = searchBar;
        }

        protected override View List
        {
            get { return list; }
        }

        protected override Task<UserMini> ClaimAsync()
        {
            return RestManager.ClaimCustomerOrderByIdAsync(customerOrderId);
        }

        protected override Task<UserMini> UnclaimAsync()
        {
            return RestManager.UnClaimCustomerOrderByIdAysnc(customerOrderId);
        }

        protected override async Task<List<PickLine>> LoadLinesAsync()
        {
            var items = await RestManager.GetCustomerOrderAllocationByIdAsync(customerOrderId);
            var serials = await RestManager.GetAvailableSerialsForCustomerOrder(customerOrderId);
            return Lines(items, serials);
        }

        protected override List<PickLine> LoadOfflineLines()
        {
            // Offline rows are sorted by location name; online rows keep the order they arrive in.
            return Lines(OfflineManager.GetCustomerOrderItemsAllocationById(customerOrderId).OrderBy(item => item.Location.Name).ToList(),
                CustomerOrderPickDataAccess.GetAvailableOfflineCustomerOrderSerials(customerOrderId));
        }

        List<PickLine> Lines(List<CustomerOrderItemAllocation> items, Dictionary<Tuple<int, int>, List<Serial>> serials)
        {
            // Keeping the source rows lets SaveOffline match them to the PickLines after a pick.
            list._Items = items;
            return items.Select(i => new PickLine(i.CustomerOrderItemId, i.ItemMaster, i.Location, i.LotNumber, i.ExpirationDate, i.AllocatedQuantity, i.PickedQuantity, serials)).ToList();
        }

        static List<CustomerOrderItemPick> Picks(List<PickLine> picks)
        {
            // A line without an expiration date sends default(DateTime) rather than null.
            return picks.Select(p => new CustomerOrderItemPick { CustomerOrderItemId = p.LineId, LocationId = p.LocationId, LotNumber = p.LotNumber, ExpirationDate = p.ExpirationDate ?? default, Quantity = p.Quantity, Serials = p.SerialNumbers() }).ToList();
        }

        protected override async Task SendAsync(List<PickLine> picks)
        {
            var sent = Picks(picks);
            await RestManager.PickCustomerOrderByIdAsync(customerOrderId, sent);
            CustomerOrderDataAccess.SaveCustomerOrderPickFromRest(customerOrderId, sent);
        }

        protected override void SaveOffline(List<PickLine> picks)
        {
            CustomerOrderPickDataAccess.SaveOfflineCustomerOrderPicks(customerOrderId, Picks(picks));
            foreach (var item in list._Items)
            {
                // Rows are matched on line id, location and lot. Only matched rows are written
                // back, with the reduced allocation and the raised picked quantity; any other row
                // is left as it is.
                var line = picks.Find(p => p.LineId == item.CustomerOrderItemId && p.LocationId == item.Location.Id && p.LotNumber == item.LotNumber);
                if (line != null)
                {
                    item.AllocatedQuantity = line.Allocated;
                    item.PickedQuantity = line.Picked;
                    CustomerOrderPickDataAccess.UpdateOfflineCustomerOrderItem(item);
                }
            }
        }

        protected override void ShowLines(List<PickLine> shown)
        {
            list.Show(shown);
        }
    }

    /// <summary>
    /// Allocation lines of the customer order being picked.
    /// </summary>
    public class PickCODataListLoadable : PickLineListLoadable<CustomerOrderItemAllocation>
    {
    }
}
