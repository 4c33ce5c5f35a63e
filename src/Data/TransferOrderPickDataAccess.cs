/*
 * Stores transfer order picks made offline in zen_base and returns them grouped by transfer order
 * for sending. Each pick becomes one transferorderpick row plus one transferorderpickserial row
 * per serial, linked by the pick's transferorderpickid, and every row carries the current company
 * id. Saving, reading, deleting and the scanned-serial check each hold the shared locker for their
 * whole run, so these methods do not interleave with one another.
 */
using Core.Rest;
using System.Linq;

namespace Core.Data
{
    /// <summary>
    /// Transfer order picks made offline (zen_base), kept until they are replayed.
    /// </summary>
    public class TransferOrderPickDataAccess : BaseDataAccess
    {
        /// <summary>
        /// True when the serial is in a transfer order pick made offline and not yet sent.
        /// </summary>
        public static bool IsSerialScanned(string serialNo)
        {
            lock (locker)
            {
                // Counts across every transfer order of the company, so a serial picked offline
                // for any order counts as scanned.
                return BaseConn.ExecuteScalar<int>("select count(*) from transferorderpickserial where companyid = ? and serialno = ?",
                    App.Settings.lastcompanyid, serialNo) > 0;
            }
        }

        public static void SaveOfflineTransferOrderPicks(int transferOrderId, List<TransferOrderItemPick> picks)
        {
            lock (locker)
            {
                foreach (TransferOrderItemPick pick in picks)
                {
                    // whid comes from the logged-in user rather than from the pick.
                    TransferOrderPick row = new TransferOrderPick
                    {
                        companyid = App.Settings.lastcompanyid,
                        whid = App.LoggedInUser.whid,
                        transferorderid = transferOrderId,
                        transferorderitemid = pick.TransferOrderItemId,
                        locationid = pick.LocationId,
                        lotnumber = pick.LotNumber,
                        expirationdate = pick.ExpirationDate,
                        quantity = pick.Quantity
                    };
                    // The serial rows below take row.transferorderpickid after this insert, so the
                    // pick row is written before its serials.
                    BaseConn.Insert(row);
                    foreach (string serialNo in pick.Serials)
                    {
                        BaseConn.Insert(new TransferOrderPickSerial { companyid = row.companyid, whid = row.whid, transferorderpickid = row.transferorderpickid, serialno = serialNo });
                    }
                }
            }
        }

        /// <summary>
        /// The picks made offline, by transfer order id.
        /// </summary>
        public static Dictionary<int, List<TransferOrderItemPick>> GetOfflineTransferOrderPicks()
        {
            lock (locker)
            {
                // Loads the company's serials once and matches them to picks in memory, rather
                // than running one query per pick.
                List<TransferOrderPickSerial> serials = BaseConn.Query<TransferOrderPickSerial>("select * from transferorderpickserial where companyid = ?", App.Settings.lastcompanyid);
                // Example: picks for orders 5, 5 and 9 give key 5 with two picks and key 9 with
                // one; an empty table gives an empty dictionary.
                return BaseConn.Query<TransferOrderPick>("select * from transferorderpick where companyid = ?", App.Settings.lastcompanyid)
                    .GroupBy(p => p.transferorderid)
                    .ToDictionary(g => g.Key, g => g.Select(p => new TransferOrderItemPick
                    {
                        TransferOrderItemId = p.transferorderitemid,
                        LocationId = p.locationid,
                        LotNumber = p.lotnumber,
                        ExpirationDate = p.expirationdate,
                        Quantity = p.quantity,
                        Serials = serials.Where(s => s.transferorderpickid == p.transferorderpickid).Select(s => s.serialno).ToList()
                    }).ToList());
            }
        }

        public static void DeleteOfflineTransferOrderPicks(int transferOrderId)
        {
            lock (locker)
            {
                // Serials go first because the subquery finds them through the pick rows that the
                // next statement removes.
                BaseConn.Execute("delete from transferorderpickserial where transferorderpickid in (select transferorderpickid from transferorderpick where companyid = ? and transferorderid = ?)",
                    App.Settings.lastcompanyid, transferOrderId);
                BaseConn.Execute("delete from transferorderpick where companyid = ? and transferorderid = ?", App.Settings.lastcompanyid, transferOrderId);
            }
        }
    }
}
