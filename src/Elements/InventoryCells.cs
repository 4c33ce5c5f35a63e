/*
 * Builds three inventory list rows: an item with its stock, the stock of an item at one location,
 * and one stock record of the split-location popup. The first two colour their grid from the bound
 * record's ColorIndex whenever the binding context changes; the third always uses the even-row
 * theme colour. Every text is bound by property name string, so the bound model must expose
 * properties with exactly these names: SKU and Description for items, Location and Quantity for
 * locations, and Location, Expected, LotNo, Date and SerialNo for stock records.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Core.Rest;

namespace Core.Elements
{
    /// <summary>
    /// Inventory list row: SKU, description and quantity in stock (columns 1:2:0.5).
    /// </summary>
    public class InventoryItemDataListCell : ViewCell
    {
        /// <summary>
        /// Kept as a field so OnBindingContextChanged can colour the grid for each bound item.
        /// </summary>
        DataListCellGrid grid;

        public InventoryItemDataListCell()
        {
            // The shares total 3.5, so the stock column gets 0.5 / 3.5, one seventh of the width,
            // and the description gets four sevenths.
            grid = new DataListCellGrid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) }
                }
            };

            // Only the first column gets left padding, which keeps the text off the row edge.
            DataListCellLabel sku = new DataListCellLabel { FontAttributes = FontAttributes.Bold, Padding = new Thickness(10, 0, 0, 0) };
            sku.SetBinding(Label.TextProperty, "SKU");
            DataListCellLabel description = new DataListCellLabel();
            description.SetBinding(Label.TextProperty, "Description");
            DataListCellLabel inStock = new DataListCellLabel { HorizontalTextAlignment = TextAlignment.Center };
            // Bound with no format, so InStock shows in its default string form.
            inStock.SetBinding(Label.TextProperty, "InStock");

            grid.Add(sku, 0, 0);
            grid.Add(description, 1, 0);
            grid.Add(inStock, 2, 0);
            View = grid;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Only an InventoryItem sets the colour; other contexts, including null, leave the
            // previous colour.
            if (BindingContext is InventoryItem item)
            {
                grid.SetRowColor(item.ColorIndex);
            }
        }
    }

    /// <summary>
    /// Stock of an item at one location: location name and quantity (columns 2:1, as the header).
    /// </summary>
    public class InventoryLocationItemDataListCell : ViewCell
    {
        /// <summary>
        /// Field for the same reason as in the item row: the colour is set after construction.
        /// </summary>
        DataListCellGrid grid;

        public InventoryLocationItemDataListCell()
        {
            // A 2:1 split gives the location two thirds of the width.
            grid = new DataListCellGrid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };

            DataListCellLabel location = new DataListCellLabel { Padding = new Thickness(10, 0, 0, 0) };
            location.SetBinding(Label.TextProperty, "Location");
            DataListCellLabel quantity = new DataListCellLabel();
            quantity.SetBinding(Label.TextProperty, "Quantity");

            grid.Add(location, 0, 0);
            grid.Add(quantity, 1, 0);
            View = grid;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext is InventoryItemLocation item)
            {
                // The colour changes only for an InventoryItemLocation context.
                grid.SetRowColor(item.ColorIndex);
            }
        }
    }

    /// <summary>
    /// One stock record of the split-location popup: location and quantity on the left; lot,
    /// expiry and serial (already prefixed by the caller) on the right.
    /// </summary>
    public class StockAdjustListCell : ViewCell
    {
        public StockAdjustListCell()
        {
            // A local is enough here, since this row is never recoloured per item.
            DataListCellGrid grid = new DataListCellGrid
            {
                Padding = new Thickness(10, 5),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
            // All records share the even-row colour, so the popup list has no alternating stripes.
            grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);

            DataListCellLabel location = new DataListCellLabel { FontAttributes = FontAttributes.Bold };
            location.SetBinding(Label.TextProperty, "Location");
            DataListCellLabel expected = new DataListCellLabel();
            expected.SetBinding(Label.TextProperty, "Expected");
            DataListCellLabel lot = new DataListCellLabel();
            lot.SetBinding(Label.TextProperty, "LotNo");
            DataListCellLabel date = new DataListCellLabel();
            date.SetBinding(Label.TextProperty, "Date");
            DataListCellLabel serial = new DataListCellLabel();
            serial.SetBinding(Label.TextProperty, "SerialNo");

            // Both stacks are centred vertically, so the two-label left stack lines up with the
            // three-label right stack.
            grid.Add(new VerticalStackLayout { VerticalOptions = LayoutOptions.Center, Children = { location, expected } }, 0, 0);
            grid.Add(new VerticalStackLayout { VerticalOptions = LayoutOptions.Center, Children = { lot, date, serial } }, 1, 0);
            View = grid;
        }
    }
}
