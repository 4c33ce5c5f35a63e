/*
 * Keeps orders claimed for picking in the offline database, together with their allocation lines
 * stored as JSON and their available serials. It also holds customer order picks that could not be
 * sent until they are replayed. Each public method does its work under the shared locker from
 * BaseDataAccess. Methods that call one another take that lock again, which a Monitor lock allows
 * on the same thread. SaveOrder writes the order row and its serials, and the Add methods write
 * its lines. The Get methods turn the rows back into Order, allocation and Serial objects.
 */
using Core.Rest;
using Newtonsoft.Json;
using System.Linq;

namespace Core.Data
{
    /// <summary>
    /// Orders to pick kept in zen_base for offline use (customer and transfer orders, their
    /// allocation lines and available serials), and customer order picks made offline. Every
    /// query is scoped to App.Settings.lastcompanyid.
    /// </summary>
    public class CustomerOrderPickDataAccess : BaseDataAccess
    {
        #region orders

        /// <summary>
        /// The orders saved at the user's warehouse; with fullyAllocated, only those not
        /// partially allocated.
        /// </summary>
        public static List<Order> GetOfflineOrders(bool fullyAllocated)
        {
            lock (locker)
            {
                // sqlite-net binds fullyAllocated as 0 or 1. With false the first test is true, so
                // every order at the warehouse is returned. With true only rows whose
                // PartiallyAllocated is 0 or null pass. A null PartiallyAllocated becomes false in
                // the result.
                return BaseConn.Query<OfflineOrder>(
                        "select * from offlineorder where CompanyId = ? and WhId = ? and (? = 0 or ifnull(PartiallyAllocated, 0) = 0)",
                        App.Settings.lastcompanyid, App.LoggedInUser.whid, fullyAllocated)
                    .Select(o => new Order
                    {
                        CustomerOrderId = o.CustomerOrderId,
                        TransferOrderId = o.TransferOrderId,
                        OrderNumber = o.OrderNumber,
                        OrderedDate = o.OrderedDate,
                        CustomerFullName = o.CustomerFullName,
                        PartiallyAllocated = o.PartiallyAllocated ?? false,
                        PickClaimerId = o.PickClaimerId,
                        PickedCount = o.PickedCount,
                        DropShipCount = o.DropShipCount,
                        OrderedCount = o.OrderedCount
                    }).ToList();
            }
        }

        /// <summary>
        /// The saved row of the order (by its customer or transfer order id), or null.
        /// </summary>
        public static OfflineOrder GetOfflineOrder(Order order)
        {
            lock (locker)
            {
                // Both ids must match, so the Order has to carry the same pair that CopyOrder
                // stored for it; with several matches the first is taken.
                return BaseConn.Query<OfflineOrder>(
                    "select * from offlineorder where CompanyId = ? and CustomerOrderId = ? and TransferOrderId = ?",
                    App.Settings.lastcompanyid, order.CustomerOrderId, order.TransferOrderId).FirstOrDefault();
            }
        }

        public static bool IsCustomerOrderSavedOffline(int customerOrderId)
        {
            lock (locker)
            {
                // Any count above zero means saved, so duplicate rows still give true.
                return BaseConn.ExecuteScalar<int>("select count(*) from offlineorder where CompanyId = ? and CustomerOrderId = ?",
                    App.Settings.lastcompanyid, customerOrderId) > 0;
            }
        }

        public static bool IsTransferOrderSavedOffline(int transferOrderId)
        {
            lock (locker)
            {
                return BaseConn.ExecuteScalar<int>("select count(*) from offlineorder where CompanyId = ? and TransferOrderId = ?",
                    App.Settings.lastcompanyid, transferOrderId) > 0;
            }
        }

        /// <summary>
        /// Stores the order's current fields in its saved row.
        /// </summary>
        public static void UpdateOfflineOrder(Order order)
        {
            lock (locker)
            {
                // The row is read back so it keeps the CompanyId and WhId that CopyOrder does not
                // touch; an order without a saved row is skipped.
                OfflineOrder offline = GetOfflineOrder(order);
                if (offline != null)
                {
                    CopyOrder(order, offline);
                    // Writes every column of the read-back row, including those left unchanged.
                    BaseConn.Update(offline);
                }
            }
        }

        public static void UpdateClaimOnOrder(Order order, int claimerId)
        {
            lock (locker)
            {
                // Changes only the claimer and leaves the other saved fields as they were; when no
                // row matches, nothing changes.
                BaseConn.Execute("update offlineorder set PickClaimerId = ? where CompanyId = ? and CustomerOrderId = ? and TransferOrderId = ?",
                    claimerId, App.Settings.lastcompanyid, order.CustomerOrderId, order.TransferOrderId);
            }
        }

        /// <summary>
        /// Removes the saved orders with their lines and serials; offline picks stay.
        /// </summary>
        public static void DeleteAllOfflineOrders()
        {
            lock (locker)
            {
                // Deletes for the whole company, not only for the user's warehouse.
                BaseConn.Execute("delete from offlineorder where CompanyId = ?", App.Settings.lastcompanyid);
                BaseConn.Execute("delete from offlinecustomerorderitem where CompanyId = ?", App.Settings.lastcompanyid);
                BaseConn.Execute("delete from offlinetransferorderitem where CompanyId = ?", App.Settings.lastcompanyid);
                BaseConn.Execute("delete from offlineserial where CompanyId = ?", App.Settings.lastcompanyid);
            }
        }

        public static void SaveClaimedCustomerOrderOffline(Order order, List<CustomerOrderItemAllocation> items, List<Serial> serials)
        {
            lock (locker)
            {
                // The order row and its serials go in first, then one JSON row per allocation
                // line; a null line list saves the order alone.
                SaveOrder(order, serials);
                foreach (CustomerOrderItemAllocation item in items ?? new List<CustomerOrderItemAllocation>())
                {
                    AddOfflineCustomerOrderItem(item);
                }
            }
        }

        public static void SaveClaimedTransferOrderOffline(Order order, List<TransferOrderItemAllocation> items, List<Serial> serials)
        {
            lock (locker)
            {
                SaveOrder(order, serials);
                foreach (TransferOrderItemAllocation item in items ?? new List<TransferOrderItemAllocation>())
                {
                    AddOfflineTransferOrderItem(item);
                }
            }
        }

        /// <summary>
        /// Inserts the order row and its serials; each serial is filed under the item and
        /// location the order's AvailableSerials list it at.
        /// </summary>
        static void SaveOrder(Order order, List<Serial> serials)
        {
            // WhId comes from the order, but GetOfflineOrders filters on the logged-in user's
            // warehouse, so an order saved for another warehouse is not listed there.
            OfflineOrder offline = new OfflineOrder
            {
                CompanyId = App.Settings.lastcompanyid,
                WhId = order.WarehouseId
            };
            CopyOrder(order, offline);
            BaseConn.Insert(offline);

            // Maps each serial id to the AvailableSerials entry that lists it; a serial listed
            // under two entries keeps the last one.
            Dictionary<int, AvailableSerials> serialPlaces = new Dictionary<int, AvailableSerials>();
            foreach (AvailableSerials available in order.AvailableSerials ?? new List<AvailableSerials>())
            {
                foreach (Serial serial in available.Serials ?? new List<Serial>())
                {
                    serialPlaces[serial.SerialId] = available;
                }
            }

            foreach (Serial serial in serials ?? new List<Serial>())
            {
                // A serial missing from AvailableSerials is stored with item and location 0. For
                // example, serial 7 listed in the entry for item 3 at location 12 is stored as (3,
                // 12), and GetAvailableSerials later groups it under that pair.
                serialPlaces.TryGetValue(serial.SerialId, out AvailableSerials place);
                BaseConn.Insert(new OfflineSerial
                {
                    CompanyId = App.Settings.lastcompanyid,
                    CustomerOrderId = order.CustomerOrderId,
                    TransferOrderId = order.TransferOrderId,
                    ItemMasterId = place?.ItemMasterId ?? 0,
                    LocationId = place?.LocationId ?? 0,
                    SerialId = serial.SerialId,
                    SerialNumber = serial.SerialNumber
                });
            }
        }

        /// <summary>
        /// Copies every order field the row keeps except CompanyId and WhId, which only SaveOrder
        /// sets; both the insert and UpdateOfflineOrder rely on this split.
        /// </summary>
        static void CopyOrder(Order order, OfflineOrder offline)
        {
            offline.CustomerOrderId = order.CustomerOrderId;
            offline.TransferOrderId = order.TransferOrderId;
            offline.OrderNumber = order.OrderNumber;
            offline.OrderedDate = order.OrderedDate;
            offline.CustomerFullName = order.CustomerFullName;
            offline.PartiallyAllocated = order.PartiallyAllocated;
            offline.PickClaimerId = order.PickClaimerId;
            offline.PickedCount = order.PickedCount;
            offline.DropShipCount = order.DropShipCount;
            offline.OrderedCount = order.OrderedCount;
        }

        #endregion

        #region allocation lines

        public static List<CustomerOrderItemAllocation> GetOfflineCustomerOrderItems(int customerOrderId)
        {
            lock (locker)
            {
                // Each line is rebuilt from its stored JSON, so every field of the allocation
                // comes back without needing a table column of its own.
                return BaseConn.Query<OfflineCustomerOrderItem>("select * from offlinecustomerorderitem where CompanyId = ? and CustomerOrderId = ?",
                        App.Settings.lastcompanyid, customerOrderId)
                    .Select(i => JsonConvert.DeserializeObject<CustomerOrderItemAllocation>(i.ItemJson)).ToList();
            }
        }

        public static void AddOfflineCustomerOrderItem(CustomerOrderItemAllocation item)
        {
            lock (locker)
            {
                // Only the ids used in lookups are columns; the whole allocation is kept in
                // ItemJson.
                BaseConn.Insert(new OfflineCustomerOrderItem
                {
                    CompanyId = App.Settings.lastcompanyid,
                    CustomerOrderId = item.CustomerOrderId,
                    CustomerOrderItemId = item.CustomerOrderItemId,
                    ItemJson = JsonConvert.SerializeObject(item)
                });
            }
        }

        public static void UpdateOfflineCustomerOrderItem(CustomerOrderItemAllocation item)
        {
            lock (locker)
            {
                // Matches by line id rather than by order id and replaces the whole JSON; a line
                // that was never saved is not added.
                BaseConn.Execute("update offlinecustomerorderitem set ItemJson = ? where CompanyId = ? and CustomerOrderItemId = ?",
                    JsonConvert.SerializeObject(item), App.Settings.lastcompanyid, item.CustomerOrderItemId);
            }
        }

        public static List<TransferOrderItemAllocation> GetOfflineTransferOrderItems(int transferOrderId)
        {
            lock (locker)
            {
                return BaseConn.Query<OfflineTransferOrderItem>("select * from offlinetransferorderitem where CompanyId = ? and TransferOrderId = ?",
                        App.Settings.lastcompanyid, transferOrderId)
                    .Select(i => JsonConvert.DeserializeObject<TransferOrderItemAllocation>(i.ItemJson)).ToList();
            }
        }

        public static void AddOfflineTransferOrderItem(TransferOrderItemAllocation item)
        {
            lock (locker)
            {
                BaseConn.Insert(new OfflineTransferOrderItem
                {
                    CompanyId = App.Settings.lastcompanyid,
                    TransferOrderId = item.TransferOrderId,
                    TransferOrderItemId = item.TransferOrderItemId,
                    ItemJson = JsonConvert.SerializeObject(item)
                });
            }
        }

        public static void UpdateOfflineTransferOrderItem(TransferOrderItemAllocation item)
        {
            lock (locker)
            {
                BaseConn.Execute("update offlinetransferorderitem set ItemJson = ? where CompanyId = ? and TransferOrderItemId = ?",
                    JsonConvert.SerializeObject(item), App.Settings.lastcompanyid, item.TransferOrderItemId);
            }
        }

        #endregion

        #region serials

        /// <summary>
        /// The order's serials by (item master id, location id).
        /// </summary>
        public static Dictionary<Tuple<int, int>, List<Serial>> GetAvailableOfflineCustomerOrderSerials(int customerOrderId)
        {
            return GetAvailableSerials("CustomerOrderId", customerOrderId);
        }

        public static Dictionary<Tuple<int, int>, List<Serial>> GetAvailableOfflineTransferOrderSerials(int transferOrderId)
        {
            return GetAvailableSerials("TransferOrderId", transferOrderId);
        }

        static Dictionary<Tuple<int, int>, List<Serial>> GetAvailableSerials(string orderColumn, int orderId)
        {
            lock (locker)
            {
                // orderColumn is spliced into the SQL text, and only the two wrappers above supply
                // it, with fixed column names. Rows are grouped by (ItemMasterId, LocationId), and
                // because Tuple compares by value, equal pairs share one dictionary entry. Serials
                // added by the Add methods below set neither field, so they fall under (0, 0).
                return BaseConn.Query<OfflineSerial>($"select * from offlineserial where CompanyId = ? and {orderColumn} = ?",
                        App.Settings.lastcompanyid, orderId)
                    .GroupBy(s => new Tuple<int, int>(s.ItemMasterId, s.LocationId))
                    .ToDictionary(g => g.Key, g => g.Select(s => new Serial { SerialId = s.SerialId, SerialNumber = s.SerialNumber }).ToList());
            }
        }

        public static void AddOfflineCustomerOrderSerial(Serial serial, int customerOrderId)
        {
            lock (locker)
            {
                BaseConn.Insert(new OfflineSerial
                {
                    CompanyId = App.Settings.lastcompanyid,
                    CustomerOrderId = customerOrderId,
                    SerialId = serial.SerialId,
                    SerialNumber = serial.SerialNumber
                });
            }
        }

        public static void AddOfflineTransferOrderSerial(Serial serial, int transferOrderId)
        {
            lock (locker)
            {
                BaseConn.Insert(new OfflineSerial
                {
                    CompanyId = App.Settings.lastcompanyid,
                    TransferOrderId = transferOrderId,
                    SerialId = serial.SerialId,
                    SerialNumber = serial.SerialNumber
                });
            }
        }

        public static void UpdateOfflineOrderSerial(Serial serial, int customerOrderId, int transferOrderId = 0)
        {
            lock (locker)
            {
                // Company, serial and both order ids must all match; transferOrderId defaults to
                // 0, which fits rows whose TransferOrderId is 0.
                BaseConn.Execute("update offlineserial set SerialNumber = ? where CompanyId = ? and SerialId = ? and CustomerOrderId = ? and TransferOrderId = ?",
                    serial.SerialNumber, App.Settings.lastcompanyid, serial.SerialId, customerOrderId, transferOrderId);
            }
        }

        #endregion

        #region offline picks

        /// <summary>
        /// True when the serial is in a customer order pick made offline and not yet sent.
        /// </summary>
        public static bool IsSerialScanned(string serialNo)
        {
            lock (locker)
            {
                // Looks across every offline pick of the company, whatever the order or warehouse.
                return BaseConn.ExecuteScalar<int>("select count(*) from customerorderpickserial where companyid = ? and serialno = ?",
                    App.Settings.lastcompanyid, serialNo) > 0;
            }
        }

        /// <summary>
        /// Keeps picks that could not be sent, with their serials, until they are replayed.
        /// </summary>
        public static void SaveOfflineCustomerOrderPicks(int customerOrderId, List<CustomerOrderItemPick> picks)
        {
            lock (locker)
            {
                // Each pick becomes its own row, so two picks of the same line stay separate.
                foreach (CustomerOrderItemPick pick in picks)
                {
                    CustomerOrderPick row = new CustomerOrderPick
                    {
                        companyid = App.Settings.lastcompanyid,
                        whid = App.LoggedInUser.whid,
                        customerorderid = customerOrderId,
                        customerorderitemid = pick.CustomerOrderItemId,
                        locationid = pick.LocationId,
                        lotnumber = pick.LotNumber,
                        expirationdate = pick.ExpirationDate,
                        quantity = pick.Quantity
                    };
                    // row.customerorderpickid is read after the insert, so each serial row refers
                    // to the id the pick row holds once stored.
                    BaseConn.Insert(row);
                    // One serial row per scanned serial number, each also carrying the pick's
                    // company and warehouse.
                    foreach (string serialNo in pick.Serials)
                    {
                        BaseConn.Insert(new CustomerOrderPickSerial { companyid = row.companyid, whid = row.whid, customerorderpickid = row.customerorderpickid, serialno = serialNo });
                    }
                }
            }
        }

        /// <summary>
        /// The picks made offline, by customer order id.
        /// </summary>
        public static Dictionary<int, List<CustomerOrderItemPick>> GetOfflineCustomerOrderPicks()
        {
            lock (locker)
            {
                // All serials are read once and matched to their pick in memory. A pick without
                // serials gets an empty list, and an order with no picks has no key.
                List<CustomerOrderPickSerial> serials = BaseConn.Query<CustomerOrderPickSerial>("select * from customerorderpickserial where companyid = ?", App.Settings.lastcompanyid);
                return BaseConn.Query<CustomerOrderPick>("select * from customerorderpick where companyid = ?", App.Settings.lastcompanyid)
                    .GroupBy(p => p.customerorderid)
                    .ToDictionary(g => g.Key, g => g.Select(p => new CustomerOrderItemPick
                    {
                        CustomerOrderItemId = p.customerorderitemid,
                        LocationId = p.locationid,
                        LotNumber = p.lotnumber,
                        ExpirationDate = p.expirationdate,
                        Quantity = p.quantity,
                        Serials = serials.Where(s => s.customerorderpickid == p.customerorderpickid).Select(s => s.serialno).ToList()
                    }).ToList());
            }
        }

        /// <summary>
        /// Drops the order's offline picks once they are sent.
        /// </summary>
        public static void DeleteOfflineCustomerOrderPicks(int customerOrderId)
        {
            lock (locker)
            {
                // Serials are deleted first because their subquery finds them through the pick
                // rows; deleting the picks first would leave these serials with nothing to match.
                BaseConn.Execute("delete from customerorderpickserial where customerorderpickid in (select customerorderpickid from customerorderpick where companyid = ? and customerorderid = ?)",
                    App.Settings.lastcompanyid, customerOrderId);
                BaseConn.Execute("delete from customerorderpick where companyid = ? and customerorderid = ?", App.Settings.lastcompanyid, customerOrderId);
            }
        }

        #endregion
    }
}
