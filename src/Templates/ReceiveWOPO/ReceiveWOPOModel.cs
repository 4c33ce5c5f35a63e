using System.Collections.ObjectModel;
using Core.Data;
using Core.Helpers;
using Core.ViewModels;

namespace Core.Templates.ReceiveWOPO
{
    /// <summary>
    /// A receipt without a purchase order as it is built up in the carousel: the supplier and
    /// location of the general page, the received lines and their serials, and the rows the item
    /// list shows. Supplier and ItemListView are bound by path, so they notify when replaced.
    /// </summary>
    public class ReceiveWOPOModel : PropertyChangedHelper
    {
        Supplier _supplier;
        ObservableCollection<ReceiveNoPOViewModel> _itemListView = new ObservableCollection<ReceiveNoPOViewModel>();

        public Supplier Supplier
        {
            get { return _supplier; }
            set { SetProperty(ref _supplier, value); }
        }

        /// <summary>
        /// The location new lines start at.
        /// </summary>
        public InvLocation Location { get; set; }

        public ReceiveWOPOReceipt Receipt { get; set; }

        public List<ReceivedNoPoItem> ReceiveNoPoItems { get; set; } = new List<ReceivedNoPoItem>();

        public List<ReceivedNoPoSerial> ReceiveNoPoSerials { get; set; } = new List<ReceivedNoPoSerial>();

        public ObservableCollection<ReceiveNoPOViewModel> ItemListView
        {
            get { return _itemListView; }
            set { SetProperty(ref _itemListView, value); }
        }
    }

    /// <summary>
    /// The receipt the lines belong to; serials carry its number.
    /// </summary>
    public class ReceiveWOPOReceipt
    {
        public string ponumber { get; set; }
    }
}
