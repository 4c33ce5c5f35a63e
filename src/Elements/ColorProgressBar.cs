/*
 * Adds a bindable BarColor property, defaulting to null, to the platform progress bar; this class
 * only stores the value and applies no color itself.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Core.Elements
{

    public class ColorProgressBar : ProgressBar
    {
        public static BindableProperty BarColorProperty =
            BindableProperty.Create(
                nameof(BarColor),
                typeof(Color),
                typeof(ColorProgressBar),
                null);

        public Color BarColor
        {
            get { return (Color)GetValue(BarColorProperty); }
            set { SetValue(BarColorProperty, value); }
        }
    }
}
