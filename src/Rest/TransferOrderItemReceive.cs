using Newtonsoft.Json;

namespace Core.Rest
{
    /// <summary>
    /// A line of a transfer order of the new API. offlineTransferOrderItemId is the local row.
    /// </summary>
    public class TransferOrderItemReceive
    {
        [JsonProperty("id")]
        public int TransferOrderItemId { get; set; }
        [JsonProperty("itemId")]
        public int ItemId { get; set; }
        [JsonProperty("sku")]
        public string Sku { get; set; }
        [JsonProperty("uom")]
        public string UOM { get; set; }
        [JsonProperty("quantity")]
        public float Quantity { get; set; }
        [JsonProperty("shippedCount")]
        public double ShippedCount { get; set; }
        [JsonIgnore]
        public int offlineTransferOrderItemId { get; set; }
    }

    /// <summary>
    /// A transfer order line with what is being received: quantity and comma separated serials.
    /// </summary>
    public class TransferOrderItemReceiveExtra : TransferOrderItemReceive
    {
        /// <summary>
        /// The same value as offlineTransferOrderItemId.
        /// </summary>
        [JsonIgnore]
        public int OfflineTransferOrderItemId
        {
            get { return offlineTransferOrderItemId; }
            set { offlineTransferOrderItemId = value; }
        }
        public float ReceivedQuantity { get; set; }
        public string SerialNumbers { get; set; }

        /// <summary>
        /// Copies the line; with null an empty line is made.
        /// </summary>
        public TransferOrderItemReceiveExtra(TransferOrderItemReceive item = null)
        {
            if (item != null)
            {
                TransferOrderItemId = item.TransferOrderItemId;
                ItemId = item.ItemId;
                Sku = item.Sku;
                UOM = item.UOM;
                Quantity = item.Quantity;
                ShippedCount = item.ShippedCount;
                offlineTransferOrderItemId = item.offlineTransferOrderItemId;
            }
        }
    }

    public class Tag
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("color")]
        public string Color { get; set; }
    }

    /// <summary>
    /// The answer to creating, editing or cancelling a transfer order; an error body leaves
    /// TransferOrderId at 0.
    /// </summary>
    public class TransferOrderResponse
    {
        [JsonProperty("id")]
        public int TransferOrderId { get; set; }
    }
}
