/*
 * Shows the supplier and the received lines through bindings on the carousel object's model, and
 * submits them at most once. Submit first writes the lines and their serials into the local
 * inventory store. It then asks SyncManager to process the pending inventory data, and pops the
 * page whether or not the upload went through.
 */
using Core.Data;
using Core.Elements;
using Core.Lang;
using Core.Rest;
using Core.ZenLocalization;

namespace Core.Templates.ReceiveWOPO
{
    /// <summary>
    /// Last page of the receive-without-PO carousel: the supplier, the received lines, and Submit,
    /// which stores the receipt in the local inventory database, uploads it with the other local
    /// changes (receiving/process) and closes the page. Offline, the upload waits for the next sync.
    /// </summary>
    public class ConfirmTemplate : Grid
    {
        ListView itemList;
        EnhancedButton submitButton;
        /// <summary>
        /// Set on the first real submit and never cleared, so this page instance submits at most
        /// once, however often the button is tapped.
        /// </summary>
        bool submitted;

        public ConfirmTemplate()
        {
            RowDefinitions = new RowDefinitionCollection
            {
                new() { Height = GridLength.Auto },
                new() { Height = GridLength.Star },
                new() { Height = new GridLength(50, GridUnitType.Absolute) }
            };
            RowSpacing = 10;
            Padding = 10;
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            var supplierHeader = new Label { Text = $"{Lexicon.GetConcept("SUPPLIER")}:", FontSize = 20 };
            supplierHeader.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
            var supplierLabel = new Label { FontSize = 20 };
            supplierLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
            // The path resolves against the carousel object, which is the binding context, through
            // its Model.
            supplierLabel.SetBinding(Label.TextProperty, "Model.Supplier.suppliername");

            itemList = new ListView
            {
                RowHeight = 150,
                ItemTemplate = new DataTemplate(typeof(ReceiveNoPODataListCell))
            };
            itemList.SetBinding(ListView.ItemsSourceProperty, "Model.ItemListView");
            itemList.SetAppThemeColor(ListView.BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);

            submitButton = new EnhancedButton
            {
                Text = ZenStrings.Submit,
                BackgroundColor = ZenColor.SaveButtonBackground,
                TextColor = Colors.White
            };
            submitButton.Clicked += SubmitButton_Clicked;

            this.Add(new HorizontalStackLayout { Spacing = 10, Children = { supplierHeader, supplierLabel } }, 0, 0);
            this.Add(itemList, 0, 1);
            this.Add(submitButton, 0, 2);
        }

        async void SubmitButton_Clicked(object sender, EventArgs e)
        {
            if (submitted || BindingContext is not ReceiveWOPOCarouselObject carouselObject)
                return;

            var model = carouselObject.Model;
            // An empty receipt is ignored: no message is shown and submitted stays false.
            if (model.ReceiveNoPoItems.Count == 0)
                return;

            submitted = true;
            // Stored locally before the upload, so the receipt is kept even when the sync can't
            // reach the server.
            InventoryDataAccess.InsertReceivedNoPo(model.ReceiveNoPoItems, model.ReceiveNoPoSerials);

            try
            {
                await SyncManager.ProcessInventoryData();
            }
            catch (OfflineException)
            {
            }

            // Reached both on success and when offline; in the offline case the receipt stays
            // local for a later sync.
            await Navigation.PopAsync();
        }
    }
}
