using Core.Rest;

namespace Core
{
    /// <summary>
    /// Pick orders when partial orders are enabled: partially allocated orders are kept, as long
    /// as something of them is still allocated to pick.
    /// </summary>
    public static class PartialOrderManagement
    {
        /// <summary>
        /// Gets the "pick" orders with their allocation lines and drops every order none of whose
        /// lines has an allocated quantity left. Throws OfflineException when offline.
        /// </summary>
        public static async Task<List<Order>> RemoveUnallocatedOrders(bool includeItems, bool includeAllWarehouses)
        {
            List<Order> orders = await RestManager.GetOrdersAysnc("pick", true, includeItems, includeAllWarehouses).ConfigureAwait(false);

            orders.RemoveAll(order => order.CustomerOrderId > 0
                ? order.COItems != null && !order.COItems.Exists(item => item.AllocatedQuantity > 0)
                : order.TOItems != null && !order.TOItems.Exists(item => item.AllocatedQuantity > 0));

            return orders;
        }
    }
}
