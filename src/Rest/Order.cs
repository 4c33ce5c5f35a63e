/*
 * Reads the old API's customer and transfer orders and flattens either kind into one Order row for
 * the pick list. The Order constructors copy the shared fields and cast the double counts to int.
 * Each order carries allocation lines saying what to pick at which location and lot. It also
 * carries AvailableSerials lists of the serials in stock for each allocated item and location.
 * CustomerOrderItemPick and TransferOrderItemPick are the bodies sent back for each pick, and
 * ItemMaster is the same class the cycle counts use.
 */
using Newtonsoft.Json;

namespace Core.Rest
{
    /// <summary>
    /// A customer or transfer order as the pick list shows it. Exactly one of CustomerOrderId and
    /// TransferOrderId is above 0.
    /// </summary>
    public class Order
    {
        /// <summary>
        /// Each constructor sets only its own id and its own item list; the other id stays 0 and
        /// the other list stays null.
        /// </summary>
        public int CustomerOrderId { get; set; }
        public int TransferOrderId { get; set; }
        public string OrderNumber { get; set; }
        /// <summary>
        /// For a transfer order this holds CreatedDate, since a transfer order has no ordered date.
        /// </summary>
        public DateTime OrderedDate { get; set; }
        /// <summary>
        /// For a transfer order this holds the destination warehouse's name, or null when
        /// DestinationWarehouse is missing.
        /// </summary>
        public string CustomerFullName { get; set; }
        /// <summary>The warehouse it is picked in.</summary>
        public int WarehouseId { get; set; }
        public bool PartiallyAllocated { get; set; }
        public int PickClaimerId { get; set; }
        /// <summary>
        /// The cast truncates toward zero, so a picked count of 2.75 becomes 2. An order with
        /// fractional quantities therefore shows lower counts here than in its source.
        /// </summary>
        public int PickedCount { get; set; }
        public int DropShipCount { get; set; }
        public int OrderedCount { get; set; }
        /// <summary>
        /// The constructors assign the source's list objects rather than copies, so an allocation
        /// line changed through the Order also changes in the CustomerOrder or TransferOrder it
        /// came from.
        /// </summary>
        public List<CustomerOrderItemAllocation> COItems { get; set; }
        public List<TransferOrderItemAllocation> TOItems { get; set; }
        public List<AvailableSerials> AvailableSerials { get; set; }

        /// <summary>
        /// Leaves both ids at 0, every list null and OrderedDate at DateTime.MinValue, so the
        /// caller must fill what the pick list needs.
        /// </summary>
        public Order()
        {
        }

        public Order(CustomerOrder order)
        {
            CustomerOrderId = order.CustomerOrderId;
            OrderNumber = order.OrderNumber;
            OrderedDate = order.OrderedDate;
            CustomerFullName = order.CustomerFullName;
            // A customer order without a warehouse object gets 0 rather than throwing.
            WarehouseId = order.Warehouse?.WarehouseId ?? 0;
            PartiallyAllocated = order.PartiallyAllocated;
            PickClaimerId = order.PickClaimerId;
            PickedCount = (int)order.PickedCount;
            DropShipCount = (int)order.DropShipCount;
            OrderedCount = (int)order.OrderedCount;
            COItems = order.Items;
            AvailableSerials = order.AvailableSerials;
        }

        /// <summary>
        /// A transfer order is numbered by its id and shown with its destination warehouse.
        /// </summary>
        public Order(TransferOrder order)
        {
            TransferOrderId = order.TransferOrderId;
            // Transfer orders have no separate number, so id 1042 is shown as "1042".
            OrderNumber = order.TransferOrderId.ToString();
            OrderedDate = order.CreatedDate;
            CustomerFullName = order.DestinationWarehouse?.WarehouseName;
            // The origin warehouse is the one picked from; a missing origin gives 0, as in the
            // customer order constructor.
            WarehouseId = order.OriginWarehouse?.WarehouseId ?? 0;
            PartiallyAllocated = order.PartiallyAllocated;
            PickClaimerId = order.PickClaimerId;
            PickedCount = (int)order.PickedCount;
            DropShipCount = (int)order.DropShipCount;
            OrderedCount = (int)order.OrderedCount;
            TOItems = order.Items;
            AvailableSerials = order.AvailableSerials;
        }
    }

    /// <summary>
    /// Counts of an order's quantities, kept as doubles with no conversion, unlike the int counts
    /// on Order.
    /// </summary>
    public class OrderCount
    {
        [JsonProperty("allocatedcount")]
        public double AllocatedCount { get; set; }
        [JsonProperty("dropshipcount")]
        public double DropShipCount { get; set; }
        [JsonProperty("nonmaterialcount")]
        public double NonMaterialCount { get; set; }
        [JsonProperty("orderedcount")]
        public double OrderedCount { get; set; }
        [JsonProperty("pickedcount")]
        public double PickedCount { get; set; }
        [JsonProperty("shippedcount")]
        public double ShippedCount { get; set; }
    }

    /// <summary>
    /// A customer order of the old API; Items are its allocation lines.
    /// </summary>
    public class CustomerOrder
    {
        [JsonProperty("customerorderid")]
        public int CustomerOrderId { get; set; }
        [JsonProperty("ordernumber")]
        public string OrderNumber { get; set; }
        [JsonProperty("ordereddate")]
        public DateTime OrderedDate { get; set; }
        [JsonProperty("customerfullname")]
        public string CustomerFullName { get; set; }
        /// <summary>
        /// May be absent in the JSON; Order(CustomerOrder) turns that into WarehouseId 0.
        /// </summary>
        [JsonProperty("warehouse")]
        public WarehouseMini Warehouse { get; set; }
        [JsonProperty("partiallyallocated")]
        public bool PartiallyAllocated { get; set; }
        [JsonProperty("pickclaimerid")]
        public int PickClaimerId { get; set; }
        /// <summary>
        /// OrderedCount, PickedCount and DropShipCount are doubles, and only their whole part
        /// survives in Order.
        /// </summary>
        [JsonProperty("orderedcount")]
        public double OrderedCount { get; set; }
        [JsonProperty("pickedcount")]
        public double PickedCount { get; set; }
        [JsonProperty("dropshipcount")]
        public double DropShipCount { get; set; }
        [JsonProperty("items")]
        public List<CustomerOrderItemAllocation> Items { get; set; }
        [JsonProperty("availableserials")]
        public List<AvailableSerials> AvailableSerials { get; set; }
    }

    /// <summary>
    /// A transfer order of the old API, picked from its origin warehouse.
    /// </summary>
    public class TransferOrder
    {
        [JsonProperty("transferorderid")]
        public int TransferOrderId { get; set; }
        [JsonProperty("createddate")]
        public DateTime CreatedDate { get; set; }
        [JsonProperty("originwarehouse")]
        public WarehouseMini OriginWarehouse { get; set; }
        [JsonProperty("destinationwarehouse")]
        public WarehouseMini DestinationWarehouse { get; set; }
        [JsonProperty("partiallyallocated")]
        public bool PartiallyAllocated { get; set; }
        [JsonProperty("pickclaimerid")]
        public int PickClaimerId { get; set; }
        [JsonProperty("orderedcount")]
        public double OrderedCount { get; set; }
        [JsonProperty("pickedcount")]
        public double PickedCount { get; set; }
        [JsonProperty("dropshipcount")]
        public double DropShipCount { get; set; }
        [JsonProperty("items")]
        public List<TransferOrderItemAllocation> Items { get; set; }
        [JsonProperty("availableserials")]
        public List<AvailableSerials> AvailableSerials { get; set; }
    }

    /// <summary>
    /// ItemMaster here is the cycle count line class, so when an order line is read, its count-only
    /// members keep their defaults (FoundString "-", Found 0).
    /// </summary>
    public class CustomerOrderItem
    {
        [JsonProperty("customerorderitemid")]
        public int CustomerOrderItemId { get; set; }
        [JsonProperty("itemmaster")]
        public ItemMaster ItemMaster { get; set; }
        [JsonProperty("orderedquantity")]
        public double OrderedQuantity { get; set; }
        [JsonProperty("allocatedquantity")]
        public double AllocatedQuantity { get; set; }
        [JsonProperty("pickedquantity")]
        public double PickedQuantity { get; set; }
    }

    public class TransferOrderItem
    {
        [JsonProperty("transferorderitemid")]
        public int TransferOrderItemId { get; set; }
        [JsonProperty("itemmaster")]
        public ItemMaster ItemMaster { get; set; }
        [JsonProperty("orderedquantity")]
        public double OrderedQuantity { get; set; }
        [JsonProperty("allocatedquantity")]
        public double AllocatedQuantity { get; set; }
        [JsonProperty("pickedquantity")]
        public double PickedQuantity { get; set; }
    }

    /// <summary>
    /// What is allocated to one order line at one location and lot. LineItemQuantity and the
    /// user fields are filled on the client.
    /// </summary>
    public class CustomerOrderItemAllocation
    {
        /// <summary>
        /// One row per order line, location and lot. The same CustomerOrderItemId can appear on
        /// several rows when a line is allocated from more than one place.
        /// </summary>
        [JsonProperty("customerorderid")]
        public int CustomerOrderId { get; set; }
        [JsonProperty("customerorderitemid")]
        public int CustomerOrderItemId { get; set; }
        [JsonProperty("itemmaster")]
        public ItemMaster ItemMaster { get; set; }
        [JsonProperty("location")]
        public LocationMini Location { get; set; }
        [JsonProperty("lotnumber")]
        public string LotNumber { get; set; }
        /// <summary>
        /// Null when the allocation has no expiry. The pick bodies use a non-nullable date instead.
        /// </summary>
        [JsonProperty("expirationdate")]
        public DateTime? ExpirationDate { get; set; }
        [JsonProperty("allocatedquantity")]
        public double AllocatedQuantity { get; set; }
        [JsonProperty("pickedquantity")]
        public double PickedQuantity { get; set; }
        /// <summary>
        /// Has no JSON key, so the server never fills it and it stays 0 until set on the client.
        /// </summary>
        public double LineItemQuantity { get; set; }
        public string Userfield1 { get; set; }
        public string Userfield2 { get; set; }
        public string Userfield3 { get; set; }
        public string Userfield4 { get; set; }
        public string Userfield5 { get; set; }
    }

    public class TransferOrderItemAllocation
    {
        [JsonProperty("transferorderid")]
        public int TransferOrderId { get; set; }
        [JsonProperty("transferorderitemid")]
        public int TransferOrderItemId { get; set; }
        [JsonProperty("itemmaster")]
        public ItemMaster ItemMaster { get; set; }
        [JsonProperty("location")]
        public LocationMini Location { get; set; }
        [JsonProperty("lotnumber")]
        public string LotNumber { get; set; }
        [JsonProperty("expirationdate")]
        public DateTime? ExpirationDate { get; set; }
        [JsonProperty("allocatedquantity")]
        public double AllocatedQuantity { get; set; }
        [JsonProperty("pickedquantity")]
        public double PickedQuantity { get; set; }
        public double LineItemQuantity { get; set; }
        public string Userfield1 { get; set; }
        public string Userfield2 { get; set; }
        public string Userfield3 { get; set; }
        public string Userfield4 { get; set; }
        public string Userfield5 { get; set; }
    }

    /// <summary>
    /// One pick sent to PUT customerorders/{id}/items/pick; Serials holds the scanned serial
    /// numbers.
    /// </summary>
    public class CustomerOrderItemPick
    {
        [JsonProperty("customerorderitemid")]
        public int CustomerOrderItemId { get; set; }
        [JsonProperty("locationid")]
        public int LocationId { get; set; }
        [JsonProperty("lotnumber")]
        public string LotNumber { get; set; }
        /// <summary>
        /// Not nullable, so a value is always sent. Left unset, it goes out as DateTime.MinValue.
        /// </summary>
        [JsonProperty("expirationdate")]
        public DateTime ExpirationDate { get; set; }
        [JsonProperty("quantity")]
        public double Quantity { get; set; }
        /// <summary>
        /// Starting empty means a pick with no serials serializes as [] rather than null.
        /// </summary>
        [JsonProperty("serials")]
        public List<string> Serials { get; set; } = new List<string>();
    }

    /// <summary>
    /// Same shape as CustomerOrderItemPick, keyed by the transfer order line instead.
    /// </summary>
    public class TransferOrderItemPick
    {
        [JsonProperty("transferorderitemid")]
        public int TransferOrderItemId { get; set; }
        [JsonProperty("locationid")]
        public int LocationId { get; set; }
        [JsonProperty("lotnumber")]
        public string LotNumber { get; set; }
        [JsonProperty("expirationdate")]
        public DateTime ExpirationDate { get; set; }
        [JsonProperty("quantity")]
        public double Quantity { get; set; }
        [JsonProperty("serials")]
        public List<string> Serials { get; set; } = new List<string>();
    }

    /// <summary>
    /// The serials in stock at one location for one allocated item.
    /// </summary>
    public class AvailableSerials
    {
        /// <summary>
        /// ItemMasterId and LocationId together say which allocated item and location the listed
        /// serials belong to.
        /// </summary>
        [JsonProperty("itemmasterid")]
        public int ItemMasterId { get; set; }
        [JsonProperty("locationid")]
        public int LocationId { get; set; }
        [JsonProperty("serials")]
        public List<Serial> Serials { get; set; }
    }

    /// <summary>
    /// Picks send only SerialNumber strings; SerialId is not part of the pick bodies.
    /// </summary>
    public class Serial
    {
        [JsonProperty("serialid")]
        public int SerialId { get; set; }
        [JsonProperty("serialnumber")]
        public string SerialNumber { get; set; }
    }
}
