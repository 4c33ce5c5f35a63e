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
        /// The item's serials in stock at the location and not reserved for an order.
        /// </summary>
        public static List<Core.Rest.Serial> GetSerialsForItemMasterAndLocationId(int imasterid, int locationId)
        {
            lock (locker)
            {
                return InventoryConn.Query<Serial>("select s.* from serials s inner join invitem i on i.invitemid = s.invitemid where i.imasterid = ? and i.invlocationid = ? and s.reservefororderid = 0 and s.reservefortransferid = 0",
                        imasterid, locationId)
                    .Select(s => new Core.Rest.Serial { SerialId = s.serialid, SerialNumber = s.serialno }).ToList();
            }
        }
    }
}
