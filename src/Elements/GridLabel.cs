/*
 * A label preset for grid cells. Every constructor gives it light and dark theme colors for
 * background and text and centers it both ways, then either sets literal text or binds Text to a
 * path. The setter helpers let callers override one property at a time. The two color setters drop
 * the theme binding first so that a fixed color sticks.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Core.Elements
{
    public class GridLabel : Label
    {
        public GridLabel()
            : base()
        {
            this.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            this.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            this.SetLayoutOptions(LayoutOptions.Center, LayoutOptions.Center);
        }

        public GridLabel(string text)
            : base()
        {
            this.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            this.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            this.SetLayoutOptions(LayoutOptions.Center, LayoutOptions.Center);
            Text = text;
        }

        /// <summary>
        /// A call with one string argument resolves to the literal-text constructor above, because
        /// C# prefers the overload that needs no omitted optional parameter. So this binding form
        /// is reached only when a format is passed too, even if that format is null.
        /// </summary>
        public GridLabel(string textBindingPath, string bindingFormat = null)
            : base()
        {
            this.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            this.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            this.SetLayoutOptions(LayoutOptions.Center, LayoutOptions.Center);
            // A null or empty path leaves Text unbound and empty.
            if (!string.IsNullOrEmpty(textBindingPath))
            {
                this.SetBinding(TextProperty, textBindingPath, stringFormat: bindingFormat);
            }
        }

        public void SetLayoutOptions(LayoutOptions horizontalOptions, LayoutOptions verticalOptions)
        {
            HorizontalOptions = horizontalOptions;
            VerticalOptions = verticalOptions;
        }

        public void SetTextAlignment(TextAlignment horizontalTextAlignment, TextAlignment verticalTextAlignment)
        {
            HorizontalTextAlignment = horizontalTextAlignment;
            VerticalTextAlignment = verticalTextAlignment;
        }

        public void SetBackgroundColor(Color backgroundColor)
        {
            // Removes the app-theme binding the constructor set, so a theme change does not
            // replace the fixed color.
            RemoveBinding(Label.BackgroundColorProperty);
            BackgroundColor = backgroundColor;
        }

        public void SetTextColor(Color textColor)
        {
            RemoveBinding(Label.TextColorProperty);
            TextColor = textColor;
        }

        public void SetLineBreakMode(LineBreakMode mode)
        {
            LineBreakMode = mode;
        }

        public void SetLineBreakMode(LineBreakMode mode, int maxLines)
        {
            LineBreakMode = mode;
            // maxLines applies together with the given mode; the single-argument overload keeps
            // the current MaxLines.
            MaxLines = maxLines;
        }

        public void SetFontFamily(string fontFamily)
        {
            FontFamily = fontFamily;
        }

        public void SetFontSize(double fontSize)
        {
            FontSize = fontSize;
        }

        public void SetFontAttributes(FontAttributes fontAttributes)
        {
            FontAttributes = fontAttributes;
        }
    }
}
