using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Core.Elements
{
    /// <summary>
    /// Button used for the app's action buttons; callers set text and colours.
    /// </summary>
    public class EnhancedButton : Button
    {
    }

    /// <summary>
    /// Button of dialogs and list rows, created with its caption.
    /// </summary>
    public class DialogButton : Button
    {
        public DialogButton(string text)
        {
            Text = text;
        }
    }

    /// <summary>
    /// Grid of list rows and list headers, without spacing between its cells.
    /// </summary>
    public class DataListCellGrid : Grid
    {
        public DataListCellGrid()
        {
            RowSpacing = 0;
            ColumnSpacing = 0;
        }

        /// <summary>
        /// Row striping from the item's ColorIndex: odd rows take the odd colour in the dark theme.
        /// </summary>
        public void SetRowColor(int colorIndex)
        {
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.ListCellBackgroundEven, colorIndex % 2 == 0 ? ZenColor.ListCellBackgroundEvenDark : ZenColor.ListCellBackgroundOddDark);
        }
    }

    /// <summary>
    /// Label of a list row or header: vertically centred, theme text colour.
    /// </summary>
    public class DataListCellLabel : Label
    {
        public DataListCellLabel()
        {
            VerticalTextAlignment = TextAlignment.Center;
            this.SetAppThemeColor(TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        }
    }

    /// <summary>
    /// Entry placed in a list row.
    /// </summary>
    public class DataListCellEntry : Entry
    {
        public DataListCellEntry()
        {
            this.SetAppThemeColor(TextColorProperty, Colors.Black, Colors.White);
        }
    }

    /// <summary>
    /// Grid holding one input row of a dialog.
    /// </summary>
    public class InputGrid : Grid
    {
    }

    /// <summary>
    /// Digit of a NumberPicker; starts at "0" because the picker parses it on every tap.
    /// </summary>
    public class NumberPickerLabel : Label
    {
        public NumberPickerLabel()
        {
            Text = "0";
            this.SetAppThemeColor(TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        }
    }

    /// <summary>
    /// Label with the theme text colour.
    /// </summary>
    public class ZenLabel : Label
    {
        public ZenLabel()
        {
            this.SetAppThemeColor(TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        }
    }

    /// <summary>
    /// Grid built up row by row; with themedBackground it takes the page background colours.
    /// </summary>
    public class ZenGrid : Grid
    {
        public ZenGrid(bool themedBackground)
        {
            if (themedBackground)
            {
                this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            }
        }

        public void AddRow(double value, GridUnitType unit)
        {
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(value, unit) });
        }

        public void AddColumn()
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        }
    }
}
