/*
 * Collects scanned serials into the Serials list the caller passes in, newest first. The result
 * label shows the count against Quantity. AddSerial reads and clears the scan entry, then drops a
 * scan once the limit is reached and rejects duplicates and serials missing from AvailableSerials.
 * Each accepted serial carries a command that calls RemoveSerial, and both paths refresh the
 * count.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Core.Rest;

namespace Core.Elements
{
    /// <summary>
    /// Serial scan panel for moving stock: only serials at the origin location are accepted, and
    /// no more than the quantity being moved.
    /// </summary>
    public class MoveInventorySerialLayout : SerialLayout
    {
        int Quantity;
        List<Serial> AvailableSerials;
        /// <summary>
        /// Public and shared with the caller, which reads the chosen serials from it.
        /// </summary>
        public ObservableList<SerialViewModelContainer> Serials;

        public MoveInventorySerialLayout(List<Serial> availableSerials, int quantity, ObservableList<SerialViewModelContainer> serials)
            : base()
        {
            Serials = serials;
            AvailableSerials = availableSerials;
            SerialListView.ItemsSource = Serials;
            SerialListView.ItemTemplate = new DataTemplate(typeof(SerialListCell));
            Quantity = quantity;
            // Run at construction so the label is right even when the passed list already holds
            // serials.
            UpdateCount();
        }

        protected override void AddSerial()
        {
            // Upper-cased like the pick panel, so scanner case does not matter.
            var serialNo = (SerialScan.Entry.Text ?? "").Trim().ToUpper();
            // Cleared before the checks, so every scan, accepted or rejected, leaves the entry
            // empty.
            SerialScan.Entry.Text = "";

            // At the limit the scan is dropped with no message, and the return also skips giving
            // focus back to the entry.
            if (string.IsNullOrEmpty(serialNo) || Serials.Count == Quantity)
            {
                return;
            }

            if (Serials.Any(svmc => svmc.SVM.SerialNumber == serialNo))
            {
                ResultLabel.Text = mAlreadyScanned;
            }
            else if (!AvailableSerials.Any(serial => serial.SerialNumber == serialNo))
            {
                ResultLabel.Text = mSerialNotFound;
            }
            else
            {
                var svm = new SerialViewModel(serialNo, new Command<string>((string s) => RemoveSerial(s)));
                // Inserting at index 0 keeps the newest serial at the top of the list.
                Serials.Insert(0, new SerialViewModelContainer(serialNo, svm));
                UpdateCount();
            }
            SerialScan.Entry.Focus();
        }

        protected override void RemoveSerial(string serialNo)
        {
            var serialToRemove = Serials.FirstOrDefault(svmc => svmc.SVM.SerialNumber == serialNo);
            // The count changes only when a matching serial was found and removed.
            if (serialToRemove != null && Serials.Remove(serialToRemove))
            {
                UpdateCount();
            }
        }

        void UpdateCount()
        {
            // With 2 serials scanned for a quantity of 5, the format receives the serial label
            // text, 2 and 5.
            ResultLabel.Text = string.Format(mResults, mSerialNumber, Serials.Count, Quantity);
            if (Serials.Count == Quantity)
            {
                ResultLabel.Text += " " + mLimitReached;
            }
        }
    }
}
