using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace Core.Elements
{
    /// <summary>
    /// Label of an item card. With Override it is shown only while it has text, so an empty lot or
    /// expiry line takes no room.
    /// </summary>
    public class ItemCardLabel : Label
    {
        bool _Override;

        public bool Override
        {
            get
            {
                return _Override;
            }
            set
            {
                _Override = value;
                UpdateVisibility();
            }
        }

        public ItemCardLabel()
        {
            this.SetAppThemeColor(TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == TextProperty.PropertyName)
            {
                UpdateVisibility();
            }
        }

        void UpdateVisibility()
        {
            if (_Override)
            {
                IsVisible = !string.IsNullOrEmpty(Text);
            }
        }
    }

    /// <summary>
    /// The views an ImprovedItemCard lays out.
    /// </summary>
    public class ItemCardDetail
    {
        public Image ItemCardImage { get; set; }
        public ItemCardLabel Sku { get; set; }
        public ItemCardLabel Qty { get; set; }
        public ItemCardLabel Description { get; set; }
        public ItemCardLabel Expiration { get; set; }
        public ItemCardLabel Lot { get; set; }
        public Rectangle OpacityBox { get; set; }
    }

    /// <summary>
    /// Item card: image on the left; SKU and quantity on the first line, then description, expiry
    /// and lot; the opacity box covers the whole card.
    /// </summary>
    public class ImprovedItemCard : ZenGrid
    {
        public ImprovedItemCard(bool themedBackground)
            : base(themedBackground)
        {
            Padding = 10;
            ColumnSpacing = 10;
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (int i = 0; i < 4; i++)
            {
                AddRow(1, GridUnitType.Auto);
            }
        }

        public void AddChildren(ItemCardDetail details)
        {
            this.AddWithSpan(details.ItemCardImage, 0, 0, 4, 1);
            this.Add(details.Sku, 1, 0);
            this.Add(details.Qty, 2, 0);
            this.AddWithSpan(details.Description, 1, 1, 1, 2);
            this.AddWithSpan(details.Expiration, 2, 1, 1, 2);
            this.AddWithSpan(details.Lot, 3, 1, 1, 2);
            this.AddWithSpan(details.OpacityBox, 0, 0, 4, 3);
        }
    }
}
