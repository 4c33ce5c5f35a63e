using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Core.ZenLocalization;

namespace Core.Elements
{
    /// <summary>
    /// One scanned serial and the command that removes it again.
    /// </summary>
    public class SerialViewModel
    {
        public string SerialNumber { get; set; }
        public Command<string> RemoveSerialCommand { get; set; }

        public SerialViewModel(string serialNumber, Command<string> removeSerialCommand)
        {
            SerialNumber = serialNumber;
            RemoveSerialCommand = removeSerialCommand;
        }
    }

    /// <summary>
    /// List row of a serial layout (bound by SerialListCell through SVM).
    /// </summary>
    public class SerialViewModelContainer
    {
        public string SN { get; set; }
        public SerialViewModel SVM { get; set; }

        public SerialViewModelContainer(string serialNumber, SerialViewModel svm)
        {
            SN = serialNumber;
            SVM = svm;
        }
    }

    /// <summary>
    /// Serial scan panel: a scan box, a result line, the scanned serials and a close button. A
    /// completed scan (Enter from the keyboard or scanner) calls AddSerial; subclasses check and
    /// list the serial and write the result line.
    /// </summary>
    public abstract class SerialLayout : StackLayout
    {
        protected ZenSearchBar SerialScan;
        protected Label ResultLabel;
        protected ListView SerialListView;
        public Button CloseButton;

        protected string mSerialNumber;
        protected string mSerialNotFound;
        protected string mAlreadyScanned;
        /// <summary>
        /// {0} serial label, {1} scanned count, {2} target quantity.
        /// </summary>
        protected string mResults;
        protected string mLimitReached;

        protected SerialLayout()
        {
            mSerialNumber = ZenStrings.SerialNumber;
            mSerialNotFound = string.Format(ZenStrings.SerialNotFound, mSerialNumber);
            mAlreadyScanned = "Already scanned.";
            mResults = "{0}: {1} of {2}";
            mLimitReached = "Limit reached.";

            SerialScan = new ZenSearchBar(string.Format(ZenStrings.ScanSerial, mSerialNumber), true);
            SerialScan.Entry.Completed += (sender, e) => AddSerial();

            ResultLabel = new ZenLabel { HorizontalTextAlignment = TextAlignment.Center };

            SerialListView = new ListView { RowHeight = 50, VerticalOptions = LayoutOptions.Fill };
            SerialListView.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            CloseButton = new EnhancedButton { Text = ZenStrings.Done, BackgroundColor = ZenColor.SaveButtonBackground, TextColor = ZenColor.ButtonText };

            Padding = 10;
            Spacing = 10;
            Children.Add(SerialScan);
            Children.Add(ResultLabel);
            Children.Add(SerialListView);
            Children.Add(CloseButton);
        }

        protected abstract void AddSerial();

        protected abstract void RemoveSerial(string serialNo);
    }
}
