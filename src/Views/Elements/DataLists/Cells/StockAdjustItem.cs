using Core.Rest;

namespace Core.Views.Elements.DataLists.Cells
{
    /// <summary>
    /// One stock line of an item (location, lot, serial, expiry) as shown in the stock split list
    /// and edited on the stock adjustment page.
    /// </summary>
    public class StockAdjustItem
    {
        public int ItemId { get; set; }
        public string Sku { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Display text of the expected quantity; empty for an unexpected item.
        /// </summary>
        public string Expected { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// The location id of the line.
        /// </summary>
        public int InvId { get; set; }
        public int OfflineInvItemId { get; set; }
        public string LotNo { get; set; }
        public string SerialNo { get; set; }
        public string Date { get; set; }
        public DateTime ExactDate { get; set; }
        public double Found { get; set; }
        public double Damaged { get; set; }
        public string ItemImageSource { get; set; }
        public bool BasicItem { get; set; }
        public bool GridNeedsEditing { get; set; }
        public bool Serialized { get; set; }
        public bool TrackLot { get; set; }
        public bool Perishable { get; set; }
        public string ClientId { get; set; }
        public string ClientName { get; set; }
        public bool ItemInStock { get; set; }
        public InventoryItem Parent { get; set; }
    }
}
