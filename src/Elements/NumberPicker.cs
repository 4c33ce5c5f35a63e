/*
 * Builds a numeric spinner from one column per decimal digit; each column is an up arrow, a digit
 * label and a down arrow. The value is read by joining the digit labels left to right and written
 * by zero-padding the number to the column count. Arrow taps change a single digit without carry
 * and then clamp the total to the maximum.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Core.Elements
{
    public class NumberPicker : StackLayout
    {
        int _MaxValue;
        NumberPickerDigit[] _Digits;

        public int Value
        {
            get
            {
                return GetValue();
            }
            set
            {
                SetValue(value);
            }
        }

        public int MaxValue
        {
            get
            {
                return _MaxValue;
            }
        }

        public NumberPicker(int maxValue)
        {
            _MaxValue = maxValue;
            // The column count is the digit length of the maximum; for example, 250 gives three
            // columns.
            var digitCount = maxValue.ToString().Length;
            _Digits = new NumberPickerDigit[digitCount];
            for (var x = 0; x < digitCount; x++)
            {
                var id = "Arrow" + x.ToString();
                var digit = new NumberPickerDigit(id);
                digit.UpArrow.GestureRecognizers.Add(new TapGestureRecognizer { NumberOfTapsRequired = 1, Command = new Command(() =>
                {
                        // Int32.Parse throws unless the label already holds a digit, so Value
                        // should be set before the first tap.
                        var currentnumber = System.Int32.Parse(digit.Digit.Text);
                        // Digits stop at 9 and 0, with no carry or borrow into the neighbouring
                        // column.
                        if (currentnumber != 9)
                        {
                            digit.Digit.Text = (currentnumber + 1).ToString();
                            // Clamps after each change: with maximum 250 and digits 2 4 9, raising
                            // the middle digit gives 259, which is reset to 250.
                            AdjustValue();
                        }
                })});
                digit.DownArrow.GestureRecognizers.Add(new TapGestureRecognizer { NumberOfTapsRequired = 1, Command = new Command(() =>
                {
                        var currentnumber = System.Int32.Parse(digit.Digit.Text);
                        if (currentnumber != 0)
                        {
                            digit.Digit.Text = (currentnumber - 1).ToString();
                            AdjustValue();
                        }
                })});
                Children.Add(digit);
            }
            Orientation = StackOrientation.Horizontal;
            HorizontalOptions = LayoutOptions.Center;
            VerticalOptions = LayoutOptions.Center;
        }

        int GetValue()
        {
            string value = "";
            for (var x = 0; x < Children.Count; x++)
            {
                var cont = (NumberPickerDigit)Children[x];
                value += cont.Digit.Text;
            }
            // For digits 0, 4, 2 the joined text is "042", which parses as 42.
            return System.Int32.Parse(value);
        }

        void SetValue(int value)
        {
            // Pads on the left, so 7 with three columns becomes "007". A longer number keeps only
            // its first digits, so 1234 shows 123. This path does not check MaxValue.
            var requiredvalue = value.ToString().PadLeft(Children.Count, '0');
            for (var x = 0; x < Children.Count; x++)
            {
                var cont = (NumberPickerDigit)Children[x];
                try
                {
                    cont.Digit.Text = requiredvalue[x].ToString();
                }
                catch (System.IndexOutOfRangeException)
                {
                    cont.Digit.Text = "0";
                }

            }
        }

        void AdjustValue()
        {
            if (GetValue() > _MaxValue)
            {
                SetValue(MaxValue);
            }
        }
    }

    public class NumberPickerDigit : StackLayout
    {
        public Image UpArrow;
        public NumberPickerLabel Digit;
        public Image DownArrow;

        /// <summary>
        /// Each arrow's ClassId is the given id plus a suffix, such as "Arrow1UpArrow"; the picker
        /// builds the id from the column index.
        /// </summary>
        public NumberPickerDigit(string classid = "Arrow0")
            : base()
        {

            var UpArrowClassId = classid + "UpArrow";
            UpArrow = new Image { Source = "orangeuparrow.png", WidthRequest = 75, ClassId = UpArrowClassId, };
            Digit = new NumberPickerLabel() { WidthRequest = 75, HeightRequest = 75, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center, };
            var DownArrowClassId = classid + "DownArrow";
            DownArrow = new Image { Source = "orangedownarrow.png", WidthRequest = 75, ClassId = DownArrowClassId };
            Orientation = StackOrientation.Vertical;
            HorizontalOptions = LayoutOptions.Center;
            Children.Add(UpArrow);
            Children.Add(Digit);
            Children.Add(DownArrow);
        }
    }
}
