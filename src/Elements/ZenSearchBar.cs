using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Core.Elements
{
    /// <summary>
    /// Entry used for typed or scanned search text, in the search bar colours.
    /// </summary>
    public class ZenSearchEntry : Entry
    {
        public ZenSearchEntry()
        {
            this.SetAppThemeColor(TextColorProperty, ZenColor.SearchBarText, ZenColor.SearchBarTextDark);
            this.SetAppThemeColor(PlaceholderColorProperty, ZenColor.SearchBarPlaceholder, ZenColor.SearchBarPlaceholderDark);
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);
        }
    }

    /// <summary>
    /// Search box: a ZenSearchEntry with a placeholder; callers attach to Entry's events.
    /// </summary>
    public class ZenSearchBar : Grid
    {
        public ZenSearchEntry Entry { get; set; }

        public string Text
        {
            get
            {
                return Entry.Text;
            }
            set
            {
                Entry.Text = value;
            }
        }

        /// <summary>
        /// clearButton shows the entry's clear button while text is being edited.
        /// </summary>
        public ZenSearchBar(string placeholder, bool clearButton)
        {
            Entry = new ZenSearchEntry { Placeholder = placeholder };
            if (clearButton)
            {
                Entry.ClearButtonVisibility = ClearButtonVisibility.WhileEditing;
            }
            this.Add(Entry);
        }
    }
}
