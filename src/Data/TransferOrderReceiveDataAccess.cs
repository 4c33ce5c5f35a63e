/*
 * Keeps transfer orders to receive, their tags and their lines in three zen_base tables so
 * receiving can continue offline, and converts these rows to and from the Core.Rest types. A
 * receive row gets an offline id when it is inserted. Tags and lines refer to it through
 * OfflineTransferOrderReceiveId, and lines also copy its TransferOrderId. A receive must therefore
 * be saved first, and the id it returns passed on when saving its tags and lines. Reads take the
 * company id as an argument, while saves and the bulk delete use App.Settings.lastcompanyid.
 */
using Core.Rest;
using System.Linq;

namespace Core.Data
{
    /// <summary>
    /// Transfer orders to receive kept in zen_base for offline use, with their tags and lines.
    /// A receive is found by its offline id when one is given, else by its transfer order id.
    /// </summary>
    public class TransferOrderReceiveDataAccess : BaseDataAccess
    {
        #region receives

        /// <summary>
        /// The saved receives of the company whose destination is the warehouse.
        /// </summary>
        public static List<TransferOrderReceive> GetTransferOrderReceives(int companyId, int whid)
        {
            lock (locker)
            {
                // Converted receives carry no tags or lines; read those with the
                // OfflineTransferOrderReceiveId that each receive carries.
                return BaseConn.Query<TransferOrderReceiveOffline>("select * from transferorderreceiveoffline where CompanyId = ? and DestinationWarehouseId = ?", companyId, whid)
                    .Select(ConvertOfflineTransferOrderReceiveToRest).ToList();
            }
        }

        public static TransferOrderReceiveOffline GetOfflineTransferOrderReceive(int transferOrderId, int companyId, int offlineId)
        {
            lock (locker)
            {
                // The arguments follow the placeholders: offlineId twice and transferOrderId once
                // inside the brackets. With offlineId 3 only receive 3 matches, whatever
                // transferOrderId is; with offlineId 0 the match is by transferOrderId; a negative
                // offlineId matches nothing. Returns null when nothing matches, and only one row
                // when a transfer order was saved more than once.
                return BaseConn.Query<TransferOrderReceiveOffline>("select * from transferorderreceiveoffline where CompanyId = ? and (OfflineTransferOrderReceiveId = ? and ? > 0 or TransferOrderId = ? and ? = 0)",
                    companyId, offlineId, offlineId, transferOrderId, offlineId).FirstOrDefault();
            }
        }

        /// <summary>
        /// The receive without its tags and lines.
        /// </summary>
        public static TransferOrderReceive ConvertOfflineTransferOrderReceiveToRest(TransferOrderReceiveOffline offline)
        {
            // Dates saved as DateTime.MinValue come back as that value, not as null. CancelledBy
            // is always built, with user id 0 when no user was saved.
            return new TransferOrderReceive
            {
                TransferOrderId = offline.TransferOrderId,
                OfflineTransferOrderReceiveId = offline.OfflineTransferOrderReceiveId,
                OriginWarehouse = new WarehouseMiniNewRest { WarehouseId = offline.OriginWarehouseId, WarehouseName = offline.OriginWarehouseName },
                DestinationWarehouse = new WarehouseMiniNewRest { WarehouseId = offline.DestinationWarehouseId, WarehouseName = offline.DestinationWarehouseName },
                RequiredBy = offline.RequiredBy,
                ShipVia = offline.ShipVia,
                Shipped = offline.Shipped,
                Completed = offline.Completed,
                Cancelled = offline.Cancelled,
                CancelledDate = offline.CancelledDate,
                CancelledBy = new UserMiniNewRest { UserId = offline.CancelledByUserId, UserName = offline.CancelledByUserName }
            };
        }

        /// <summary>
        /// Saves the receive (without tags and lines) and returns its offline id.
        /// </summary>
        public static int SaveTransferOrderReceive(TransferOrderReceive receive)
        {
            // A missing warehouse, date or cancelling user is stored as 0, DateTime.MinValue or
            // null, because the offline id and date columns hold plain values.
            TransferOrderReceiveOffline offline = new TransferOrderReceiveOffline
            {
                CompanyId = App.Settings.lastcompanyid,
                TransferOrderId = receive.TransferOrderId,
                OriginWarehouseId = receive.OriginWarehouse?.WarehouseId ?? 0,
                OriginWarehouseName = receive.OriginWarehouse?.WarehouseName,
                DestinationWarehouseId = receive.DestinationWarehouse?.WarehouseId ?? 0,
                DestinationWarehouseName = receive.DestinationWarehouse?.WarehouseName,
                RequiredBy = receive.RequiredBy ?? DateTime.MinValue,
                ShipVia = receive.ShipVia,
                Shipped = receive.Shipped,
                Completed = receive.Completed,
                Cancelled = receive.Cancelled,
                CancelledDate = receive.CancelledDate ?? DateTime.MinValue,
                CancelledByUserId = receive.CancelledBy?.UserId ?? 0,
                CancelledByUserName = receive.CancelledBy?.UserName
            };

            // Only the insert runs under the lock; the row object is built outside it.
            lock (locker)
            {
                BaseConn.Insert(offline);
            }

            // Taken from the object after the insert; callers pass it to SaveTagOffline and
            // SaveTransferOrderItemReceive.
            return offline.OfflineTransferOrderReceiveId;
        }

        /// <summary>
        /// Returns the number of rows updated.
        /// </summary>
        public static int UpdateTransferOrderReceive(TransferOrderReceiveOffline receive)
        {
            lock (locker)
            {
                // The row is matched by its primary key, so 0 means no stored row had that key.
                return BaseConn.Update(receive);
            }
        }

        public static void DeleteAllTransferOrderReceiveData()
        {
            lock (locker)
            {
                // All three tables are cleared for the current company under one lock, so no tag
                // or line is left pointing at a removed receive.
                BaseConn.Execute("delete from transferorderreceiveoffline where CompanyId = ?", App.Settings.lastcompanyid);
                BaseConn.Execute("delete from tagoffline where CompanyId = ?", App.Settings.lastcompanyid);
                BaseConn.Execute("delete from transferorderitemreceiveoffline where CompanyId = ?", App.Settings.lastcompanyid);
            }
        }

        #endregion

        #region tags

        public static List<Tag> GetTagsForTransferOrderReceive(int companyId, int offlineTransferOrderReceiveId)
        {
            lock (locker)
            {
                // Tags are read by company and offline receive id only, so the transfer order id
                // plays no part here.
                return BaseConn.Query<TagOffline>("select * from tagoffline where CompanyId = ? and OfflineTransferOrderReceiveId = ?", companyId, offlineTransferOrderReceiveId)
                    .Select(ConvertOfflineTagToRest).ToList();
            }
        }

        public static TagOffline GetOfflineTag(int tagId, int companyId, int offlineTransferOrderReceiveId)
        {
            lock (locker)
            {
                // Returns null when the tag is not attached to that receive.
                return BaseConn.Query<TagOffline>("select * from tagoffline where TagId = ? and CompanyId = ? and OfflineTransferOrderReceiveId = ?",
                    tagId, companyId, offlineTransferOrderReceiveId).FirstOrDefault();
            }
        }

        public static Tag ConvertOfflineTagToRest(TagOffline tag)
        {
            return new Tag { Id = tag.TagId, Name = tag.Name, Color = tag.Color };
        }

        /// <summary>
        /// There is no check for an existing copy, so saving the same tag twice for a receive
        /// stores two rows.
        /// </summary>
        public static void SaveTagOffline(Tag tag, int offlineTransferOrderReceiveId)
        {
            lock (locker)
            {
                BaseConn.Insert(new TagOffline
                {
                    CompanyId = App.Settings.lastcompanyid,
                    OfflineTransferOrderReceiveId = offlineTransferOrderReceiveId,
                    TagId = tag.Id,
                    Name = tag.Name,
                    Color = tag.Color
                });
            }
        }

        #endregion

        #region lines

        public static List<TransferOrderItemReceive> GetTransferOrderItemReceives(int companyId, int offlineTransferOrderReceiveId)
        {
            // Each element keeps its runtime type TransferOrderItemReceiveExtra; only the list's
            // element type changes.
            return GetExtendedTransferOrderItemReceives(companyId, offlineTransferOrderReceiveId).Cast<TransferOrderItemReceive>().ToList();
        }

        public static List<TransferOrderItemReceiveExtra> GetExtendedTransferOrderItemReceives(int companyId, int offlineTransferOrderReceiveId)
        {
            lock (locker)
            {
                return BaseConn.Query<TransferOrderItemReceiveOffline>("select * from transferorderitemreceiveoffline where CompanyId = ? and OfflineTransferOrderReceiveId = ?", companyId, offlineTransferOrderReceiveId)
                    .Select(ConvertOfflineTransferOrderItemReceiveToRest).ToList();
            }
        }

        /// <summary>
        /// A line of the receive: the one with offlineTransferOrderItemId when given, else the
        /// first (of the transfer order, when transferOrderId is given).
        /// </summary>
        public static TransferOrderItemReceiveOffline GetTransferOrderItemReceive(int transferOrderId, int companyId, int offlineTransferOrderReceiveId, int offlineTransferOrderItemId = 0)
        {
            lock (locker)
            {
                return BaseConn.Query<TransferOrderItemReceiveOffline>("select * from transferorderitemreceiveoffline where CompanyId = ? and OfflineTransferOrderReceiveId = ? and (? = 0 or TransferOrderId = ?) and (? = 0 or OfflineTransferOrderItemId = ?)",
                    companyId, offlineTransferOrderReceiveId, transferOrderId, transferOrderId, offlineTransferOrderItemId, offlineTransferOrderItemId).FirstOrDefault();
            }
        }

        public static TransferOrderItemReceiveExtra ConvertOfflineTransferOrderItemReceiveToRest(TransferOrderItemReceiveOffline item)
        {
            // OfflineTransferOrderItemId is carried over so that a later update can find the
            // stored line again.
            return new TransferOrderItemReceiveExtra
            {
                TransferOrderItemId = item.TransferOrderItemId,
                OfflineTransferOrderItemId = item.OfflineTransferOrderItemId,
                ItemId = item.ItemId,
                Sku = item.Sku,
                UOM = item.UOM,
                Quantity = item.Quantity,
                ShippedCount = item.ShippedCount,
                ReceivedQuantity = item.ReceivedQuantity,
                SerialNumbers = item.SerialNumbers
            };
        }

        /// <summary>
        /// Saves a line of the receive and returns its offline id.
        /// </summary>
        public static int SaveTransferOrderItemReceive(TransferOrderItemReceiveExtra item, int offlineTransferOrderReceiveId)
        {
            lock (locker)
            {
                // TransferOrderId is copied from the parent receive so that
                // GetTransferOrderItemReceive can filter lines by it; when no receive has that
                // offline id the scalar gives 0.
                TransferOrderItemReceiveOffline offline = new TransferOrderItemReceiveOffline
                {
                    CompanyId = App.Settings.lastcompanyid,
                    OfflineTransferOrderReceiveId = offlineTransferOrderReceiveId,
                    TransferOrderId = BaseConn.ExecuteScalar<int>("select TransferOrderId from transferorderreceiveoffline where OfflineTransferOrderReceiveId = ?", offlineTransferOrderReceiveId),
                    TransferOrderItemId = item.TransferOrderItemId,
                    ItemId = item.ItemId,
                    Sku = item.Sku,
                    UOM = item.UOM,
                    Quantity = item.Quantity,
                    ShippedCount = item.ShippedCount,
                    ReceivedQuantity = item.ReceivedQuantity,
                    SerialNumbers = item.SerialNumbers
                };
                BaseConn.Insert(offline);
                // The id is read inside the same lock as the insert, before any other writer can
                // run.
                return offline.OfflineTransferOrderItemId;
            }
        }

        /// <summary>
        /// Returns the number of rows updated.
        /// </summary>
        public static int UpdateTransferOrderItemReceive(TransferOrderItemReceiveOffline item)
        {
            lock (locker)
            {
                // The line is matched by its primary key, so 0 means no stored line had that key.
                return BaseConn.Update(item);
            }
        }

        #endregion
    }
}
