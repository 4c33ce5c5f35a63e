/*
 * Builds the list of orders that can be received and opens the receiving page for the chosen one.
 * LoadList gathers shipped, open transfer orders and the local purchase orders into a dictionary
 * from each displayed Receivable to its order. Receivable_Selected looks the tapped row up in that
 * dictionary to choose which ReceivePOPage constructor to call. The list loads once on
 * construction and again whenever the refresh message arrives, for example after a receipt.
 */
using CommunityToolkit.Mvvm.Messaging;
using Core.Classes;
using Core.Data;
using Core.Elements;
using Core.Helpers;
using Core.Rest;
using Core.Views;
using Core.ZenLocalization;

namespace Core
{
    /// <summary>
    /// Entry to receiving: the open purchase orders of the local inventory database and the shipped
    /// transfer orders coming to the user's warehouse (from the server, or from the offline tables
    /// when it cannot be reached). A row opens ReceivePOPage; the button below receives without a
    /// purchase order. The list reloads on "RefreshReceivePage".
    /// </summary>
    public class ReceivePage : ContentPage
    {
        ListView receivableList;
        /// <summary>
        /// Maps each row shown in the list to the transfer order or purchase order it was made
        /// from; replaced as a whole on each load.
        /// </summary>
        Dictionary<Receivable, object> sources = new Dictionary<Receivable, object>();

        public ReceivePage()
        {
            Title = ZenStrings.Receiving;
            new SettingsToolBarMenu().AddSettingsToolBar(this);
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            receivableList = new ListView
            {
                RowHeight = 70,
                ItemTemplate = new DataTemplate(() =>
                {
                    var icon = new Label { FontFamily = "GoogleIcons", FontSize = 30, VerticalTextAlignment = TextAlignment.Center };
                    icon.SetBinding(Label.TextProperty, nameof(Receivable.MaterialIcon));
                    var altId = new DataListCellLabel { FontAttributes = FontAttributes.Bold };
                    altId.SetBinding(Label.TextProperty, nameof(Receivable.AltId));
                    var from = new DataListCellLabel();
                    from.SetBinding(Label.TextProperty, nameof(Receivable.SupplierOrWarehouse));
                    var shipVia = new DataListCellLabel();
                    shipVia.SetBinding(Label.TextProperty, nameof(Receivable.ShipVia));

                    var grid = new DataListCellGrid
                    {
                        Padding = new Thickness(10, 5),
                        ColumnDefinitions = { new ColumnDefinition(new GridLength(40)), new ColumnDefinition(GridLength.Star) }
                    };
                    grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);
                    grid.Add(icon, 0, 0);
                    grid.Add(new VerticalStackLayout { Children = { altId, from, shipVia } }, 1, 0);
                    return new ViewCell { View = grid };
                })
            };
            receivableList.ItemSelected += Receivable_Selected;

            var withoutPO = new EnhancedButton
            {
                Text = ZenStrings.ReceiveWithoutPO,
                BackgroundColor = ZenColor.SaveButtonBackground,
                TextColor = ZenColor.ButtonText
            };
            withoutPO.Clicked += async (sender, e) => await Navigation.PushAsync(new ReceiveWOPOGeneralPage());

            var content = new Grid
            {
                Padding = 10,
                RowSpacing = 10,
                RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(new GridLength(50)) }
            };
            content.Add(receivableList, 0, 0);
            content.Add(withoutPO, 0, 1);
            Content = content;

            // Registers this page for the refresh message that ReceivePOPage sends after a
            // receipt.
            WeakReferenceMessenger.Default.Register<MessageHelper<SimpleMessage>>(this, (r, m) =>
            {
                if (m.Value.Message == "RefreshReceivePage")
                {
                    LoadList();
                }
            });

            // Not awaited: the constructor returns with an empty list that fills in when loading
            // ends.
            LoadList();
        }

        public async void LoadList()
        {
            var whid = App.LoggedInUser.whid;
            List<TransferOrderReceive> transferOrders;
            // Any exception, not only being offline, falls back to the transfer orders stored
            // offline.
            try
            {
                var totalPages = await RestManager.GetTotalPagesForTransferOrderCount();
                transferOrders = await RestManager.GetReceivableTransferOrders(whid, totalPages);
            }
            catch (Exception)
            {
                transferOrders = OfflineManager.GetTransferOrderReceives();
            }

            var loaded = new Dictionary<Receivable, object>();
            // The same filter applies to both sources: only transfer orders with something shipped
            // that are neither completed nor cancelled.
            foreach (var transferOrder in transferOrders.Where(t => t.Shipped > 0 && !t.Completed && !t.Cancelled))
            {
                loaded.Add(new Receivable(transferOrder), transferOrder);
            }
            // Purchase orders always come from the local database, whether or not the server
            // answered.
            foreach (var purchaseOrder in PurchaseOrderDataAccess.GetPurchaseOrders(whid))
            {
                loaded.Add(new Receivable(purchaseOrder), purchaseOrder);
            }

            // The dictionary and the list's rows are swapped together on the main thread, so a
            // selected row can always be found in sources.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                sources = loaded;
                receivableList.ItemsSource = loaded.Keys.ToList();
            });
        }

        async void Receivable_Selected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is not Receivable receivable)
            {
                return;
            }
            // Deselecting lets the same row be opened again; the null selection that follows
            // returns at the type check.
            receivableList.SelectedItem = null;

            if (sources[receivable] is TransferOrderReceive transferOrder)
            {
                await Navigation.PushAsync(new ReceivePOPage(transferOrder));
            }
            else
            {
                // Any source that is not a transfer order is a purchase order, the only other kind
                // LoadList adds.
                await Navigation.PushAsync(new ReceivePOPage((PurchaseOrderHeader)sources[receivable]));
            }
        }
    }
}
