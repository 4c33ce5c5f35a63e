/*
 * Builds the list rows used for cycle counts: one row per open cycle count, one per counted item
 * line, and a compact list that shows item lines with the item row. The cycle count row and the
 * item row take their stripe colour from the bound record's ColorIndex through SetRowColor. The
 * cycle count row also listens for orientation messages sent by a CycleCountPage and shows or
 * hides its date column. The item row binds found and damaged, while Fill copies in the other
 * texts on each binding change and each appearance.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Core.Rest;
using Core.ZenLocalization;

namespace Core.Elements
{
    /// <summary>
    /// Open cycle count row: number, date started and locations, in the 1:2:3 columns of the
    /// CycleDataListLoadable header; the date column follows the header in portrait.
    /// </summary>
    public class CycleCountDataListCell : ViewCell
    {
        /// <summary>
        /// Kept as a field so the orientation handlers and OnBindingContextChanged reach the same
        /// grid after the constructor returns.
        /// </summary>
        DataListCellGrid grid;

        public CycleCountDataListCell()
        {
            grid = new DataListCellGrid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) }
                }
            };

            DataListCellLabel number = new DataListCellLabel { Padding = new Thickness(10, 0, 0, 0) };
            number.SetBinding(Label.TextProperty, "CycleCountId");
            DataListCellLabel dateStarted = new DataListCellLabel();
            // The custom pattern pads month and day to two digits and writes the year with four.
            dateStarted.SetBinding(Label.TextProperty, "DateStarted", stringFormat: "{0:MM/dd/yyyy}");
            DataListCellLabel locations = new DataListCellLabel();
            locations.SetBinding(Label.TextProperty, "LocationListString");

            grid.Add(number, 0, 0);
            grid.Add(dateStarted, 1, 0);
            grid.Add(locations, 2, 0);
            View = grid;

            // Runs only for this message name sent by a CycleCountPage; it shows the date and
            // gives its column back the 2-star share, so the columns return to 1:2:3.
            MessagingCenter.Subscribe<CycleCountPage>(this, "CycleListLandscape", sender =>
            {
                dateStarted.IsVisible = true;
                grid.ColumnDefinitions[1].Width = new GridLength(2, GridUnitType.Star);
            });

            // Hiding the label alone would leave an empty 2-star gap; a 0-star width gives the
            // column no share, so number and locations split the row 1:3.
            MessagingCenter.Subscribe<CycleCountPage>(this, "CycleListPortrait", sender =>
            {
                dateStarted.IsVisible = false;
                grid.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Star);
            });
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Only a CycleCount sets the colour; any other context, including null, leaves the
            // previous colour in place.
            if (BindingContext is CycleCount cycleCount)
            {
                grid.SetRowColor(cycleCount.ColorIndex);
            }
        }
    }

    /// <summary>
    /// Counted line of a cycle count location: SKU, description, lot, serial and expiry on the
    /// left; expected, found and damaged on the right. The counts are copied in again each time
    /// the row appears, because a count changes the line in place.
    /// </summary>
    public class CycleCountItemListCell : ViewCell
    {
        /// <summary>
        /// Fields rather than locals so Fill can rewrite these labels for each item the cell shows.
        /// </summary>
        DataListCellGrid grid;
        DataListCellLabel sku, description, lot, serial, expiry, expected, found, damaged;

        public CycleCountItemListCell()
        {
            grid = new DataListCellGrid
            {
                Padding = new Thickness(10, 5),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };

            sku = new DataListCellLabel { FontAttributes = FontAttributes.Bold };
            description = new DataListCellLabel();
            lot = new DataListCellLabel();
            serial = new DataListCellLabel();
            expiry = new DataListCellLabel();
            expected = new DataListCellLabel();
            found = new DataListCellLabel();
            damaged = new DataListCellLabel();
            // A count changes the line in place; these follow it.
            found.SetBinding(Label.TextProperty, nameof(ItemMaster.FoundString), stringFormat: ZenStrings.Found + ": {0}");
            damaged.SetBinding(Label.TextProperty, nameof(ItemMaster.Damaged), stringFormat: ZenStrings.Damaged + ": {0}");

            grid.Add(new VerticalStackLayout { Children = { sku, description, lot, serial, expiry } }, 0, 0);
            grid.Add(new VerticalStackLayout { VerticalOptions = LayoutOptions.Center, Children = { expected, found, damaged } }, 1, 0);
            View = grid;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Sets every copied text as soon as a new item is bound, so a reused cell does not
            // keep the previous item's values.
            Fill();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // These texts are copied, not bound, so they do not follow later property changes;
            // filling again here picks up values changed while the row was off screen.
            Fill();
        }

        void Fill()
        {
            // Any context other than an ItemMaster, including null, leaves all labels as they
            // were.
            if (BindingContext is not ItemMaster item)
            {
                return;
            }
            grid.SetRowColor(item.ColorIndex);
            sku.Text = item.SKU;
            description.Text = item.Description;
            // An empty or null lot gives empty text rather than a bare prefix; serial below works
            // the same way.
            lot.Text = string.IsNullOrEmpty(item.LotNumber) ? "" : ZenStrings.LotNoWithColonAndTrailingSpace + item.LotNumber;
            serial.Text = string.IsNullOrEmpty(item.Serial) ? "" : ZenStrings.SerialNoWithColonAndTrailingSpace + item.Serial;
            // ExpirationDate is nullable; null gives empty text, otherwise the date uses the same
            // MM/dd/yyyy pattern as the cycle count row.
            expiry.Text = item.ExpirationDate == null ? "" : ZenStrings.ExpiresWithColonAndTrailingSpace + item.ExpirationDate.Value.ToString("MM/dd/yyyy");
            // Plain concatenation with no null check: an Expected of 5 shows the QTY text, a
            // colon, a space and 5.
            expected.Text = ZenStrings.QTY + ": " + item.Expected;
        }
    }

    /// <summary>
    /// Compact list of the lines of one SKU, shown with CycleCountItemListCell.
    /// </summary>
    public class CycleItemListMiniLoadable : DataListLoadable<ItemMaster>
    {
        /// <summary>
        /// RecycleElement reuses cells for different items, which is why the item cell resets every
        /// copied label in Fill.
        /// </summary>
        public CycleItemListMiniLoadable(List<ItemMaster> items) : base(ListViewCachingStrategy.RecycleElement, false)
        {
            // A fixed 150 leaves room for the five labels stacked in the left column.
            _Table.RowHeight = 150;
            _Table.ItemTemplate = new DataTemplate(typeof(CycleCountItemListCell));
            _Table.ItemsSource = items;
        }
    }
}
