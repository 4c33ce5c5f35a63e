/*
 * Collects scanned serial numbers for a pick, up to the pick quantity, into a list shared with the
 * caller. Each scan is normalized, then checked against the list itself, against the serials
 * offered for the pick, and against serials already scanned in customer and transfer order picks.
 * Only then is it added to the top of the list. Every change to the list refreshes the result
 * label.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Core.Data;
using Core.Rest;
using Core.Helpers;
using System.Collections.Generic;
using System.Linq;

namespace Core.Elements
{
    public class PickSerialLayout : SerialLayout
    {
        double PickQuantity;
        List<Serial> AvailableSerials;
        public ObservableList<SerialViewModelContainer> Serials;

        public PickSerialLayout(List<Serial> availableSerials, double pickQty, ObservableList<SerialViewModelContainer> serials)
            : base()
        {
            Serials = serials;
            AvailableSerials = availableSerials;
            SerialListView.ItemsSource = Serials;
            SerialListView.ItemTemplate = new DataTemplate(typeof(SerialListCell));
            PickQuantity = pickQty;
            UpdateCount();
        }

        protected override void AddSerial()
        {
            if (!string.IsNullOrEmpty(SerialScan.Text))
            {
                SerialScan.Text = SerialScan.Text.Trim();
            }

            // Trimmed and uppercased, so " ab12 " becomes "AB12". Later matches are exact, so
            // stored serials must be uppercase to match.
            var serialNo = SerialScan.Text?.ToUpper();
            // Cleared before any check, so the entry is empty after every scan, whether accepted
            // or not.
            SerialScan.Text = "";

            // Once the count equals PickQuantity, further scans are ignored. This return also
            // skips the refocus at the end.
            if (string.IsNullOrEmpty(serialNo) || Serials.Count == PickQuantity)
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
                var availableSerial = AvailableSerials.FirstOrDefault(Serial => Serial.SerialNumber == serialNo);
                if (availableSerial == null)
                {
                    ResultLabel.Text = mSerialNotFound;
                }
                else if (CustomerOrderPickDataAccess.IsSerialScanned(serialNo))
                {
                    ResultLabel.Text = mAlreadyScanned;
                }
                else if (TransferOrderPickDataAccess.IsSerialScanned(serialNo))
                {
                    ResultLabel.Text = mAlreadyScanned;
                }
                else
                {
                    // The row's remove command calls RemoveSerial with the serial string.
                    var svm = new SerialViewModel(serialNo, new Command<string>((string s) => RemoveSerial(s)));
                    Serials.Insert(0, new SerialViewModelContainer(serialNo, svm));
                    UpdateCount();
                }
            }
            SerialScan.Focus();
        }

        /// <summary>
        /// Removes the first entry with that serial. An unknown serial changes nothing and leaves
        /// the label as it is.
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
            // The format arguments are the serial label text, the current count and the target
            // quantity.
            ResultLabel.Text = string.Format(mResults, mSerialNumber, Serials.Count, PickQuantity);
            if (Serials.Count == PickQuantity)
            {
                ResultLabel.Text += " " + mLimitReached;
            }
        }
    }
}
