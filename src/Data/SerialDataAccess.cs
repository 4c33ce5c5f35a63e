using System.Linq;

namespace Core.Data
{
    /// <summary>
    /// Serial lookups in zen_inventory: serials in stock (serials, tied to their stock line) and
    /// serials received on this device.
    /// </summary>
    public class SerialDataAccess : InventoryDataAccess
    {
        /// <summary>
        /// The serial of the item as received on this device (with or without a purchase
        /// order), or null.
        /// </summary>
        public static ReceivedSerial GetReceivedSerialForItemMaster(string serialNo, int imasterid)
        {
            lock (locker)
            {
                return InventoryConn.Query<ReceivedSerial>(
                    "select imasterid, serialno from receivedserial where serialno = ? and imasterid = ? union select imasterid, serialno from receivednoposerial where serialno = ? and imasterid = ?",
                    serialNo, imasterid, serialNo, imasterid).FirstOrDefault();
            }
        }

        /// <summary>
        /// The serial of the item in stock, or null.
        /// </summary>
        public static Serial GetSerialForItemMaster(string serialNo, int imasterid)
        {
            lock (locker)
            {
                return InventoryConn.Query<Serial>("select s.* from serials s inner join invitem i on i.invitemid = s.invitemid where s.serialno = ? and i.imasterid = ?",
                    serialNo, imasterid).FirstOrDefault();
            }
        }

        /// <summary>
        /// The item's free serials at the location, as last downloaded for a move
        /// (rest/inventory/serials, kept in zen_base).
        /// </summary>
        public static List<Core.Rest.Serial> GetSerialsForItemMasterAndLocationId(int imasterid, int locationId)
        {
            return StockInvItemsDataAccess.GetStockItemSerials(imasterid, locationId)
                .Select(s => new Core.Rest.Serial { SerialNumber = s.serialNumber }).ToList();
        }
    }
}
