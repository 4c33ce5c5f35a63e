/*
 * Lets the user pick the supplier and the starting location for received lines, and writes both
 * into the shared receive model. The supplier and location lists are read once in the constructor
 * and narrowed by Filter as the user types. A selection looks the full record up again by its id.
 * The supplier label follows the model through a binding, while the location label is set by hand,
 * both on selection and when the binding context arrives.
 */
using Core.Data;
using Core.Elements;
using Core.Lang;
using Core.ZenLocalization;

namespace Core.Templates.ReceiveWOPO
{
    /// <summary>
    /// First page of the receive-without-PO carousel: the supplier the goods come from and the
    /// location new lines start at (the warehouse's default location until another is chosen).
    /// </summary>
    public class GeneralTemplate : Grid
    {
        ComboBox<ComboBoxListData> supplierComboBox;
        ComboBox<ComboBoxListData> locationComboBox;
        /// <summary>
        /// Snapshots taken at construction; Filter always narrows from these full lists, never from
        /// an earlier filtered result.
        /// </summary>
        List<ComboBoxListData> supplierData;
        List<ComboBoxListData> locationData;
        Label supplierLabel;
        Label locationLabel;

        public GeneralTemplate()
        {
            RowDefinitions = new RowDefinitionCollection
            {
                new() { Height = GridLength.Auto },
                new() { Height = GridLength.Auto },
                new() { Height = GridLength.Auto },
                new() { Height = GridLength.Auto },
                new() { Height = GridLength.Star }
            };
            RowSpacing = 10;
            Padding = 10;
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            supplierData = SupplierDataAccess.GetSuppliers()
                .Select(s => new ComboBoxListData { Id = s.supplierid, RowText = s.suppliername }).ToList();
            locationData = LocationDataAccess.GetLocationsForWarehouse(App.LoggedInUser.whid)
                .Select(l => new ComboBoxListData { Id = l.ilid, RowText = l.ilname }).ToList();

            // Both combo boxes share Filter, but each one filters only its own list.
            supplierComboBox = new ComboBox<ComboBoxListData>(supplierData, new ComboBoxActions
            {
                TextChanged = (s, e) => Filter(supplierComboBox, supplierData, e.NewTextValue),
                ItemSelected = Supplier_Selected
            }, true);

            locationComboBox = new ComboBox<ComboBoxListData>(locationData, new ComboBoxActions
            {
                TextChanged = (s, e) => Filter(locationComboBox, locationData, e.NewTextValue),
                ItemSelected = Location_Selected
            }, true);

            supplierLabel = new Label { FontSize = 20 };
            supplierLabel.SetBinding(Label.TextProperty, "Model.Supplier.suppliername");
            locationLabel = new Label { FontSize = 20 };

            this.Add(Header($"{Lexicon.GetConcept("SUPPLIER")}:", supplierLabel), 0, 0);
            this.Add(supplierComboBox, 0, 1);
            this.Add(Header($"{ZenStrings.Location}:", locationLabel), 0, 2);
            this.Add(locationComboBox, 0, 3);
        }

        static View Header(string text, Label value)
        {
            var header = new Label { Text = text, FontSize = 20 };
            header.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
            value.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
            return new HorizontalStackLayout { Spacing = 10, Children = { header, value } };
        }

        /// <summary>
        /// Empty text shows the whole list; otherwise the names are matched by case-insensitive
        /// substring, so "ac" keeps both "Acme" and "Pacific".
        /// </summary>
        static void Filter(ComboBox<ComboBoxListData> comboBox, List<ComboBoxListData> data, string text)
        {
            comboBox.DropDown.ItemsSource = string.IsNullOrEmpty(text)
                ? data
                : data.FindAll(d => d.RowText.Contains(text, StringComparison.CurrentCultureIgnoreCase));
        }

        void Supplier_Selected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is ComboBoxListData data && BindingContext is ReceiveWOPOCarouselObject carouselObject)
            {
                // Stores the full supplier record fetched by its id; the supplier label picks it
                // up through its binding on Model.Supplier.
                carouselObject.Model.Supplier = SupplierDataAccess.GetSupplier(data.Id);
            }
        }

        void Location_Selected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is ComboBoxListData data && BindingContext is ReceiveWOPOCarouselObject carouselObject)
            {
                // The location label is not bound, so it is updated here together with the model.
                carouselObject.Model.Location = LocationDataAccess.GetInvLocation(data.Id);
                locationLabel.Text = carouselObject.Model.Location.ilname;
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // ??= keeps a location that was already chosen when the context is set again; only an
            // empty location gets the warehouse default.
            if (BindingContext is ReceiveWOPOCarouselObject carouselObject)
            {
                // ItemTemplate puts new lines at Model.Location, so it starts at the default one.
                carouselObject.Model.Location ??= LocationDataAccess.GetDefaultLocation(App.LoggedInUser.whid);
                // When the warehouse has no default location, the null-conditional leaves the
                // label empty.
                locationLabel.Text = carouselObject.Model.Location?.ilname;
            }
        }
    }
}
