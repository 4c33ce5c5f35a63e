using Core.Elements;
using Core.Helpers;
using Core.ZenLocalization;
using Newtonsoft.Json;
using SQLite;
using System.Linq;

namespace Core.Data
{
    /// <summary>
    /// Stock of an item at a location: read from rest/inventory/items and serials, kept in zen_base, and
    /// the line type of the move-inventory carousel (moveItemObj).
    /// </summary>
    public class InvItemsRestObject
    {
        [PrimaryKey, AutoIncrement]
        [JsonIgnore]
        public int invitemsrestobjectid { get; set; }

        public int imasterid { get; set; }

        [Ignore]
        public InvItemsRestObjectItem item { get; set; }

        [Ignore]
        public List<SimpleSerialObject> serials { get; set; }

        public string sku { get; set; }

        public string upc { get; set; }

        public string description { get; set; }

        public string category { get; set; }

        public string lotNumber { get; set; }

        public DateTime? expirationDate { get; set; }

        public int companyid { get; set; }

        public int invLocationId { get; set; }

        public int warehouseId { get; set; }

        public int inStock { get; set; }

        public int allocated { get; set; }

        /// <summary>
        /// What is being moved of this stock; sent with the move.
        /// </summary>
        [Ignore]
        public MoveItemObject moveItemObj { get; set; }
    }

    /// <summary>
    /// The item of an InvItemsRestObject as the server sends it.
    /// </summary>
    public class InvItemsRestObjectItem
    {
        public int id { get; set; }

        public string sku { get; set; }

        public string upc { get; set; }

        public string description { get; set; }

        public string category { get; set; }
    }

    /// <summary>
    /// A serial in stock at a location (rest/inventory/serials), kept in zen_base.
    /// </summary>
    public class SimpleSerialObject
    {
        [PrimaryKey, AutoIncrement]
        [JsonIgnore]
        public int simpleserialobjectid { get; set; }

        public string serialNumber { get; set; }

        public int companyid { get; set; }

        public int imasterid { get; set; }

        public int invlocationid { get; set; }

        public int warehouseId { get; set; }
    }

    /// <summary>
    /// A stock move: the body of PUT rest/inventory/move. The lines with a quantity above 0 are
    /// moved from the origin to the target location.
    /// </summary>
    public class MoveInventoryModel
    {
        public int originLocationId { get; set; }

        public int targetLocationId { get; set; }

        public ZenObservableCollection<InvItemsRestObject> inventoryItems { get; set; } = new ZenObservableCollection<InvItemsRestObject>();

        /// <summary>
        /// The lines the stock page shows after its search.
        /// </summary>
        [JsonIgnore]
        public ZenObservableCollection<InvItemsRestObject> filteredInventoryItems { get; set; } = new ZenObservableCollection<InvItemsRestObject>();
    }

    /// <summary>
    /// The part of a stock line being moved. moveAll moves every unit and serial at the origin;
    /// otherwise serialNumbers (filled by AddSerialsForRest) names the serials moved.
    /// </summary>
    public class MoveItemObject : PropertyChangedHelper
    {
        int _quantity;
        bool _detailMissing, _moveAll;

        public int itemId { get; set; }

        public int quantity
        {
            get => _quantity;
            set
            {
                if (SetProperty(ref _quantity, value))
                {
                    RaisePropertyChanged(nameof(qtyToMoveOutOfStock));
                }
            }
        }

        public double stock { get; set; }

        /// <summary>
        /// Moving all takes every serial, so no serial is missing any more.
        /// </summary>
        public bool moveAll
        {
            get => _moveAll;
            set
            {
                _moveAll = value;
                if (value)
                {
                    detailMissing = false;
                }
            }
        }

        public string lotNumber { get; set; }

        public DateTime? expirationDate { get; set; }

        public List<string> serialNumbers { get; set; } = new List<string>();

        /// <summary>
        /// True while a serialized line has not as many serials as its quantity.
        /// </summary>
        [JsonIgnore]
        public bool detailMissing
        {
            get => _detailMissing;
            set => SetProperty(ref _detailMissing, value);
        }

        [JsonIgnore]
        public ItemMaster itemMaster { get; set; }

        [JsonIgnore]
        public string sku { get; set; }

        [JsonIgnore]
        public ObservableList<SerialViewModelContainer> serials { get; set; } = new ObservableList<SerialViewModelContainer>();

        [JsonIgnore]
        public string imgSource => $"{App.Settings.webserviceurl}/customer/{App.Settings.lastcompanyid}/images/items/{itemMaster?.imasterimage}";

        [JsonIgnore]
        public string qtyToMoveOutOfStock => $"{quantity} / {stock}";

        [JsonIgnore]
        public string expiryString => expirationDate != null ? $"{ZenStrings.ExpiresWithColonAndTrailingSpace}{expirationDate:MM/dd/yyyy}" : "";

        [JsonIgnore]
        public string lotNumberString => lotNumber != null ? $"{ZenStrings.LotNoWithColonAndTrailingSpace}{lotNumber}" : "";

        /// <summary>
        /// Copies the chosen serials into serialNumbers, which the move sends.
        /// </summary>
        public void AddSerialsForRest()
        {
            serialNumbers = serials.Select(s => s.SN).ToList();
        }
    }
}
