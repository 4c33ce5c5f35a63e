// Stand-in for XLabs.Forms.Controls, a Xamarin.Forms-only library with no MAUI build: the two controls the app
// names, written as small working MAUI controls with the members it calls.
using System.Collections;

namespace XLabs.Forms.Controls
{
    /// <summary>
    /// A layout that can lay a popup view over its content.
    /// </summary>
    public class PopupLayout : ContentView
    {
        readonly Grid root = new Grid();
        View popup;

        public PopupLayout(bool dismissOnTap)
        {
            base.Content = root;
            if (dismissOnTap)
                root.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(DismissPopup) });
        }

        public new View Content
        {
            get => root.Children.FirstOrDefault() as View;
            set { root.Children.Clear(); if (value != null) root.Children.Add(value); if (popup != null) root.Children.Add(popup); }
        }

        public bool IsPopupActive => popup != null;

        public void ShowPopup(View view)
        {
            DismissPopup();
            popup = view;
            root.Children.Add(view);
        }

        public void DismissPopup()
        {
            if (popup == null) return;
            root.Children.Remove(popup);
            popup = null;
        }
    }

    /// <summary>
    /// An entry that offers the suggestions whose text contains what is typed.
    /// </summary>
    public class AutoCompleteView : ContentView
    {
        public Entry Entry { get; } = new Entry();
        public ListView SuggestionList { get; } = new ListView { IsVisible = false };
        public IEnumerable Suggestions { get; set; }

        public AutoCompleteView()
        {
            Content = new VerticalStackLayout { Entry, SuggestionList };
            Entry.TextChanged += (s, e) =>
            {
                var matches = (Suggestions ?? Array.Empty<object>()).Cast<object>()
                    .Where(o => !string.IsNullOrEmpty(e.NewTextValue) && o.ToString().Contains(e.NewTextValue, StringComparison.OrdinalIgnoreCase)).ToList();
                SuggestionList.ItemsSource = matches;
                SuggestionList.IsVisible = matches.Count > 0;
            };
        }

        public int GetSuggestionIndex(object item)
            => (Suggestions ?? Array.Empty<object>()).Cast<object>().ToList().IndexOf(item);
    }
}
