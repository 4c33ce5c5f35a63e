using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Core.Elements
{
    /// <summary>
    /// Quantity entry of an ItemPicker; Max is the highest value it accepts.
    /// </summary>
    public class ItemPickerEntry : Entry
    {
        public int Max { get; set; } = int.MaxValue;
    }

    /// <summary>
    /// Quantity picker: "-" and "+" buttons around a numeric entry holding 0 to Max. Whole numbers
    /// only unless trackedByDecimal; startHigh starts at Max instead of 0.
    /// </summary>
    public class ItemPicker : Grid
    {
        bool _TrackedByDecimal;

        public ItemPickerEntry PickerEntry { get; set; }

        public ItemPicker(bool startHigh, bool trackedByDecimal)
        {
            _TrackedByDecimal = trackedByDecimal;

            PickerEntry = new ItemPickerEntry
            {
                Keyboard = Keyboard.Numeric,
                HorizontalTextAlignment = TextAlignment.Center
            };
            PickerEntry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
            PickerEntry.SetAppThemeColor(BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);
            PickerEntry.Text = startHigh ? PickerEntry.Max.ToString() : "0";
            PickerEntry.TextChanged += PickerEntry_TextChanged;

            EnhancedButton minus = new EnhancedButton { Text = "-", BackgroundColor = ZenColor.ZenBlueGray, TextColor = ZenColor.ButtonText };
            minus.Clicked += (sender, e) => Step(-1);
            EnhancedButton plus = new EnhancedButton { Text = "+", BackgroundColor = ZenColor.ZenBlueGray, TextColor = ZenColor.ButtonText };
            plus.Clicked += (sender, e) => Step(1);

            ColumnSpacing = 10;
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            this.Add(minus, 0, 0);
            this.Add(PickerEntry, 1, 0);
            this.Add(plus, 2, 0);
        }

        double Value()
        {
            double value;
            return double.TryParse(PickerEntry.Text, out value) ? value : 0;
        }

        void Step(int change)
        {
            PickerEntry.Text = Math.Max(0, Math.Min(PickerEntry.Max, Value() + change)).ToString();
        }

        /// <summary>
        /// Text that is not a quantity the picker takes is put back to the previous text; a value
        /// above Max becomes Max.
        /// </summary>
        void PickerEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.NewTextValue))
            {
                return;
            }
            double value;
            if (!double.TryParse(e.NewTextValue, out value) || value < 0 || (!_TrackedByDecimal && value != Math.Floor(value)))
            {
                PickerEntry.Text = e.OldTextValue;
            }
            else if (value > PickerEntry.Max)
            {
                PickerEntry.Text = PickerEntry.Max.ToString();
            }
        }
    }
}
