using System.Collections.ObjectModel;
using Core.Data;
using Core.Views.Elements.DataLists.Cells;
using Newtonsoft.Json;

namespace Core.Rest
{
    /// <summary>
    /// A stock row of the old API: flat item fields for the item list, nested Item and Location
    /// for the per-warehouse inventory download.
    /// </summary>
    public class InventoryItem
    {
        [JsonProperty("imasterid")]
        public int IMasterId { get; set; }
        [JsonProperty("sku")]
        public string SKU { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("category")]
        public string Category { get; set; }
        [JsonProperty("upc")]
        public string UPC { get; set; }
        [JsonProperty("lotnumber")]
        public string LotNumber { get; set; }
        [JsonProperty("locationid")]
        public int LocationId { get; set; }
        [JsonProperty("instock")]
        public double InStock { get; set; }
        [JsonProperty("allocated")]
        public double Allocated { get; set; }
        [JsonProperty("item")]
        public InventoryItemMaster Item { get; set; }
        [JsonProperty("location")]
        public LocationMini Location { get; set; }
        [JsonProperty("userfield1")]
        public string Userfield1 { get; set; }
        [JsonProperty("userfield2")]
        public string Userfield2 { get; set; }
        [JsonProperty("userfield3")]
        public string Userfield3 { get; set; }
        [JsonProperty("userfield4")]
        public string Userfield4 { get; set; }
        [JsonProperty("userfield5")]
        public string Userfield5 { get; set; }
        public int ColorIndex { get; set; }
        /// <summary>
        /// The per-location rows shown in the stock adjust popup.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<StockAdjustItem> Children { get; set; }
    }

    public class InventoryItemMaster
    {
        [JsonProperty("imasterid")]
        public int IMasterId { get; set; }
        [JsonProperty("sku")]
        public string SKU { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("category")]
        public CategoryMini Category { get; set; }
    }

    public class CategoryMini
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Stock of one item at one location. LocationId comes as text.
    /// </summary>
    public class InventoryItemLocation
    {
        [JsonProperty("locationid")]
        public string LocationId { get; set; }
        [JsonProperty("location")]
        public string Location { get; set; }
        [JsonProperty("quantity")]
        public double Quantity { get; set; }
        public int ColorIndex { get; set; }
    }

    /// <summary>
    /// One stock record of an item (location, lot, expiry, serial). ExpiryDate is
    /// DateTime.MinValue when there is none; OfflineInvItemId is the local inv item row.
    /// </summary>
    public class InventoryStockAdjustItem
    {
        [JsonProperty("invitemid")]
        public int InvItemId { get; set; }
        public int OfflineInvItemId { get; set; }
        [JsonProperty("imasterid")]
        public int IMasterId { get; set; }
        [JsonProperty("locationid")]
        public string LocationId { get; set; }
        [JsonProperty("targetlocationid")]
        public string TargetLocationId { get; set; }
        [JsonProperty("location")]
        public string Location { get; set; }
        [JsonProperty("lotnumber")]
        public string LotNumber { get; set; }
        [JsonProperty("serialno")]
        public string SerialNo { get; set; }
        [JsonProperty("serialized")]
        public bool Serialized { get; set; }
        [JsonProperty("expirydate")]
        public DateTime ExpiryDate { get; set; }
        [JsonProperty("expected")]
        public double Expected { get; set; }
        [JsonProperty("clientid")]
        public string ClientId { get; set; }
        [JsonProperty("clientname")]
        public string ClientName { get; set; }
    }

    /// <summary>
    /// Body of POST rest/cycle-counts/adjustments/: Found and Damaged counted against Expected for
    /// one stock record (InvItemId 0 for an unexpected item). StockAdjustmentId is the key of the
    /// row kept offline until it is sent.
    /// </summary>
    public class StockAdjustment
    {
        [JsonIgnore]
        public int StockAdjustmentId { get; set; }
        [JsonProperty("invItemId")]
        public int InvItemId { get; set; }
        [JsonProperty("offlineInvItemId")]
        public int OfflineInvItemId { get; set; }
        [JsonProperty("itemId")]
        public int ItemId { get; set; }
        [JsonProperty("locationId")]
        public int LocationId { get; set; }
        [JsonProperty("lotNumber")]
        public string LotNumber { get; set; }
        [JsonProperty("expirationDate")]
        public DateTime? ExpirationDate { get; set; }
        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }
        [JsonProperty("expected")]
        public double Expected { get; set; }
        [JsonProperty("found")]
        public double Found { get; set; }
        [JsonProperty("damaged")]
        public double Damaged { get; set; }
        [JsonProperty("unexpected")]
        public bool Unexpected { get; set; }
        [JsonProperty("clientId")]
        public int ClientId { get; set; }
    }

    /// <summary>
    /// A page of rest/inventory/serials.
    /// </summary>
    public class InvItemsRestObjectList
    {
        [JsonProperty("inventory")]
        public List<InvItemsRestObject> inventory { get; set; }
    }
}
