/*
 * Loads the warehouses once when the control is built, filters that list as the search text
 * changes, and keeps the id of the chosen warehouse in SelectedWhid. Picking a row sets the id,
 * copies its name into the search bar and hides the list. Leaving the search bar with text equal
 * to a warehouse name, ignoring case, selects that warehouse as well. Changing the text never
 * clears SelectedWhid, so it keeps the last warehouse chosen.
 */
using Core.Data;
using Core.Elements;

namespace Core.Views
{
    /// <summary>
    /// A searchable drop-down of the company's warehouses. SelectedWhid stays 0 until a warehouse
    /// is chosen.
    /// </summary>
    public class WarehouseComboBox : ContentView
    {
        ComboBox<ComboBoxListData> comboBox;
        List<ComboBoxListData> warehouses;

        public int SelectedWhid { get; set; }

        public WarehouseComboBox()
        {
            // The list is read once, here; warehouses added later appear only in a new control.
            warehouses = WarehouseDataAccess.GetWarehouses()
                .Select(w => new ComboBoxListData { Id = w.whid, RowText = w.whname }).ToList();

            ComboBoxActions actions = new ComboBoxActions
            {
                TextChanged = SearchBar_TextChanged,
                ItemSelected = DropDown_ItemSelected,
                SearchLostFocus = SearchBar_Unfocused
            };

            comboBox = new ComboBox<ComboBoxListData>(warehouses, actions, true);
            Content = comboBox;
        }

        public void UnfocusEntry()
        {
            comboBox.SearchBar.Unfocus();
        }

        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Null text becomes empty, and every name contains the empty string, so clearing the
            // box lists all warehouses again; typing "nor" keeps only the names containing "nor",
            // in any case.
            string text = e.NewTextValue ?? "";
            comboBox.DropDown.ItemsSource = warehouses.FindAll(w => w.RowText.Contains(text, StringComparison.CurrentCultureIgnoreCase));
            comboBox.DropDown.IsVisible = true;
        }

        void DropDown_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is ComboBoxListData data)
            {
                // The id is set before the text, so the later unfocus check finds the same
                // warehouse by name.
                SelectedWhid = data.Id;
                comboBox.SearchBar.Text = data.RowText;
                comboBox.DropDown.IsVisible = false;
            }
        }

        void SearchBar_Unfocused(object sender, FocusEventArgs e)
        {
            // A typed or scanned name that matches a warehouse exactly selects it.
            ComboBoxListData match = warehouses.Find(w => w.RowText.Equals(comboBox.SearchBar.Text, StringComparison.CurrentCultureIgnoreCase));
            // With no exact match, the earlier selection, or 0, stays.
            if (match != null)
            {
                SelectedWhid = match.Id;
            }
        }
    }
}
