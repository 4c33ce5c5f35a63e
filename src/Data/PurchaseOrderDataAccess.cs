namespace Core.Data
{
    /// <summary>
    /// The open purchase orders of zen_inventory and their lines.
    /// </summary>
    public class PurchaseOrderDataAccess : InventoryDataAccess
    {
        public static List<PurchaseOrderHeader> GetPurchaseOrders(int whid)
        {
            lock (locker)
            {
                return InventoryConn.Query<PurchaseOrderHeader>("select * from purchaseorderheader where whid = ? order by pohaltid", whid);
            }
        }

        /// <summary>
        /// The lines of the order; polreceived includes what this device received and has not
        /// uploaded yet.
        /// </summary>
        public static List<PurchaseOrderLine> GetPurchaseOrderLines(PurchaseOrderHeader header)
        {
            lock (locker)
            {
                List<PurchaseOrderLine> lines = InventoryConn.Query<PurchaseOrderLine>("select * from purchaseorderline where pohid = ? order by polid", header.pohid);
                foreach (PurchaseOrderLine line in lines)
                {
                    line.polreceived += InventoryConn.ExecuteScalar<double>("select coalesce(sum(deliveredquantity), 0) from receivednopoitem where ponumber = ? and imasterid = ?", header.pohaltid, line.polimasterid);
                }
                return lines;
            }
        }
    }
}
