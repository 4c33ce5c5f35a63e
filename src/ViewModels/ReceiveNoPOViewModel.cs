using Core.Data;
using Core.Helpers;

namespace Core.ViewModels
{
    /// <summary>
    /// One row of the receive-without-PO item list. ViewModelId ties it to its ReceivedNoPoItem and
    /// that line's serials; quantity and the missing-detail flag notify so the row follows them.
    /// </summary>
    public class ReceiveNoPOViewModel : PropertyChangedHelper
    {
        int _polqty;
        bool _detailMissing;

        public int ViewModelId { get; set; }
        public string Sku { get; set; }
        public string Description { get; set; }
        public int LocationId { get; set; }
        public string polocation { get; set; }
        public string LotNumber { get; set; }
        public string DateString { get; set; }

        public int polqty
        {
            get => _polqty;
            set => SetProperty(ref _polqty, value);
        }

        public bool DetailMissing
        {
            get => _detailMissing;
            set => SetProperty(ref _detailMissing, value);
        }

        public ReceiveNoPOViewModel(ReceivedNoPoItem item)
        {
            ItemMaster itemMaster = ItemMasterDataAccess.GetItemMasterById(item.imasterid);
            InvLocation location = LocationDataAccess.GetInvLocation(item.invlocationid);

            ViewModelId = item.ViewModelId;
            Sku = itemMaster?.imastersku;
            Description = itemMaster?.imasterdesc;
            LocationId = item.invlocationid;
            polocation = location?.ilname;
            polqty = item.deliveredquantity;
            LotNumber = item.lotnumber;
            DateString = item.expirydate;
        }
    }
}
