/*
 * Lets the user pick an origin location, then fills the shared move model with the stock held
 * there and tells the other carousel pages. LocationComboBox builds the filtered location picker
 * that both this page and the move confirm page use. On selection, the handler records
 * originLocationId and refreshes the location's stock from the server. It then reads the stock
 * back from the local store, gives each line a new MoveItemObject, and replaces both item
 * collections of the model. Finally it broadcasts removeSelection and the new line list, and the
 * runIndicator and endIndicator messages wrap all of this work.
 */
using CommunityToolkit.Mvvm.Messaging;
using Core.Data;
using Core.Elements;
using Core.Helpers;
using Core.Rest;
using Core.ZenLocalization;

namespace Core.Templates.MoveInventory
{
    /// <summary>
    /// First page of the move-inventory carousel: choosing the origin location loads the stock
    /// held there (downloaded from the server, or as last downloaded when offline) into the model
    /// for the stock page.
    /// </summary>
    public class OriginTemplate : Grid
    {
        Label originLabel;

        public OriginTemplate()
        {
            RowDefinitions = new RowDefinitionCollection
            {
                new() { Height = GridLength.Auto },
                new() { Height = GridLength.Auto },
                new() { Height = GridLength.Star }
            };
            RowSpacing = 10;
            Padding = 10;
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            var header = new Label { Text = $"{ZenStrings.Origin}:", FontSize = 20 };
            header.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
            originLabel = new Label { FontSize = 20 };
            originLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

            this.Add(new HorizontalStackLayout { Spacing = 10, Children = { header, originLabel } }, 0, 0);
            this.Add(LocationComboBox(LocationComboBox_ItemSelected), 0, 1);
        }

        /// <summary>
        /// A combo box over the locations of the user's warehouse, filtered as the user types (the
        /// origin and confirm pages choose their location with it).
        /// </summary>
        internal static ComboBox<ComboBoxListData> LocationComboBox(EventHandler<SelectedItemChangedEventArgs> itemSelected)
        {
            // The locations are read once, when the combo box is built, so a location added later
            // shows only in a newly built combo box.
            var locationData = LocationDataAccess.GetLocationsForWarehouse(App.LoggedInUser.whid)
                .Select(l => new ComboBoxListData { Id = l.ilid, RowText = l.ilname }).ToList();

            // Declared before construction so the lambdas below can reach the combo box; they run
            // only on events, which come after the assignment.
            ComboBox<ComboBoxListData> locationComboBox = null;
            // Typing filters by a case-insensitive substring of the location name, so "a1" keeps
            // "A1-02" and "Bay a1"; clearing the text restores the full list. A selection hides
            // the drop-down before the event is passed on to the caller's handler.
            locationComboBox = new ComboBox<ComboBoxListData>(locationData, new ComboBoxActions
            {
                TextChanged = (sender, e) => locationComboBox.DropDown.ItemsSource = string.IsNullOrEmpty(e.NewTextValue)
                    ? locationData
                    : locationData.FindAll(d => d.RowText.Contains(e.NewTextValue, StringComparison.CurrentCultureIgnoreCase)),
                ItemSelected = (sender, e) =>
                {
                    locationComboBox.DropDown.IsVisible = false;
                    itemSelected(sender, e);
                }
            }, true);
            locationComboBox.SearchBar.Placeholder = ZenStrings.ScanOrSearchLocation;
            return locationComboBox;
        }

        async void LocationComboBox_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is not ComboBoxListData data || BindingContext is not MoveInventoryCarouselObject carouselObject)
                return;

            var model = carouselObject.Model;
            model.originLocationId = data.Id;
            originLabel.Text = data.RowText;

            WeakReferenceMessenger.Default.Send(new SimpleMessage("runIndicator"));
            try
            {
                // Refreshes the stock of this location so that the local read below is current.
                await RestManager.GetLocationInventory(data.Id, App.LoggedInUser.whid);
            }
            catch (OfflineException)
            {
                // Offline, the stock last downloaded for the location is shown.
            }

            var stock = StockInvItemsDataAccess.GetStockItems(data.Id);
            foreach (var line in stock)
            {
                // Each line gets a new move object, so quantities entered for a previous origin
                // are dropped; an empty lot number is stored as null.
                line.moveItemObj = new MoveItemObject
                {
                    itemId = line.imasterid,
                    itemMaster = ItemMasterDataAccess.GetItemMasterById(line.imasterid),
                    sku = line.sku,
                    stock = line.inStock,
                    lotNumber = string.IsNullOrEmpty(line.lotNumber) ? null : line.lotNumber,
                    expirationDate = line.expirationDate
                };
            }
            // The full collection and the filtered one are both replaced with the same lines, so
            // the stock page starts again with no filter applied.
            model.inventoryItems.Clear();
            model.inventoryItems.AddRange(stock);
            model.filteredInventoryItems.Clear();
            model.filteredInventoryItems.AddRange(stock);

            // A new origin starts the stock and confirm pages afresh.
            WeakReferenceMessenger.Default.Send(new SimpleMessage("removeSelection"));
            WeakReferenceMessenger.Default.Send(new ComplexMessage<ZenObservableCollection<InvItemsRestObject>>("UpdateConfirmListForEasyMove", model.inventoryItems));
            WeakReferenceMessenger.Default.Send(new SimpleMessage("endIndicator"));
        }
    }
}
