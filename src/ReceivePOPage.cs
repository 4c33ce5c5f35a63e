/*
 * Lets the user set, line by line, how much of an order to receive, then records the receipt at
 * the chosen location. Each constructor turns the order's lines into ReceiveLine objects with a
 * Remaining cap and a Progress text. Build lays out the location picker, item search bar, line
 * list and receive button. Rows, search picks and scans lead to ItemScanned or LineModal, which
 * only change the ReceiveLine objects. Receive_Clicked reads those objects, validates and submits
 * them, then leaves the page with a refresh message.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Messaging;
using Core.Classes;
using Core.Data;
using Core.Elements;
using Core.Helpers;
using Core.Lang;
using Core.Rest;
using Core.Views;
using Core.ZenLocalization;
using ItemMaster = Core.Data.ItemMaster;

namespace Core
{
    /// <summary>
    /// Receives the lines of a purchase order or of a shipped transfer order into one location.
    /// A row (or a scan in the item search bar) opens the line: quantity, lot and expiry for a
    /// purchase order's item that tracks them, and serials (ReceivePOSerialLayout). A transfer
    /// order is received on the server (online only); a purchase order is written to the local
    /// inventory database as changes and uploaded with them (receiving/process), later if offline.
    /// </summary>
    public class ReceivePOPage : ContentPage
    {
        /// <summary>
        /// Set in Build to the search bar of the most recently built page.
        /// </summary>
        public static ComboBox<ComboBoxListData> itemSearchBar { get; set; }

        TransferOrderReceive transferOrder;
        PurchaseOrderHeader purchaseOrder;
        List<ReceiveLine> lines;
        List<InvLocation> locations;
        Picker locationPicker;
        /// <summary>
        /// True while a receipt is being submitted, so repeated taps on the receive button do
        /// nothing.
        /// </summary>
        bool receiving;

        public ReceivePOPage(TransferOrderReceive transferOrder)
        {
            this.transferOrder = transferOrder;
            // For a transfer order the cap is the shipped count, cast to int so any fraction is
            // dropped.
            lines = transferOrder.Items.Select(item => new ReceiveLine(ItemMasterDataAccess.GetItemMasterById(item.ItemId), item.UOM, (int)item.ShippedCount)
            {
                TransferOrderItem = item,
                Progress = $"{ZenStrings.Shipped}: {item.ShippedCount}"
            }).ToList();
            Build(new Receivable(transferOrder).AltId);
        }

        public ReceivePOPage(PurchaseOrderHeader purchaseOrder)
        {
            this.purchaseOrder = purchaseOrder;
            // For a purchase order the cap is what is left, floored at zero: 10 ordered with 4
            // received gives 6, and 12 received gives 0 rather than -2.
            lines = PurchaseOrderDataAccess.GetPurchaseOrderLines(purchaseOrder).Select(line => new ReceiveLine(ItemMasterDataAccess.GetItemMasterById(line.polimasterid), line.poluom, (int)Math.Max(0, line.polquantity - line.polreceived))
            {
                PurchaseOrderLine = line,
                Progress = $"{ZenStrings.Received}: {line.polreceived} / {line.polquantity} {line.poluom}"
            }).ToList();
            Build(new Receivable(purchaseOrder).AltId);
        }

        void Build(string title)
        {
            Title = title;
            new SettingsToolBarMenu().AddSettingsToolBar(this);
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            locations = LocationDataAccess.GetLocationsForWarehouse(App.LoggedInUser.whid);
            // Prefers the first goods-in location of the user's warehouse and falls back to the
            // warehouse's default location.
            var start = LocationDataAccess.GetGoodsInLocationsForWarehouse(App.LoggedInUser.whid).FirstOrDefault()
                ?? LocationDataAccess.GetDefaultLocation(App.LoggedInUser.whid);
            locationPicker = new Picker { Title = ZenStrings.Location, ItemsSource = locations.Select(l => l.ilname).ToList() };
            // FindIndex returns -1 when the start location is null or not in the list, and
            // Math.Max turns that into the first location.
            locationPicker.SelectedIndex = Math.Max(0, locations.FindIndex(l => l.ilid == start?.ilid));

            var itemData = lines.Select(l => new ComboBoxListData { Id = l.Item.imasterid, RowText = l.Sku }).ToList();
            // Declared before assignment so the event lambdas below can refer to the search bar
            // they belong to.
            ComboBox<ComboBoxListData> searchBar = null;
            // Typing filters the drop-down to SKUs containing the text, ignoring case; empty text
            // shows every line again.
            searchBar = new ComboBox<ComboBoxListData>(itemData, new ComboBoxActions
            {
                TextChanged = (sender, e) => searchBar.DropDown.ItemsSource = itemData.FindAll(d => string.IsNullOrEmpty(e.NewTextValue) || d.RowText.Contains(e.NewTextValue, StringComparison.CurrentCultureIgnoreCase)),
                SearchLostFocus = (sender, e) => searchBar.DropDown.IsVisible = false,
                ItemSelected = (sender, e) =>
                {
                    if (e.SelectedItem is ComboBoxListData data)
                    {
                        // Clearing the selection lets the same SKU be chosen again; the null
                        // selection that follows fails the type check above.
                        searchBar.DropDown.SelectedItem = null;
                        // If two lines share an item, the first of them is opened.
                        LineModal(lines.First(l => l.Item.imasterid == data.Id));
                    }
                }
            }, true);
            searchBar.SearchBar.Placeholder = ZenStrings.ScanOrSearchItems;
            // Completing the entry hands its text to ItemScanned.
            searchBar.SearchBar.Completed += (sender, e) => ItemScanned(searchBar.SearchBar);
            itemSearchBar = searchBar;

            var lineList = new ListView
            {
                RowHeight = 90,
                ItemsSource = lines,
                ItemTemplate = new DataTemplate(() =>
                {
                    var sku = new DataListCellLabel { FontAttributes = FontAttributes.Bold };
                    sku.SetBinding(Label.TextProperty, nameof(ReceiveLine.Sku));
                    var description = new DataListCellLabel();
                    description.SetBinding(Label.TextProperty, nameof(ReceiveLine.Description));
                    var progress = new DataListCellLabel();
                    progress.SetBinding(Label.TextProperty, nameof(ReceiveLine.Progress));
                    var quantity = new DataListCellLabel { HorizontalTextAlignment = TextAlignment.Center };
                    // The quantity cell is bound to ToReceive, which raises change notification,
                    // so increments from scanning show without reloading the list.
                    quantity.SetBinding(Label.TextProperty, nameof(ReceiveLine.ToReceive), stringFormat: ZenStrings.QTY + ": {0}");

                    var grid = new DataListCellGrid
                    {
                        Padding = new Thickness(10, 5),
                        ColumnDefinitions = { new ColumnDefinition(new GridLength(3, GridUnitType.Star)), new ColumnDefinition(GridLength.Star) }
                    };
                    grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);
                    grid.Add(new VerticalStackLayout { Children = { sku, description, progress } }, 0, 0);
                    grid.Add(quantity, 1, 0);
                    return new ViewCell { View = grid };
                })
            };
            lineList.ItemSelected += (sender, e) =>
            {
                if (e.SelectedItem is ReceiveLine line)
                {
                    // Deselecting lets the same row be tapped again; the resulting null selection
                    // fails the type check.
                    lineList.SelectedItem = null;
                    LineModal(line);
                }
            };

            var receiveButton = new EnhancedButton
            {
                Text = ZenStrings.Receive,
                BackgroundColor = ZenColor.SaveButtonBackground,
                TextColor = ZenColor.ButtonText
            };
            receiveButton.Clicked += Receive_Clicked;

            var content = new Grid
            {
                Padding = 10,
                RowSpacing = 10,
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(new GridLength(50))
                }
            };
            content.Add(locationPicker, 0, 0);
            content.Add(searchBar, 0, 1);
            content.Add(lineList, 0, 2);
            content.Add(receiveButton, 0, 3);
            Content = content;
        }

        /// <summary>
        /// A scanned or typed SKU, UPC or "IM+id" of a line: with one-to-one scanning an item
        /// without lot, expiry or serials is counted one up, any other opens its line.
        /// </summary>
        void ItemScanned(Entry searchEntry)
        {
            // The entry is trimmed and emptied before the lookup, so the next scan starts blank
            // even when nothing matches.
            var text = searchEntry.Text?.Trim() ?? "";
            searchEntry.Text = string.Empty;
            // The IM+ form must match exactly, while SKU and UPC compare ignoring case; the first
            // matching line wins and an unknown code is dropped without a message.
            var line = lines.FirstOrDefault(l => text == $"IM+{l.Item.imasterid}"
                || string.Equals(l.Item.imastersku, text, StringComparison.CurrentCultureIgnoreCase)
                || string.Equals(l.Item.imasterupc, text, StringComparison.CurrentCultureIgnoreCase));
            if (line == null)
            {
                return;
            }

            // Lot number and expiry are asked only for purchase orders, so on a transfer order
            // only serials force the modal: a serialized item is never basic, and on a purchase
            // order a lot-tracked or perishable item is not either.
            var basic = line.Item.serialized != 1 && (transferOrder != null || line.Item.tracklot != 1 && line.Item.perishable != 1);
            if (App.Settings.enableonetoonescanning == 1 && basic)
            {
                // Counting stops at Remaining: with 3 remaining and 3 already counted, a further
                // scan leaves 3.
                line.ToReceive = Math.Min(line.ToReceive + 1, line.Remaining);
            }
            else
            {
                LineModal(line);
            }
        }

        async void LineModal(ReceiveLine line)
        {
            var stack = new VerticalStackLayout { Spacing = 10 };
            stack.Add(new ZenLabel { Text = $"{line.Sku}: {line.Description}" });

            var picker = new ItemPicker(startHigh: false, trackedByDecimal: false);
            // The entry is capped at Remaining and starts from the line's current ToReceive.
            picker.PickerEntry.Max = line.Remaining;
            picker.PickerEntry.Text = line.ToReceive.ToString();
            stack.Add(picker);

            Entry lotEntry = null;
            DatePicker datePicker = null;
            // Lot and expiry fields exist only for a purchase order and are read back in the save
            // handler, where an absent field yields null.
            if (purchaseOrder != null && line.Item.tracklot == 1)
            {
                lotEntry = new Entry { Placeholder = ZenStrings.LotNumber, Text = line.LotNumber };
                stack.Add(lotEntry);
            }
            if (purchaseOrder != null && line.Item.perishable == 1)
            {
                // An expiry not yet set starts at today.
                datePicker = new DatePicker { Date = line.Expiry ?? DateTime.Today };
                stack.Add(datePicker);
            }
            if (line.Item.serialized == 1)
            {
                var serialButton = new EnhancedButton
                {
                    Text = string.Format(ZenStrings.ScanSerial, Lexicon.GetField("ITEMMASTER", "IMFSERIALNO")),
                    BackgroundColor = ZenColor.SaveButtonBackground,
                    TextColor = ZenColor.ButtonText
                };
                serialButton.Clicked += async (sender, e) =>
                {
                    // The serial layout is given the quantity currently typed in the entry, not
                    // the saved ToReceive; unparsable text counts as 0.
                    var delivered = double.TryParse(picker.PickerEntry.Text, out double value) ? value : 0;
                    // Both branches hand over the line's own Serials collection, which
                    // Receive_Clicked later counts and sends.
                    var serialLayout = line.PurchaseOrderLine != null
                        ? new ReceivePOSerialLayout(line.PurchaseOrderLine, delivered, line.Serials)
                        : new ReceivePOSerialLayout(line.TransferOrderItem, delivered, line.Serials);
                    var serialPopup = new PopupElement(serialLayout, true, true);
                    serialLayout.CloseButton.Clicked += (closeSender, closeEvent) => serialPopup.ClosePopupElement();
                    await Navigation.PushModalAsync(serialPopup);
                };
                stack.Add(serialButton);
            }

            var popup = new PopupElement(stack, true, true);
            var cancelButton = new EnhancedButton { Text = ZenStrings.Cancel, BackgroundColor = ZenColor.CancelButtonBackground, TextColor = ZenColor.ButtonText };
            // Cancel closes without touching the line, so the quantity, lot and expiry typed here
            // are discarded.
            cancelButton.Clicked += (sender, e) => popup.ClosePopupElement();
            var saveButton = new EnhancedButton { Text = ZenStrings.Save, BackgroundColor = ZenColor.SaveButtonBackground, TextColor = ZenColor.ButtonText };
            saveButton.Clicked += (sender, e) =>
            {
                // Text that does not parse as an int becomes 0, which leaves the line out of the
                // next receipt.
                line.ToReceive = int.TryParse(picker.PickerEntry.Text, out int quantity) ? quantity : 0;
                line.LotNumber = lotEntry?.Text;
                line.Expiry = datePicker?.Date;
                popup.ClosePopupElement();
            };
            stack.Add(cancelButton);
            stack.Add(saveButton);

            await Navigation.PushModalAsync(popup);
        }

        async void Receive_Clicked(object sender, EventArgs e)
        {
            // Only lines with a positive quantity are received; with none, or while a submission
            // is running, the tap is ignored.
            var received = lines.Where(l => l.ToReceive > 0).ToList();
            if (receiving || received.Count == 0)
            {
                return;
            }

            // Serials must match the quantity in base units, and a purchase order's lot must be given.
            var missing = string.Join(", ", received.Where(l =>
                l.Item.serialized == 1 && l.Serials.Count != l.ToReceive * ItemMasterUOMDataAccess.GetMultiplerForBaseUOM(l.Item.imasterid, l.Uom)
                || purchaseOrder != null && l.Item.tracklot == 1 && !StringHelper.StringContainsText(l.LotNumber)).Select(l => l.Sku));
            // missing lists the SKUs that fail either check; for example, a serialized line of 2
            // cases with a base multiplier of 12 needs exactly 24 serials.
            if (missing.Length > 0)
            {
                await new ZenAlert(ZenStrings.MissingFieldsHeader, ZenStrings.MissingFieldsBody + missing, ZenStrings.Ok).DisplayZenAlert();
                return;
            }

            // Set only after validation passes, and cleared again only when the transfer order
            // call fails.
            receiving = true;
            // The location is read at submission, so it reflects any change the user made to the
            // picker after the page opened.
            var location = locations[locationPicker.SelectedIndex];
            if (transferOrder != null)
            {
                // Each transfer order line carries its quantity and its serial numbers joined with
                // commas.
                var items = received.Select(l => new TransferOrderItemReceiveExtra(l.TransferOrderItem)
                {
                    ReceivedQuantity = l.ToReceive,
                    SerialNumbers = string.Join(",", l.Serials.Select(s => s.SN))
                }).ToList();
                try
                {
                    await RestManager.ReceiveTransferOrder(items, transferOrder.TransferOrderId, location.ilid);
                }
                catch (Exception ex)
                {
                    receiving = false;
                    // An offline failure shows the connection message instead of the exception
                    // text; receiving is reset first so the user can try again.
                    await new ZenAlert(ZenStrings.Error, ex is OfflineException ? ZenStrings.ConnectionError : ex.Message, ZenStrings.Ok).DisplayZenAlert();
                    return;
                }
            }
            else
            {
                // One UTC timestamp is shared by every row of this receipt.
                var now = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}";
                // The purchase order's lines are written as receipt rows tagged with its alternate
                // id, plus one serial row per serial; a missing lot or expiry is stored as an
                // empty string, and an expiry as MM/dd/yyyy in invariant culture.
                InventoryDataAccess.InsertReceivedNoPo(
                    received.Select(l => new ReceivedNoPoItem
                    {
                        imasterid = l.Item.imasterid,
                        invlocationid = location.ilid,
                        datedelivered = now,
                        deliveredquantity = l.ToReceive,
                        delivereduom = l.Uom,
                        purchasedprice = l.Item.imasterprice,
                        lotnumber = l.LotNumber ?? "",
                        expirydate = l.Expiry?.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) ?? "",
                        ponumber = purchaseOrder.pohaltid
                    }).ToList(),
                    received.SelectMany(l => l.Serials.Select(s => new ReceivedNoPoSerial
                    {
                        ponumber = purchaseOrder.pohaltid,
                        imasterid = l.Item.imasterid,
                        invlocationid = location.ilid,
                        serialno = s.SN
                    })).ToList());
                // Being offline is not treated as an error: the rows are already stored locally,
                // so the page still closes and the upload waits; other exceptions are not caught.
                try
                {
                    // Upload, then download, so the order shows what was received.
                    await SyncManager.ProcessInventoryData(true);
                }
                catch (OfflineException)
                {
                }
            }

            // After either kind of receipt the page closes and ReceivePage is told to reload its
            // list.
            await Navigation.PopAsync();
            WeakReferenceMessenger.Default.Send(new MessageHelper<SimpleMessage>(new SimpleMessage("RefreshReceivePage")));
        }
    }

    /// <summary>
    /// A line of ReceivePOPage: the item, what may still be received (Remaining, in the line's
    /// unit) and what is being received now.
    /// </summary>
    public class ReceiveLine : PropertyChangedHelper
    {
        /// <summary>
        /// Backing field for ToReceive, set through SetProperty so bound labels update.
        /// </summary>
        int _toReceive;

        public ItemMaster Item { get; }
        public string Uom { get; }
        /// <summary>
        /// Fixed at construction and used as the upper bound for scanning and the quantity entry.
        /// </summary>
        public int Remaining { get; }
        public string Sku
        {
            get { return Item.imastersku; }
        }
        public string Description
        {
            get { return Item.imasterdesc; }
        }
        public string Progress { get; set; }
        public PurchaseOrderLine PurchaseOrderLine { get; set; }
        public TransferOrderItemReceive TransferOrderItem { get; set; }
        public string LotNumber { get; set; }
        public DateTime? Expiry { get; set; }
        /// <summary>
        /// Shared with every serial popup opened for this line; on receipt its count must equal
        /// ToReceive times the base unit multiplier.
        /// </summary>
        public ObservableList<SerialViewModelContainer> Serials { get; } = new ObservableList<SerialViewModelContainer>();

        public int ToReceive
        {
            get { return _toReceive; }
            set { SetProperty(ref _toReceive, value); }
        }

        public ReceiveLine(ItemMaster item, string uom, int remaining)
        {
            Item = item;
            Uom = uom;
            Remaining = remaining;
        }
    }
}
