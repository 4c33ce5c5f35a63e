using CommunityToolkit.Mvvm.Messaging;
using Core.Data;
using Core.Elements;
using Core.Helpers;
using Core.ZenLocalization;

namespace Core.Templates.MoveInventory
{
    /// <summary>
    /// First page of the move-inventory carousel: choosing the origin location loads the stock
    /// held there (from the local inventory database) into the model for the stock page.
    /// </summary>
    public class OriginTemplate : Grid
    {
        ComboBox<ComboBoxListData> locationComboBox;
        List<ComboBoxListData> locationData;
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

            locationData = LocationDataAccess.GetLocationsForWarehouse((int)App.LoggedInUser.whid)
                .Select(l => new ComboBoxListData { Id = l.ilid, RowText = l.ilname }).ToList();

            locationComboBox = new ComboBox<ComboBoxListData>(locationData, new ComboBoxActions
            {
                TextChanged = LocationComboBox_TextChanged,
                ItemSelected = LocationComboBox_ItemSelected
            }, true);

            Label header = new Label { Text = $"{ZenStrings.Origin}:", FontSize = 20 };
            header.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
            originLabel = new Label { FontSize = 20 };
            originLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

            this.Add(new HorizontalStackLayout { Spacing = 10, Children = { header, originLabel } }, 0, 0);
            this.Add(locationComboBox, 0, 1);
        }

        void LocationComboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            locationComboBox.DropDown.ItemsSource = string.IsNullOrEmpty(e.NewTextValue)
                ? locationData
                : locationData.FindAll(d => d.RowText.Contains(e.NewTextValue, StringComparison.CurrentCultureIgnoreCase));
        }

        void LocationComboBox_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is not ComboBoxListData data || BindingContext is not MoveInventoryCarouselObject carouselObject)
                return;

            MoveInventoryModel model = carouselObject.Model;
            model.originLocationId = data.Id;
            originLabel.Text = data.RowText;

            List<InvItemsRestObject> stock = GetStockAtLocation(data.Id);
            model.inventoryItems.Clear();
            model.inventoryItems.AddRange(stock);
            model.filteredInventoryItems.Clear();
            model.filteredInventoryItems.AddRange(stock);

            // A new origin starts the stock and confirm pages afresh.
            WeakReferenceMessenger.Default.Send(new SimpleMessage("removeSelection"));
            WeakReferenceMessenger.Default.Send(new ComplexMessage<ZenObservableCollection<InvItemsRestObject>>("UpdateConfirmListForEasyMove", model.inventoryItems));
        }

        /// <summary>
        /// One line per item, lot and expiry held at the location; the serial rows of an item add
        /// up to its stock.
        /// </summary>
        static List<InvItemsRestObject> GetStockAtLocation(int locationId)
        {
            return InventoryDataAccess.GetSplitLocationInvItems(0)
                .FindAll(s => Convert.ToInt32(s.LocationId) == locationId)
                .GroupBy(s => new { s.IMasterId, s.LotNumber, s.ExpiryDate })
                .Select(g =>
                {
                    ItemMaster itemMaster = ItemMasterDataAccess.GetItemMasterById(g.Key.IMasterId);
                    double stock = g.Sum(s => s.Expected);
                    return new InvItemsRestObject
                    {
                        imasterid = itemMaster.imasterid,
                        sku = itemMaster.imastersku,
                        upc = itemMaster.imasterupc,
                        description = itemMaster.imasterdesc,
                        invLocationId = locationId,
                        warehouseId = (int)App.LoggedInUser.whid,
                        inStock = (int)stock,
                        lotNumber = g.Key.LotNumber,
                        moveItemObj = new MoveItemObject
                        {
                            itemId = itemMaster.imasterid,
                            itemMaster = itemMaster,
                            sku = itemMaster.imastersku,
                            stock = stock,
                            lotNumber = string.IsNullOrEmpty(g.Key.LotNumber) ? null : g.Key.LotNumber,
                            expirationDate = itemMaster.perishable != 0 ? g.Key.ExpiryDate : null
                        }
                    };
                })
                .ToList();
        }
    }
}
