using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Core.Elements
{
    /// <summary>
    /// Popup shown as a modal page: callers push it with Navigation.PushModalAsync and close it
    /// with ClosePopupElement. An optional header sits above the content. padded adds space around
    /// them; fill lets them take the whole page instead of a centred box.
    /// </summary>
    public class PopupElement : ContentPage
    {
        public PopupElement(View content)
            : this(null, content, false, false)
        {
        }

        public PopupElement(View content, bool padded, bool fill)
            : this(null, content, padded, fill)
        {
        }

        public PopupElement(View header, View content)
            : this(header, content, false, false)
        {
        }

        public PopupElement(View header, View content, bool padded, bool fill)
        {
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            Grid box = new Grid();
            box.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            box.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            if (padded)
            {
                box.Padding = 10;
            }
            if (!fill)
            {
                box.HorizontalOptions = LayoutOptions.Center;
                box.VerticalOptions = LayoutOptions.Center;
            }
            if (header != null)
            {
                box.Add(header, 0, 0);
            }
            box.Add(content, 0, 1);

            Content = box;
        }

        /// <summary>
        /// Pops this popup when it is the top modal page.
        /// </summary>
        public Task ClosePopupElement()
        {
            var modals = Navigation.ModalStack;
            if (modals.Count > 0 && modals[modals.Count - 1] == this)
            {
                return Navigation.PopModalAsync();
            }
            return Task.CompletedTask;
        }
    }
}
