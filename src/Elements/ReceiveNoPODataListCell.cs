using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Core.ViewModels;
using Core.ZenLocalization;

namespace Core.Elements
{
    /// <summary>
    /// Received line (ReceiveNoPOViewModel): SKU, description, location, lot and expiry with the
    /// quantity on the right. A line still missing lot or serials is tinted red.
    /// </summary>
    public class ReceiveNoPODataListCell : ViewCell
    {
        DataListCellLabel lot, date;

        public ReceiveNoPODataListCell()
        {
            DataListCellGrid grid = new DataListCellGrid
            {
                Padding = new Thickness(10, 5),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
            grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);

            DataListCellLabel sku = new DataListCellLabel { FontAttributes = FontAttributes.Bold };
            sku.SetBinding(Label.TextProperty, "Sku");
            DataListCellLabel description = new DataListCellLabel();
            description.SetBinding(Label.TextProperty, "Description");
            DataListCellLabel location = new DataListCellLabel();
            location.SetBinding(Label.TextProperty, "polocation");
            lot = new DataListCellLabel();
            date = new DataListCellLabel();
            DataListCellLabel quantity = new DataListCellLabel { HorizontalTextAlignment = TextAlignment.Center };
            quantity.SetBinding(Label.TextProperty, "polqty", stringFormat: ZenStrings.QTY + ": {0}");

            Rectangle detailMissing = new Rectangle { Fill = Colors.Red, Opacity = .25 };
            detailMissing.SetBinding(VisualElement.IsVisibleProperty, "DetailMissing");

            grid.Add(new VerticalStackLayout { Children = { sku, description, location, lot, date } }, 0, 0);
            grid.Add(quantity, 1, 0);
            grid.AddWithSpan(detailMissing, 0, 0, 1, 2);
            View = grid;
        }

        /// <summary>
        /// Lot and expiry lines are filled only when the line has them; a changed line is
        /// reinserted by the caller, which binds it again.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (BindingContext is ReceiveNoPOViewModel line)
            {
                lot.Text = string.IsNullOrEmpty(line.LotNumber) ? "" : ZenStrings.LotNoWithColonAndTrailingSpace + line.LotNumber;
                date.Text = string.IsNullOrEmpty(line.DateString) ? "" : ZenStrings.ExpiresWithColonAndTrailingSpace + line.DateString;
            }
        }
    }
}
