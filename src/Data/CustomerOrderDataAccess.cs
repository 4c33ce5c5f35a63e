/*
 * Records picks for customer and transfer orders received from the REST layer into the local
 * inventory database, through the inherited InventoryConn and locker. Each pick item becomes one
 * PickedItem row stamped with the logged-in user and the current UTC time. Each of its serials
 * found locally is tagged with the order item it is reserved for. The whole batch runs under one
 * lock, so other locker users wait until every item is written.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using System.Linq;

namespace Core.Data
{
    public class CustomerOrderDataAccess : InventoryDataAccess
    {
        /// <summary>
        /// Returns every customerorder row, with no filtering.
        /// </summary>
        public static List<CustomerOrder> GetCustomerOrders()
        {
            lock (locker)
            {
                return InventoryConn.Query<CustomerOrder>("select * from customerorder");
            }
        }

        /// <summary>
        /// customerOrderId goes on every row, while each row carries its own item id; for two items
        /// holding serials A and B, two PickedItem rows are inserted, and A and B each get their
        /// own item's CustomerOrderItemId.
        /// </summary>
        public static void SaveCustomerOrderPickFromRest(int customerOrderId, List<Core.Rest.CustomerOrderItemPick> items)
        {
            lock (locker)
            {
                foreach (Core.Rest.CustomerOrderItemPick item in items)
                {
                    PickedItem pick = new PickedItem();
                    pick.pickedby = App.LoggedInUser.userid;
                    pick.customerorderid = customerOrderId;
                    pick.customerorderitemid = item.CustomerOrderItemId;
                    pick.pickedfromlocationid = item.LocationId;
                    pick.lotnumber = item.LotNumber;
                    pick.expirydate = item.ExpirationDate;
                    pick.pickedquantity = item.Quantity;
                    pick.pickeddate = DateTime.UtcNow;

                    InventoryConn.Insert(pick);

                    //mark the serials as reserved
                    if (item.Serials.Count > 0)
                    {
                        foreach (string serial in item.Serials)
                        {
                            // A serial the server holds but the last download lacks has no row to mark.
                            Serial serialObj = InventoryConn.Query<Serial>("select * from serials where serialno = ?", serial).FirstOrDefault();
                            if (serialObj != null)
                            {
                                // Stores the order item id, not the order id, in
                                // reservefororderid.
                                serialObj.reservefororderid = item.CustomerOrderItemId;
                                InventoryConn.Update(serialObj);
                            }
                        }
                    }
                }
            }
        }

	    /// <summary>
	    /// Follows the customer-order flow, filling the transfer fields and reservefortransferid
	    /// instead.
	    /// </summary>
	    public static void SaveTransferOrderPickFromRest(int transferOrderId, List<Core.Rest.TransferOrderItemPick> items)
	    {
		    lock (locker)
		    {
			    foreach (Core.Rest.TransferOrderItemPick item in items)
			    {
				    PickedItem pick = new PickedItem();
				    pick.pickedby = App.LoggedInUser.userid;
				    pick.transferorderid = transferOrderId;
				    pick.transferorderitemid = item.TransferOrderItemId;
				    pick.pickedfromlocationid = item.LocationId;
				    pick.lotnumber = item.LotNumber;
				    pick.expirydate = item.ExpirationDate;
				    pick.pickedquantity = item.Quantity;
				    pick.pickeddate = DateTime.UtcNow;
        
				    InventoryConn.Insert(pick);

				    //mark the serials as reserved
				    if (item.Serials.Count > 0)
				    {
					    foreach (string serial in item.Serials)
					    {
						    // A serial with no local row is skipped silently; if several rows
						    // share a serial number, only the first returned is updated.
						    Serial serialObj = InventoryConn.Query<Serial>("select * from serials where serialno = ?", serial).FirstOrDefault();
						    if (serialObj != null)
						    {
							    serialObj.reservefortransferid = item.TransferOrderItemId;
							    InventoryConn.Update(serialObj);
						    }
					    }
				    }
			    }
		    }
	    }

    }
}
