/*
 * Builds a modal form for one stock line, turns its inputs into a StockAdjustment and sends it.
 * The constructor stacks captioned inputs through AddField. An unexpected item gets a location
 * picker and, as its flags ask, lot, serial and expiry inputs; a known line shows only its display
 * texts. Save asks BuildAdjustment to read those inputs and the StockAdjustItem passed in, and
 * then sends the result. When the request succeeds or the device is offline, every modal on the
 * main page is popped and the list is reloaded. On any other failure an alert is shown and the
 * form stays open.
 */
using System.Net;
using Core.Data;
using Core.Elements;
using Core.Lang;
using Core.Rest;
using Core.Views;
using Core.Views.Elements.DataLists.Cells;
using Core.ZenLocalization;

namespace Core
{
    /// <summary>
    /// Adjusts the stock of one line of an item: Found and Damaged counted against the expected
    /// quantity. An unexpected item expects nothing and takes its location, and its lot, serial
    /// and expiry where the item tracks them. The adjustment goes to the server, or is queued
    /// offline for RestRecoveryManager; then the popups close and the inventory list reloads.
    /// </summary>
    public class StockAdjustPage : ContentPage
    {
        /// <summary>
        /// The line being adjusted. Its lot, serial and expected fields hold display strings, which
        /// BuildAdjustment strips back to values.
        /// </summary>
        StockAdjustItem item;
        bool isUnexpectedItem;
        Entry foundEntry, damagedEntry, lotEntry, serialEntry;
        Picker locationPicker;
        DatePicker expiryPicker;
        /// <summary>
        /// Filled only for an unexpected item; picker index i maps to locations[i].
        /// </summary>
        List<InvLocation> locations;
        VerticalStackLayout layout = new VerticalStackLayout { Padding = 20, Spacing = 10 };

        public StockAdjustPage(StockAdjustItem item, bool isUnexpectedItem)
        {
            this.item = item;
            this.isUnexpectedItem = isUnexpectedItem;
            Title = item.Sku;
            IPhoneManager.SetSafeZoneArea(this);
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            layout.Add(new ZenLabel { Text = item.Sku, FontAttributes = FontAttributes.Bold, FontSize = 18 });
            layout.Add(new ZenLabel { Text = item.Description });
            if (!isUnexpectedItem)
            {
                // The line as the popup shows it: location, expected quantity, lot, expiry, serial.
                foreach (var text in new[] { item.Location, item.Expected, item.LotNo, item.Date, item.SerialNo }.Where(t => !string.IsNullOrEmpty(t)))
                {
                    layout.Add(new ZenLabel { Text = text });
                }
            }
            else
            {
                locations = LocationDataAccess.GetLocationsForWarehouse(App.LoggedInUser.whid);
                locationPicker = new Picker { Title = ZenStrings.Location, ItemsSource = locations.Select(l => l.ilname).ToList() };
                // FindIndex gives -1 when the line's InvId is not in the warehouse, which leaves
                // the picker unselected; BuildAdjustment then falls back to item.InvId.
                locationPicker.SelectedIndex = locations.FindIndex(l => l.ilid == item.InvId);
                AddField(ZenStrings.Location, locationPicker);
                if (item.TrackLot)
                {
                    lotEntry = AddField(ZenStrings.LotNumber, new Entry { Placeholder = ZenStrings.LotNumber });
                }
                if (item.Serialized)
                {
                    serialEntry = AddField(ZenStrings.SerialNumber, new Entry { Placeholder = ZenStrings.SerialNumber });
                }
                if (item.Perishable)
                {
                    expiryPicker = AddField(Lexicon.GetField("ITEMMASTER", "IMFPERISHDATE"), new DatePicker { Date = DateTime.Today });
                }
            }
            // A count of 0 shows an empty entry so the placeholder appears; Number turns the empty
            // text back into 0 (Found 0 → "" → 0).
            foundEntry = AddField(ZenStrings.Found, new Entry { Placeholder = ZenStrings.Found, Keyboard = Keyboard.Numeric, Text = item.Found > 0 ? item.Found.ToString() : "" });
            damagedEntry = AddField(ZenStrings.Damaged, new Entry { Placeholder = ZenStrings.Damaged, Keyboard = Keyboard.Numeric, Text = item.Damaged > 0 ? item.Damaged.ToString() : "" });

            var cancel = new DialogButton(ZenStrings.Cancel) { BackgroundColor = ZenColor.CancelButtonBackground, TextColor = ZenColor.ButtonText };
            // Cancel pops only this modal, while Save empties the whole modal stack.
            cancel.Clicked += async (sender, e) => await Navigation.PopModalAsync();
            var save = new DialogButton(ZenStrings.Save) { BackgroundColor = ZenColor.SaveButtonBackground, TextColor = ZenColor.ButtonText };
            save.Clicked += async (sender, e) => await Save();
            var buttons = new Grid { ColumnSpacing = 10, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) } };
            buttons.Add(cancel, 0, 0);
            buttons.Add(save, 1, 0);
            layout.Add(buttons);

            Content = new ScrollView { Content = layout };
        }

        /// <summary>
        /// Adds a caption and then the input to the stack, and returns the input so the caller can
        /// keep a typed reference to it.
        /// </summary>
        T AddField<T>(string label, T input) where T : View
        {
            layout.Add(new ZenLabel { Text = label });
            layout.Add(input);
            return input;
        }

        /// <summary>
        /// The adjustment of the page's line. The line's lot, serial and expected quantity come as
        /// the popup's texts, so their prefixes are taken off.
        /// </summary>
        StockAdjustment BuildAdjustment()
        {
            // A known line finds its server id through its local row, and gets 0 when that row is
            // missing; an unexpected item always sends 0. For unexpected items the lot and serial
            // inputs exist only when the item tracks them, so a missing input gives "", and a
            // missing expiry picker gives null. A ClientId that is not a number becomes 0.
            return new StockAdjustment
            {
                InvItemId = isUnexpectedItem ? 0 : InventoryDataAccess.GetInvItemByOfflineInvItemId(item.OfflineInvItemId)?.invitemid ?? 0,
                OfflineInvItemId = item.OfflineInvItemId,
                ItemId = item.ItemId,
                LocationId = isUnexpectedItem && locationPicker.SelectedIndex >= 0 ? locations[locationPicker.SelectedIndex].ilid : item.InvId,
                LotNumber = isUnexpectedItem ? lotEntry?.Text ?? "" : Unprefixed(item.LotNo, "Lot # "),
                SerialNumber = isUnexpectedItem ? serialEntry?.Text ?? "" : Unprefixed(item.SerialNo, ZenStrings.SerialNoWithColonAndTrailingSpace),
                ExpirationDate = isUnexpectedItem ? expiryPicker?.Date?.Date : item.ExactDate == DateTime.MinValue ? null : item.ExactDate,
                Expected = isUnexpectedItem ? 0 : Number(Unprefixed(item.Expected, ZenStrings.QTY + ": ")),
                Found = Number(foundEntry.Text),
                Damaged = Number(damagedEntry.Text),
                Unexpected = isUnexpectedItem,
                ClientId = int.TryParse(item.ClientId, out int clientId) ? clientId : 0
            };
        }

        /// <summary>
        /// Strips a leading display prefix: "Lot # A17" with the prefix "Lot # " gives "A17". Text
        /// without the prefix comes back unchanged, and null gives "".
        /// </summary>
        static string Unprefixed(string text, string prefix)
        {
            return text != null && text.StartsWith(prefix) ? text.Substring(prefix.Length) : text ?? "";
        }

        /// <summary>
        /// Empty or unparsable text counts as 0, so "" and "abc" both give 0 and nothing throws.
        /// </summary>
        static double Number(string text)
        {
            return double.TryParse(text, out double value) ? value : 0;
        }

        async Task Save()
        {
            // Built before the request so the same object can be queued if the server can't be
            // reached.
            var sa = BuildAdjustment();
            try
            {
                await RestManager.UpdateStockLevelsAsync(sa);
            }
            catch (OfflineException)
            {
                // Queued without telling the user; control then falls through to close the popups,
                // as it does when the server accepts the adjustment.
                OfflineManager.SaveStockAdjustmentOffline(sa);
            }
            catch (Exception ex)
            {
                // The server refuses a location that is in an active cycle count with 409.
                var message = (ex as HttpRequestException)?.StatusCode == HttpStatusCode.Conflict
                    ? string.Format(ZenStrings.LocationInActiveCycleCount, Lexicon.GetConcept("LOCATION"), Lexicon.GetConcept("CYCLECOUNT").ToLower())
                    : ZenStrings.StockAdjustmentError;
                // The return keeps the form open with the user's input, so they can try again.
                await new ZenAlert("", message, ZenStrings.Ok).DisplayZenAlert();
                return;
            }

            // This page and the stock popup under it close; the list shows the new stock.
            var navigation = Application.Current.MainPage.Navigation;
            // Pops every modal on the main page, not just this one, until the stack is empty.
            while (navigation.ModalStack.Count > 0)
            {
                await navigation.PopModalAsync();
            }
            // Nothing is reloaded when no inventory list view exists.
            InventoryList.InventoryListView?.ReloadDataList();
        }
    }
}
