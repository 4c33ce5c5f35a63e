// Stand-in for XLabs.Forms.Controls, a Xamarin.Forms-only library with no MAUI build: the two controls the app
// names, written as small working MAUI controls with the members it calls.
using System.Collections;

namespace XLabs.Forms.Controls
{
    /// <summary>
    /// A layout that can lay a popup view over its content. The app shows no popup in it (its dialogs
    /// are PopupElement pages), so DismissPopup has none to close.
    /// </summary>
    public class PopupLayout : ContentView
    {
        public PopupLayout(bool dismissOnTap)
        {
        }

        public void DismissPopup()
        {
        }
    }

    /// <summary>
    /// An entry that offers suggestions; the app only asks for a suggestion's index.
    /// </summary>
    public class AutoCompleteView : ContentView
    {
        public IEnumerable Suggestions { get; set; }

        public int GetSuggestionIndex(object item)
            => (Suggestions ?? Array.Empty<object>()).Cast<object>().ToList().IndexOf(item);
    }
}
