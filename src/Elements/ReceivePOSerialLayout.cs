/*
 * Collects scanned serial numbers for receiving either a purchase order line or a transfer order
 * item, into a list shared with the caller. Each constructor takes the item master id and unit
 * from its source and converts the delivered quantity into the expected serial count. Scans are
 * normalized, checked against the list and the data layer, and then added at the top.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Core.Data;
using Core.Rest;
using Core.Helpers;

namespace Core.Elements
{
    public class ReceivePOSerialLayout : SerialLayout
    {
        /// <summary>
        /// Exactly one of these two is set, by whichever constructor ran. AddSerial uses SerialItem
        /// to tell the purchase-order case apart.
        /// </summary>
        PurchaseOrderLine SerialItem;
        TransferOrderItemReceive SerialItemToi;
        double DeliveredQuantity;
        int itemmasterid;
        string uom;
        public ObservableList<SerialViewModelContainer> Serials;

        public ReceivePOSerialLayout(PurchaseOrderLine item, double delivered, ObservableList<SerialViewModelContainer> serials)
            : base()
        {
            Serials = serials;
            SerialListView.ItemsSource = Serials;
            SerialListView.ItemTemplate = new DataTemplate(typeof(SerialListCell));
            SerialItem = item;
            itemmasterid = SerialItem.polimasterid;
            uom = SerialItem.poluom;
            // Delivered quantity times the multiplier looked up for the line's item and unit; for
            // example, 3 in a unit with multiplier 10 expects 30 serials.
            DeliveredQuantity = delivered * ItemMasterUOMDataAccess.GetMultiplerForBaseUOM(itemmasterid, uom);
            UpdateCount();
        }

        // For Transfer Orders
        public ReceivePOSerialLayout(TransferOrderItemReceive item, double delivered, ObservableList<SerialViewModelContainer> serials)
            : base()
        {
            Serials = serials;
            SerialListView.ItemsSource = Serials;
            SerialListView.ItemTemplate = new DataTemplate(typeof(SerialListCell));
            SerialItemToi = item;
            itemmasterid = SerialItemToi.ItemId;
            uom = SerialItemToi.UOM;
            DeliveredQuantity = delivered * ItemMasterUOMDataAccess.GetMultiplerForBaseUOM(itemmasterid, uom);
            UpdateCount();
        }

        protected override void AddSerial()
        {
            if (!string.IsNullOrEmpty(SerialScan.Entry.Text))
            {
                SerialScan.Entry.Text = SerialScan.Entry.Text.Trim();
            }

            var serialNo = SerialScan.Entry.Text?.ToUpper();
            SerialScan.Entry.Text = "";

            // Empty input or a reached limit ends the scan here, without refocusing.
            if (string.IsNullOrEmpty(serialNo) || Serials.Count == DeliveredQuantity)
            {
                return;
            }

            bool serialExists = false;
            foreach (var svmc in Serials)
            {
                if (svmc.SVM.SerialNumber == serialNo)
                {
                    ResultLabel.Text = mAlreadyScanned;
                    serialExists = true;
                    break;
                }
            }
            if (!serialExists)
            {
                // In both modes, any serial already received for this item master is rejected.
                var alreadyReceivedForMaster = SerialDataAccess.GetReceivedSerialForItemMaster(serialNo, itemmasterid);

                if (alreadyReceivedForMaster != null)
                {
                    ResultLabel.Text = mAlreadyScanned;
                }
                else if ((SerialDataAccess.GetSerialForItemMaster(serialNo, itemmasterid) != null) && (SerialItem != null))
                {
                    ResultLabel.Text = mAlreadyScanned;
                }
                else
                {
                    var svm = new SerialViewModel(serialNo, new Command<string>((string s) => RemoveSerial(s)));
                    Serials.Insert(0, new SerialViewModelContainer(serialNo, svm));
                    UpdateCount();
                }
            }
            SerialScan.Entry.Focus();
        }


        /// <summary>
        /// Removes the first entry with this serial and refreshes the count; an unknown serial is
        /// ignored.
        /// </summary>
        protected override void RemoveSerial(string serialNo)
        {
            SerialViewModelContainer serialToRemove = null;
            foreach (var svmc in Serials)
            {
                if (svmc.SVM.SerialNumber == serialNo)
                {
                    serialToRemove = svmc;
                    break;
                }
            }
            if (serialToRemove != null)
            {
                if (Serials.Remove(serialToRemove))
                {
                    UpdateCount();
                }
            }
        }

        void UpdateCount()
        {
            // The count is shown against the converted delivered quantity, and the limit text is
            // appended only on exact equality.
            ResultLabel.Text = string.Format(mResults, mSerialNumber, Serials.Count, DeliveredQuantity);
            if (Serials.Count == DeliveredQuantity)
            {
                ResultLabel.Text += " " + mLimitReached;
            }
        }
    }
}
