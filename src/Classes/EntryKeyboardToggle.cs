/*
 * A SearchBar that forwards its Unfocused events to the handler given in the constructor, if one
 * is given.
 */
namespace Core.Classes
{
    public class EntryKeyboardToggle : SearchBar
    {
        public EntryKeyboardToggle(EventHandler? unfocusEvent = null)
        {
            this.AddUnfocusEvent(this, unfocusEvent);
        }

        private void AddUnfocusEvent(EntryKeyboardToggle entry, EventHandler? unfocusEvent = null)
        {
            // With no handler, nothing is subscribed.
            if (unfocusEvent == null)
                return;

            entry.Unfocused += (sender, e) =>
            {
                unfocusEvent.Invoke(sender, e);
            };
        }
    }
}
