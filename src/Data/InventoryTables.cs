using SQLite;

namespace Core.Data
{
    // Tables of zen_inventory (InventoryDataAccess and its subclasses). The file is downloaded
    // from the server; the received* tables hold local receipts until SyncManager uploads them.

    /// <summary>
    /// A stock line: a quantity of one item at one location, with its lot and expiry.
    /// offlineinvitemid is the local key; invitemid is the server's id.
    /// </summary>
    [Table("invitem")]
    public class InvItem
    {
        [PrimaryKey, AutoIncrement]
        public int offlineinvitemid { get; set; }

        public int invitemid { get; set; }

        public int whid { get; set; }

        public int imasterid { get; set; }

        public double deliveredquantity { get; set; }

        public DateTime datedelivered { get; set; }

        /// <summary>
        /// DateTime.MinValue when the stock has no expiry.
        /// </summary>
        public DateTime expirydate { get; set; }

        public int putaway { get; set; }

        public int accepted { get; set; }

        public double stockquantity { get; set; }

        public int invlocationid { get; set; }

        public int targetlocationid { get; set; }

        public double purchasedprice { get; set; }

        public string lotnumber { get; set; }

        public int picked { get; set; }

        public int pickedbyuserid { get; set; }

        public DateTime datelost { get; set; }

        /// <summary>
        /// 1 for a line copied in from the server's split view (RestManager), not a change to
        /// upload.
        /// </summary>
        public int temp { get; set; }

        /// <summary>
        /// Par level of the item at whid, set by GetInventoryBelowParLevelForWarhouse.
        /// </summary>
        [Ignore]
        public double parlevel { get; set; }

        /// <summary>
        /// Quantity needed to reach the par level, set by GetInventoryBelowParLevelForWarhouse.
        /// </summary>
        [Ignore]
        public double requestCount { get; set; }
    }

    /// <summary>
    /// A pick made online, recorded by CustomerOrderDataAccess.
    /// </summary>
    [Table("pickeditem")]
    public class PickedItem
    {
        [PrimaryKey, AutoIncrement]
        public int pickeditemid { get; set; }

        public int pickedby { get; set; }

        public int customerorderid { get; set; }

        public int customerorderitemid { get; set; }

        public int transferorderid { get; set; }

        public int transferorderitemid { get; set; }

        public int pickedfromlocationid { get; set; }

        public string lotnumber { get; set; }

        public DateTime? expirydate { get; set; }

        public double pickedquantity { get; set; }

        public DateTime pickeddate { get; set; }
    }

    [Table("customerorder")]
    public class CustomerOrder
    {
        [PrimaryKey]
        public int customerorderid { get; set; }
    }

    [Table("purchaseorderheader")]
    public class PurchaseOrderHeader
    {
        [PrimaryKey]
        public int pohid { get; set; }

        public string pohaltid { get; set; }

        public string suppliername { get; set; }

        public int whid { get; set; }
    }

    [Table("purchaseorderline")]
    public class PurchaseOrderLine
    {
        [PrimaryKey]
        public int polid { get; set; }

        public int pohid { get; set; }

        public int polimasterid { get; set; }

        public string poluom { get; set; }

        public double polquantity { get; set; }

        public double polreceived { get; set; }
    }

    /// <summary>
    /// A line received without a purchase order.
    /// </summary>
    [Table("receivednopoitem")]
    public class ReceivedNoPoItem
    {
        [PrimaryKey, AutoIncrement]
        public int receivednopoitemid { get; set; }

        public int imasterid { get; set; }

        public int invlocationid { get; set; }

        /// <summary>
        /// UTC, "yyyy-MM-dd HH:mm:ss".
        /// </summary>
        public string datedelivered { get; set; }

        public int deliveredquantity { get; set; }

        public string delivereduom { get; set; }

        public double purchasedprice { get; set; }

        public string lotnumber { get; set; }

        /// <summary>
        /// "MM/dd/yyyy", or empty.
        /// </summary>
        public string expirydate { get; set; }

        /// <summary>
        /// The pohaltid of the purchase order received against; empty without one.
        /// </summary>
        public string ponumber { get; set; }

        /// <summary>
        /// Ties the line to its list row and serials while the receipt is being built.
        /// </summary>
        [Ignore]
        public int ViewModelId { get; set; }
    }

    /// <summary>
    /// A serial received without a purchase order.
    /// </summary>
    [Table("receivednoposerial")]
    public class ReceivedNoPoSerial
    {
        [PrimaryKey, AutoIncrement]
        public int receivednoposerialid { get; set; }

        public int receiptid { get; set; }

        public string ponumber { get; set; }

        public int imasterid { get; set; }

        public int invlocationid { get; set; }

        public string serialno { get; set; }

        [Ignore]
        public string tiedWithUom { get; set; }

        [Ignore]
        public int tiedToViewModelId { get; set; }
    }

    /// <summary>
    /// A serial received on this device and not yet uploaded.
    /// </summary>
    [Table("receivedserial")]
    public class ReceivedSerial
    {
        [PrimaryKey, AutoIncrement]
        public int receivedserialid { get; set; }

        public int imasterid { get; set; }

        public string serialno { get; set; }
    }
}
