using Core.Lang;
using Core.Rest;
using Core.ZenLocalization;
using SQLite;

namespace Core.Data
{
    // Tables of zen_base (BaseDataAccess.CreateTables): work kept on the device for offline use
    // and requests waiting to be sent. Rows carry the company they belong to.

    /// <summary>
    /// A claim or unclaim (userid 0) made offline; unused ids are 0.
    /// </summary>
    public class OfflineClaims
    {
        [PrimaryKey, AutoIncrement]
        public int offlineclaimsid { get; set; }

        public int userid { get; set; }

        public int customerorderid { get; set; }

        public int transferorderid { get; set; }

        public int cyclecountid { get; set; }

        public int offlinecyclecountid { get; set; }

        public int companyid { get; set; }
    }

    /// <summary>
    /// A pick of a customer order line made offline, to be sent later.
    /// </summary>
    public class CustomerOrderPick
    {
        [PrimaryKey, AutoIncrement]
        public int customerorderpickid { get; set; }

        public int companyid { get; set; }

        public int whid { get; set; }

        public int customerorderid { get; set; }

        public int customerorderitemid { get; set; }

        public int locationid { get; set; }

        public string lotnumber { get; set; }

        public DateTime expirationdate { get; set; }

        public double quantity { get; set; }
    }

    public class CustomerOrderPickSerial
    {
        [PrimaryKey, AutoIncrement]
        public int customerorderpickserialid { get; set; }

        public int companyid { get; set; }

        public int whid { get; set; }

        public int customerorderpickid { get; set; }

        public string serialno { get; set; }
    }

    /// <summary>
    /// A pick of a transfer order line made offline, to be sent later.
    /// </summary>
    public class TransferOrderPick
    {
        [PrimaryKey, AutoIncrement]
        public int transferorderpickid { get; set; }

        public int companyid { get; set; }

        public int whid { get; set; }

        public int transferorderid { get; set; }

        public int transferorderitemid { get; set; }

        public int locationid { get; set; }

        public string lotnumber { get; set; }

        public DateTime expirationdate { get; set; }

        public double quantity { get; set; }
    }

    public class TransferOrderPickSerial
    {
        [PrimaryKey, AutoIncrement]
        public int transferorderpickserialid { get; set; }

        public int companyid { get; set; }

        public int whid { get; set; }

        public int transferorderpickid { get; set; }

        public string serialno { get; set; }
    }

    /// <summary>
    /// An order to pick, kept for offline use (the fields of Rest.Order).
    /// </summary>
    public class OfflineOrder
    {
        [PrimaryKey, AutoIncrement]
        public int OfflineOrderId { get; set; }

        public int CompanyId { get; set; }

        public int WhId { get; set; }

        public int CustomerOrderId { get; set; }

        public int TransferOrderId { get; set; }

        public string OrderNumber { get; set; }

        public DateTime OrderedDate { get; set; }

        public string CustomerFullName { get; set; }

        /// <summary>
        /// Null in rows saved before the column existed.
        /// </summary>
        public bool? PartiallyAllocated { get; set; }

        public int PickClaimerId { get; set; }

        public int PickedCount { get; set; }

        public int DropShipCount { get; set; }

        public int OrderedCount { get; set; }
    }

    /// <summary>
    /// An allocation line of an offline customer order, stored as its JSON.
    /// </summary>
    public class OfflineCustomerOrderItem
    {
        [PrimaryKey, AutoIncrement]
        public int OfflineCustomerOrderItemId { get; set; }

        public int CompanyId { get; set; }

        public int CustomerOrderId { get; set; }

        public int CustomerOrderItemId { get; set; }

        public string ItemJson { get; set; }
    }

    /// <summary>
    /// An allocation line of an offline transfer order, stored as its JSON.
    /// </summary>
    public class OfflineTransferOrderItem
    {
        [PrimaryKey, AutoIncrement]
        public int OfflineTransferOrderItemId { get; set; }

        public int CompanyId { get; set; }

        public int TransferOrderId { get; set; }

        public int TransferOrderItemId { get; set; }

        public string ItemJson { get; set; }
    }

    /// <summary>
    /// A serial available to an offline order, at an item and location.
    /// </summary>
    public class OfflineSerial
    {
        [PrimaryKey, AutoIncrement]
        public int OfflineSerialId { get; set; }

        public int CompanyId { get; set; }

        public int CustomerOrderId { get; set; }

        public int TransferOrderId { get; set; }

        public int ItemMasterId { get; set; }

        public int LocationId { get; set; }

        public int SerialId { get; set; }

        public string SerialNumber { get; set; }
    }

    /// <summary>
    /// A cycle count kept for offline use, or made offline (MadeOffline) and not yet sent.
    /// </summary>
    public class OfflineCycleCount
    {
        [PrimaryKey, AutoIncrement]
        public int offlinecyclecountid { get; set; }

        public int CycleCountId { get; set; }

        public int CompanyId { get; set; }

        public int WarehouseId { get; set; }

        public string WarehouseName { get; set; }

        public int UserId { get; set; }

        public string UserName { get; set; }

        public bool Claimed { get; set; }

        public int ClaimerUserId { get; set; }

        public string ClaimerUserName { get; set; }

        public DateTime DateStarted { get; set; }

        public bool InProgress { get; set; }

        public bool Completed { get; set; }

        public bool Approved { get; set; }

        public bool MadeOffline { get; set; }

        public int LocationCount { get; set; }

        public int CompletedLocationCount { get; set; }

        [MaxLength(80)]
        public string NotifyEmail { get; set; }
    }

    public class OfflineCycleCountLocation
    {
        [PrimaryKey, AutoIncrement]
        public int OfflineCycleCountLocationId { get; set; }

        public int CompanyId { get; set; }

        public int CycleCountLocationId { get; set; }

        public int CycleCountId { get; set; }

        public int OfflineCycleCountId { get; set; }

        public bool Completed { get; set; }

        public int LocationId { get; set; }

        public string LocationName { get; set; }
    }

    /// <summary>
    /// An expected line of an offline cycle count location (the fields of Rest.ItemMaster).
    /// </summary>
    public class OfflineItemMaster
    {
        [PrimaryKey, AutoIncrement]
        public int OfflineItemMasterId { get; set; }

        public int CompanyId { get; set; }

        public int OfflineCycleCountLocationId { get; set; }

        public int OfflineCycleCountId { get; set; }

        public int IMasterId { get; set; }

        public string SKU { get; set; }

        public string Description { get; set; }

        public string UOM { get; set; }

        public string LotNumber { get; set; }

        public string Serial { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public double Expected { get; set; }

        public int Found { get; set; }

        public int Damaged { get; set; }

        public int Anomaly { get; set; }
    }

    /// <summary>
    /// A cycle count location completed offline; its counts are OfflineCycleCountItemCount rows.
    /// </summary>
    [Table("cyclecountlocationcomplete")]
    public class CycleCountLocationCount
    {
        [PrimaryKey, AutoIncrement]
        public int cyclecountlocationcountid { get; set; }

        public int companyid { get; set; }

        public int cyclecountid { get; set; }

        public int cyclecountlocationid { get; set; }

        public int offlinecyclecountid { get; set; }

        public int offlinecyclecountlocationid { get; set; }

        public int locationid { get; set; }
    }

    /// <summary>
    /// A count of one item line, belonging to a completed location
    /// (CycleCountLocationCountId) or to an offline stock adjustment (OfflineStockAdjustementId).
    /// </summary>
    public class OfflineCycleCountItemCount
    {
        [PrimaryKey, AutoIncrement]
        public int OfflineCycleCountItemCountId { get; set; }

        public int CompanyId { get; set; }

        public int CycleCountLocationCountId { get; set; }

        public int OfflineStockAdjustementId { get; set; }

        public int LocationId { get; set; }

        public string LocationName { get; set; }

        public int IMasterId { get; set; }

        public string LotNumber { get; set; }

        public string Serial { get; set; }

        public DateTime? ExpirationDate { get; set; }

        public double Expected { get; set; }

        public double Found { get; set; }

        public double Damaged { get; set; }
    }

    /// <summary>
    /// A stock adjustment made offline; its counted line is the OfflineCycleCountItemCount with
    /// OfflineStockAdjustementId = StockAdjustmentId.
    /// </summary>
    public class OfflineStockAdjustment
    {
        [PrimaryKey, AutoIncrement]
        public int StockAdjustmentId { get; set; }

        public int CompanyId { get; set; }

        public int InvItemId { get; set; }

        public int OfflineInvItemId { get; set; }

        public bool Unexpected { get; set; }

        public int ClientId { get; set; }
    }

    /// <summary>
    /// A cycle count location removed offline, to be removed on the server later.
    /// </summary>
    public class OfflineRemovedCycleCountLocation
    {
        [PrimaryKey, AutoIncrement]
        public int OfflineRemovedCycleCountLocationId { get; set; }

        public int CompanyId { get; set; }

        public int CycleCountId { get; set; }

        public int CycleCountLocationId { get; set; }

        public int OfflineCycleCountId { get; set; }

        public int OfflineCycleCountLocationId { get; set; }
    }

    /// <summary>
    /// A transfer order to receive, kept for offline use; Cancelled marks one cancelled offline.
    /// </summary>
    public class TransferOrderReceiveOffline
    {
        [PrimaryKey, AutoIncrement]
        public int OfflineTransferOrderReceiveId { get; set; }

        public int CompanyId { get; set; }

        public int TransferOrderId { get; set; }

        public int OriginWarehouseId { get; set; }

        public string OriginWarehouseName { get; set; }

        public int DestinationWarehouseId { get; set; }

        public string DestinationWarehouseName { get; set; }

        public DateTime RequiredBy { get; set; }

        public string ShipVia { get; set; }

        public int Shipped { get; set; }

        public bool Completed { get; set; }

        public bool Cancelled { get; set; }

        public DateTime CancelledDate { get; set; }

        public int CancelledByUserId { get; set; }

        public string CancelledByUserName { get; set; }
    }

    public class TagOffline
    {
        [PrimaryKey, AutoIncrement]
        public int OfflineTagId { get; set; }

        public int CompanyId { get; set; }

        public int OfflineTransferOrderReceiveId { get; set; }

        public int TagId { get; set; }

        public string Name { get; set; }

        public string Color { get; set; }
    }

    /// <summary>
    /// A line of an offline transfer order receive.
    /// </summary>
    public class TransferOrderItemReceiveOffline
    {
        [PrimaryKey, AutoIncrement]
        public int OfflineTransferOrderItemId { get; set; }

        public int CompanyId { get; set; }

        public int OfflineTransferOrderReceiveId { get; set; }

        public int TransferOrderId { get; set; }

        public int TransferOrderItemId { get; set; }

        public int ItemId { get; set; }

        public string Sku { get; set; }

        public string UOM { get; set; }

        public float Quantity { get; set; }

        public double ShippedCount { get; set; }

        public float ReceivedQuantity { get; set; }

        public string SerialNumbers { get; set; }
    }

    /// <summary>
    /// A transfer order request made offline; transferOrderId stays as given until it is sent.
    /// </summary>
    public class OfflineTransferOrderRequest
    {
        [PrimaryKey, AutoIncrement]
        public int offlineTransferOrderRequestId { get; set; }

        public int companyId { get; set; }

        public string transferOrderId { get; set; }

        public DateTime RequiredBy { get; set; }

        public int originWarehouseId { get; set; }

        public string originWarehouseName { get; set; }

        public int destinationWarehouseId { get; set; }

        public string destinationWarehouseName { get; set; }

        public WarehouseMini OriginWarehouse => new WarehouseMini { WarehouseId = originWarehouseId, WarehouseName = originWarehouseName };

        public WarehouseMini DestinationWarehouse => new WarehouseMini { WarehouseId = destinationWarehouseId, WarehouseName = destinationWarehouseName };
    }

    /// <summary>
    /// A line of an offline transfer order request; the page also uses it as its row model.
    /// </summary>
    public class OfflineTransferOrderRequestItems
    {
        [PrimaryKey, AutoIncrement]
        public int offlineTransferOrderRequestItemId { get; set; }

        public int offlineTransferOrderRequestId { get; set; }

        public int companyId { get; set; }

        public int imasterid { get; set; }

        public string sku { get; set; }

        public double requestCount { get; set; }

        public double stock { get; set; }

        public double stockAtRequestedWarehouse { get; set; }

        public double parLevel { get; set; }

        [Ignore]
        public int transferOrderItemId { get; set; }

        [Ignore]
        public string description { get; set; }

        [Ignore]
        public string iMasterImage { get; set; }

        public string itemImageSource => $"{App.Settings.webserviceurl}/customer/{App.Settings.lastcompanyid}/images/items/{iMasterImage}";

        public string inStockString => $"{ZenStrings.Inventory}: {stock}";

        public string atWarehouseString => $"{Lexicon.GetConcept("WAREHOUSE")}: {stockAtRequestedWarehouse}";
    }

    /// <summary>
    /// Marks an offline transfer order receive (offlineTransferOrderId) as edited, or cancelled,
    /// offline, so the change is sent later.
    /// </summary>
    public class EditedOfflineTransferOrderRequest
    {
        [PrimaryKey, AutoIncrement]
        public int editedId { get; set; }

        public int companyId { get; set; }

        public int offlineTransferOrderId { get; set; }

        public bool isCancelEdit { get; set; }

        public int userId { get; set; }

        public string userName { get; set; }
    }
}
