/*
 * Keeps transfer-order requests made offline in the base database, scoped by
 * App.Settings.lastcompanyid, and converts them to and from the REST models. Saving inserts a
 * header row, reads back its generated id, then inserts item rows pointing at that id. Reading
 * loads the current company's headers and each header's items before mapping both to REST objects.
 * Edited requests live in a separate table, stored once per offlineTransferOrderId. Deletes run
 * per company, either for all requests or for one id, and remove headers and items together.
 */
using Core.Rest;

namespace Core.Data
{
    public class TransferOrderRequestDataAccess : BaseDataAccess
    {
        public TransferOrderRequestDataAccess()
        {
        }

        /// <summary>
        /// The conversion stamps the current company and the id readback filters on it, so
        /// lastcompanyid must not change between the two steps.
        /// </summary>
        public static void SaveTransferOrderRequest(Core.Rest.TransferOrderRequest orderRequest)
        {
            OfflineTransferOrderRequest offlineOrderRequest = ConvertRestOrderRequestToOffline(orderRequest);

            int offlineOrderRequestId = 0;
            lock (locker)
            {
                // The insert and the readback share one lock, so another save taking locker cannot
                // add a newer row in between; the newest rowid for this company is taken as the
                // new id.
                BaseDataAccess.BaseConn.Insert(offlineOrderRequest);

                //get the last offlineTransferOrderRequestId
                offlineOrderRequestId = BaseDataAccess.BaseConn
                    .Query<OfflineTransferOrderRequest>("select offlineTransferOrderRequestId from offlinetransferorderrequest where companyId = ? order by rowid desc limit 1", offlineOrderRequest.companyId).First()
                    .offlineTransferOrderRequestId;
            }

            //convert and save the items
            List<OfflineTransferOrderRequestItems> orderItems = ConvertRestOrderRequestItemsToOffline(orderRequest.items, offlineOrderRequestId);
            // The items take a separate lock, so other locker users may run between the header
            // insert and the item inserts.
            lock (locker)
            {
                foreach (OfflineTransferOrderRequestItems item in orderItems)
                {
                    BaseDataAccess.BaseConn.Insert(item);
                }
            }

        }

        /// <summary>
        /// Dates and warehouse ids and names copy straight across; companyId comes from settings,
        /// not from the request.
        /// </summary>
        public static OfflineTransferOrderRequest ConvertRestOrderRequestToOffline(Core.Rest.TransferOrderRequest orderRequest)
        {
            return new OfflineTransferOrderRequest
            {
                RequiredBy = orderRequest.requiredBy,
                originWarehouseId = orderRequest.originWarehouseId,
                originWarehouseName = orderRequest.originWarehouseName,
                destinationWarehouseId = orderRequest.destinationWarehouseId,
                destinationWarehouseName = orderRequest.destinationWarehouseName,
                transferOrderId = orderRequest.TransferOrderId,
                companyId = App.Settings.lastcompanyid
            };
        }

        /// <summary>
        /// Each REST item becomes one row tied to offlineOrderRequestId, keeping its stock,
        /// origin-warehouse stock and par level; an empty list gives no rows.
        /// </summary>
        public static List<OfflineTransferOrderRequestItems> ConvertRestOrderRequestItemsToOffline(List<Core.Rest.TransferOrderRequestItem> restItems, int offlineOrderRequestId)
        {
            List<OfflineTransferOrderRequestItems> offlineItems = new List<OfflineTransferOrderRequestItems>();

            foreach (Core.Rest.TransferOrderRequestItem restItem in restItems)
            {
                offlineItems.Add(new OfflineTransferOrderRequestItems
                {
                    imasterid = restItem.itemId,
                    sku = restItem.sku,
                    requestCount = restItem.quantity,
                    companyId = App.Settings.lastcompanyid,
                    offlineTransferOrderRequestId = offlineOrderRequestId,
                    stock = restItem.instock,
                    stockAtRequestedWarehouse = restItem.originwarehousestock,
                    parLevel = restItem.parlevel
                });
            }

            return offlineItems;
        }

        /// <summary>
        /// Warehouse ids and names are read from the OriginWarehouse and DestinationWarehouse
        /// objects, so those must be set on each loaded row. Items are fetched with one query per
        /// request, each taking the lock separately.
        /// </summary>
        public static List<Core.Rest.TransferOrderRequest> ConvertOfflineOrderRequestsToRest(List<OfflineTransferOrderRequest> orders)
        {
            List<Core.Rest.TransferOrderRequest> restRequests = new List<Core.Rest.TransferOrderRequest>();

            foreach (OfflineTransferOrderRequest offlineRequest in orders)
            {
                restRequests.Add(new Core.Rest.TransferOrderRequest
                {
                    requiredBy = offlineRequest.RequiredBy,
                    originWarehouseId = offlineRequest.OriginWarehouse.WarehouseId,
                    originWarehouseName = offlineRequest.OriginWarehouse.WarehouseName,
                    destinationWarehouseId = offlineRequest.DestinationWarehouse.WarehouseId,
                    destinationWarehouseName = offlineRequest.DestinationWarehouse.WarehouseName,
                    TransferOrderId = offlineRequest.transferOrderId,
                    OfflineRequestId = offlineRequest.offlineTransferOrderRequestId,
                    items = ConvertOfflineRequestItemsToRest(GetOfflineTransferOrderRequestItems(offlineRequest.offlineTransferOrderRequestId))
                });
            }

            return restRequests;
        }

        public static List<OfflineTransferOrderRequestItems> GetOfflineTransferOrderRequestItems(int offlineTransferOrderRequestId)
        {
            lock (locker)
            {
                // Filtering on company as well as id keeps another company's items with the same
                // id out.
                return BaseDataAccess.BaseConn.Query<OfflineTransferOrderRequestItems>("select * from offlinetransferorderrequestitems where offlineTransferOrderRequestId = ? and companyId = ?", offlineTransferOrderRequestId, App.Settings.lastcompanyid);
            }
        }

        /// <summary>
        /// Only item id, sku and quantity are mapped; stock and par level stay in the local row.
        /// </summary>
        public static List<Core.Rest.TransferOrderRequestItem> ConvertOfflineRequestItemsToRest(List<OfflineTransferOrderRequestItems> items)
        {
            List<Core.Rest.TransferOrderRequestItem> restItems = new List<Core.Rest.TransferOrderRequestItem>();

            foreach (OfflineTransferOrderRequestItems item in items)
            {
                restItems.Add(new Core.Rest.TransferOrderRequestItem
                {
                    itemId = item.imasterid,
                    sku = item.sku,
                    quantity = item.requestCount
                });
            }

            return restItems;
        }

        public static List<OfflineTransferOrderRequest> GetOfflineTransferOrderRequests()
        {
            List<OfflineTransferOrderRequest> orders = new List<OfflineTransferOrderRequest>();
                
            lock (locker)
            {
                orders = BaseDataAccess.BaseConn.Query<OfflineTransferOrderRequest>("select * from offlinetransferorderrequest where companyId = ?", App.Settings.lastcompanyid);
            }

            return orders;
        }

        /// <summary>
        /// Loads the current company's headers, then converts them, items included, to REST
        /// requests.
        /// </summary>
        public static List<Core.Rest.TransferOrderRequest> GetTransferOrderRequests()
        {
            List<OfflineTransferOrderRequest> orders = GetOfflineTransferOrderRequests();

            return ConvertOfflineOrderRequestsToRest(orders);
        }

	    //delete all
	    public static void DeleteTransferOrderRequest()
	    {
			lock (locker)
			{
				// Headers and items are cleared under the same lock, so no locker-holding reader
				// sees items whose header is gone.
				BaseDataAccess.BaseConn.Query<OfflineTransferOrderRequest>("delete from offlinetransferorderrequest where companyId = ?", App.Settings.lastcompanyid);
				BaseDataAccess.BaseConn.Query<OfflineTransferOrderRequestItems>("delete from offlinetransferorderrequestitems where companyId = ?", App.Settings.lastcompanyid);
			}
	    }


	    //delete by id
	    public static void DeleteTransferOrderRequestById(int offlineId)
	    {
		    lock (locker)
		    {
				// Both deletes match the company as well as the id, so a row of another company
				// with that id is left alone.
				BaseDataAccess.BaseConn.Query<OfflineTransferOrderRequest>("delete from offlinetransferorderrequest where companyId = ? and offlineTransferOrderRequestId = ?", App.Settings.lastcompanyid, offlineId);
				BaseDataAccess.BaseConn.Query<OfflineTransferOrderRequestItems>("delete from offlinetransferorderrequestitems where companyId = ? and offlineTransferOrderRequestId = ?", App.Settings.lastcompanyid, offlineId);
		    }
		}

        /// <summary>
        /// Inserts only when the current company has no edited row with the same
        /// offlineTransferOrderId; a repeated save is ignored, not merged. The nested lock in the
        /// lookup works because C# locks are reentrant on the same thread.
        /// </summary>
        public static void SaveEditedTransferOrderRequest(EditedOfflineTransferOrderRequest transferOrderRequest)
        {
            lock (locker)
            {
	            //check if orderid exists in database
				EditedOfflineTransferOrderRequest? existingRequest = GetEditedOfflineTransferOrderRequestById(transferOrderRequest.offlineTransferOrderId);
				if (existingRequest == null)
				{
					BaseConn.Insert(transferOrderRequest);
	            }
			}
        }

        /// <summary>
        /// Returns null when the current company has no edited row for that id.
        /// </summary>
        public static EditedOfflineTransferOrderRequest? GetEditedOfflineTransferOrderRequestById(int offlineTransferOrderId)
        {
            lock (locker)
            {
                return BaseConn
	                .Query<EditedOfflineTransferOrderRequest>(
		                "select * from editedofflinetransferorderrequest where companyId = ? and offlineTransferOrderId = ?",
		                App.Settings.lastcompanyid, offlineTransferOrderId).FirstOrDefault();
            }
        }

        public static List<EditedOfflineTransferOrderRequest> GetEditedTransferOrderRequests()
        {
	        lock (locker)
	        {
		        return BaseConn.Query<EditedOfflineTransferOrderRequest>(
			        "select * from editedofflinetransferorderrequest where companyId = ?",
			        App.Settings.lastcompanyid);
	        }
        }

        public static void DeleteEditedTransferOrderRequests()
		{
			lock (locker)
			{
				// Clears every edited request of the current company; the value is passed through
				// the ? parameter.
				BaseDataAccess.BaseConn.Query<EditedOfflineTransferOrderRequest>(
					$"delete from editedofflinetransferorderrequest where companyId = ?",
					App.Settings.lastcompanyid);
			}
		}

	    /// <summary>
	    /// Matches editedId, the edited table's own id, rather than offlineTransferOrderId.
	    /// </summary>
	    public static void DeleteEditedTransferOrderRequestById(int editId)
	    {
		    lock (locker)
		    {
			    BaseDataAccess.BaseConn.Query<EditedOfflineTransferOrderRequest>(
				    $"delete from editedofflinetransferorderrequest where companyId = ? and editedId = ?",
				    App.Settings.lastcompanyid, editId);
		    }
	    }

	}
}
