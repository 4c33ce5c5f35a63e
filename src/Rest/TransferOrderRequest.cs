/*
 * Models a transfer order request between two warehouses with its item lines. It also holds a
 * small record telling whether an offline entry is a request or a receipt.
 */
namespace Core.Rest
{
    public class TransferOrderRequest
    {
        public int originWarehouseId { get; set; }
        public string originWarehouseName { get; set; }
        public int destinationWarehouseId { get; set; }
        public string destinationWarehouseName { get; set; }
        public DateTime requiredBy { get; set; }
        /// <summary>
        /// Read-only view of requiredBy.
        /// </summary>
        public DateTime RequiredBy { get { return this.requiredBy; } }
        public string notes { get; set; }
        /// <summary>
        /// TransferOrderId is a string here, while TransferOrderReceive.TransferOrderId is an int.
        /// </summary>
        public string TransferOrderId { get; set; }
        /// <summary>
        /// Each get builds a new WarehouseMini from the flat id and name fields, so changes made to
        /// the returned object are not kept.
        /// </summary>
        public WarehouseMini OriginWarehouse
        {
            get
            {
                return new WarehouseMini { WarehouseId = this.originWarehouseId, WarehouseName = this.originWarehouseName };
            }
        }
        public WarehouseMini DestinationWarehouse
        {
            get
            {
                return new WarehouseMini { WarehouseId = this.destinationWarehouseId, WarehouseName = this.destinationWarehouseName };
            }
        }
        /// <summary>
        /// No constructor sets items, so it stays null until it is assigned.
        /// </summary>
        public List<TransferOrderRequestItem> items { get; set; }
        public int OfflineTransferOrderId { get; set; }
        public int OfflineRequestId { get; set; }
        public TransferOrderRequestOrReceive RequestOrReceive { get; set; }
    }
    public class TransferOrderRequestOrReceive
    {
        public int offlineId { get; set; }
        public bool isRequest { get; set; }
    }
    public class TransferOrderRequestItem
    {
        public int itemId { get; set; }
        public string sku { get; set; }
        public double quantity { get; set; }
        public double parlevel { get; set; }
        public double instock { get; set; }
        public double originwarehousestock { get; set; }

        public int id { get; set; }
    }
}
