/*
 * Collects scanned serial numbers for a receipt without a purchase order, for one item master,
 * into a list shared with the caller. The expected count is the delivered quantity converted with
 * the item's unit multiplier. A serial is accepted only if it is not already in the list and the
 * data layer finds neither a received serial nor a serial record for it under this item master.
 * Serials come from the scan entry or from AddSerial(string), and a messenger signal lets other
 * code refresh the count label.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Mvvm.Messaging;
using Core.Data;
using Core.Helpers;

namespace Core.Elements
{
    public class ReceiveNoPOSerialLayout : SerialLayout
    {
        ItemMaster ItemMaster;
        /// <summary>
        /// Used only to carry the item master id into the serial lookups.
        /// </summary>
        ReceivedSerial ReceivedSerial;
        double DeliveredQuantity;

        public ObservableList<SerialViewModelContainer> Serials;

        public ReceiveNoPOSerialLayout(int imasterid, double delivered, ObservableList<SerialViewModelContainer> serials, string uomName)
            : base()
        {
            Serials = serials;
            SerialListView.ItemsSource = Serials;
            SerialListView.ItemTemplate = new DataTemplate(typeof(SerialListCell));
            ItemMaster = ItemMasterDataAccess.GetItemMasterById(imasterid);
            // Delivered quantity times the item's multiplier for the given unit; for example, 2
            // delivered in a unit with multiplier 12 expects 24 serials. The limit check tests
            // equality with this value.
            DeliveredQuantity = delivered * ItemMasterUOMDataAccess.GetMultiplerForBaseUOM(imasterid, uomName);
            ReceivedSerial = new ReceivedSerial();
            ReceivedSerial.imasterid = imasterid;
            UpdateCount();

            // Register for messages.
            WeakReferenceMessenger.Default.Register<MessageHelper<SimpleMessage>>(this, (r1, m1) =>
            {
                if (m1.Value.Message == "updateSerials")
                {
                    UpdateCount();
                }
            });
        }

        protected override void AddSerial()
        {
            if (!string.IsNullOrEmpty(SerialScan.Entry.Text))
            {
                SerialScan.Entry.Text = SerialScan.Entry.Text.Trim();
            }

            var serialNo = SerialScan.Entry.Text?.ToUpper();
            SerialScan.Entry.Text = "";

            // With nothing scanned, or at the limit, the scan is dropped without refocusing the
            // entry.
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
                // Two data-layer checks, both scoped to this item master: first a serial already
                // received, then any serial record. A hit in either rejects the scan as already
                // scanned.
                var alreadyReceivedForMaster = SerialDataAccess.GetReceivedSerialForItemMaster(serialNo, ReceivedSerial.imasterid);
                if (alreadyReceivedForMaster != null)
                {
                    ResultLabel.Text = mAlreadyScanned;
                }
                else if (SerialDataAccess.GetSerialForItemMaster(serialNo, ReceivedSerial.imasterid) != null)
                {
                    ResultLabel.Text = mAlreadyScanned;
                }
                else
                {
                    // The newest serial goes to the top, and its remove command routes back to
                    // RemoveSerial.
                    var svm = new SerialViewModel(serialNo, new Command<string>((string s) => RemoveSerial(s)));
                    Serials.Insert(0, new SerialViewModelContainer(serialNo, svm));
                    UpdateCount();
                }
            }
            SerialScan.Entry.Focus();
        }

        /// <summary>
        /// Removes the first matching entry and refreshes the count; no match leaves everything
        /// unchanged.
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

        // For programmatic input.
        public void AddSerial(string serialNumber)
        {
            // Runs the same checks as the scan path but on a supplied value. It still clears the
            // scan entry, discarding anything typed there, and refocuses it.
            if (!string.IsNullOrEmpty(serialNumber))
            {
                serialNumber = serialNumber.Trim();
            }

            var serialNo = serialNumber?.ToUpper();
            SerialScan.Entry.Text = "";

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
                var alreadyReceivedForMaster = SerialDataAccess.GetReceivedSerialForItemMaster(serialNo, ReceivedSerial.imasterid);
                if (alreadyReceivedForMaster != null)
                {
                    ResultLabel.Text = mAlreadyScanned;
                }
                else if (SerialDataAccess.GetSerialForItemMaster(serialNo, ReceivedSerial.imasterid) != null)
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

        private void UpdateCount()
        {
            // Shows the count against the converted delivered quantity and adds the limit text on
            // equality.
            ResultLabel.Text = string.Format(mResults, mSerialNumber, Serials.Count, DeliveredQuantity);
            if (Serials.Count == DeliveredQuantity)
            {
                ResultLabel.Text += " " + mLimitReached;
            }
        }
    }
}
