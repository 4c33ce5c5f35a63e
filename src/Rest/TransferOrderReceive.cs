/*
 * Newtonsoft.Json model of a transfer order being received. Each JsonProperty maps a camel-case
 * key onto a property. The model covers origin and destination warehouses, status flags with who
 * and when for deletion and cancellation, tags and line items.
 */
using Newtonsoft.Json;

namespace Core.Rest
{
    public class TransferOrderReceive
    {
        [JsonProperty("id")]
        public int TransferOrderId { get; set; }

        [JsonProperty("originWarehouse")]
        public WarehouseMiniNewRest OriginWarehouse { get; set; }

        [JsonProperty("destinationWarehouse")]
        public WarehouseMiniNewRest DestinationWarehouse { get; set; }

        [JsonProperty("draft")]
        public bool Draft { get; set; }

        [JsonProperty("completed")]
        public bool Completed { get; set; }

        [JsonProperty("requiredBy")]
        public DateTime? RequiredBy { get; set; }

        [JsonProperty("createdDate")]
        public DateTime? CreatedDate { get; set; }

        [JsonProperty("preparedBy")]
        public UserMiniNewRest? PreparedBy { get; set; }

        [JsonProperty("preparedDate")]
        public DateTime? PreparedDate { get; set; }

        [JsonProperty("shipVia")]
        public string ShipVia { get; set; }

        /// <summary>
        /// Shipped is an int and is copied into Receivable.Shipped.
        /// </summary>
        [JsonProperty("shipped")]
        public int Shipped { get; set; }

        [JsonProperty("deleted")]
        public bool Deleted { get; set; }

        [JsonProperty("deletedBy")]
        public UserMiniNewRest? DeletedBy { get; set; }

        [JsonProperty("deletedDate")]
        public DateTime? DeletedDate { get; set; }

        [JsonProperty("cancelled")]
        public bool Cancelled { get; set; }

        [JsonProperty("cancelledBy")]
        public UserMiniNewRest? CancelledBy { get; set; }

        [JsonProperty("cancelledDate")]
        public DateTime? CancelledDate { get; set; }

        [JsonProperty("cancelledReason")]
        public string CancelledReason { get; set; }

        [JsonProperty("notes")]
        public string Notes { get; set; }

        [JsonProperty("tags")]
        public List<Tag?> Tags { get; set; }

        [JsonProperty("items")]
        public List<TransferOrderItemReceive>? Items { get; set; }

        /// <summary>
        /// This property has no JsonProperty attribute, so Newtonsoft uses its own name. Receivable
        /// copies it as the offline id.
        /// </summary>
        public int OfflineTransferOrderReceiveId { get; set; }

        /// <summary>
        /// Tags and Items start as empty lists, so they stay empty rather than null when the JSON
        /// omits those keys.
        /// </summary>
        public TransferOrderReceive()
        {
            Tags = new List<Tag?>();
            Items = new List<TransferOrderItemReceive>();
        }


    }

}
