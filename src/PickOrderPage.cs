/*
 * Runs the picking of one order. PickLine holds an allocation line with what is taken now,
 * PickLineCell edits it, and the abstract PickOrderPage drives claiming, loading, searching,
 * scanning, submitting and unclaiming, leaving the order-specific calls to subclasses. On first
 * appearance the page claims the order if needed and loads the lines. A submit either sends the
 * lines that have a quantity, reloads and refreshes the counts, or applies the picks locally when
 * offline. After a submit or unclaim, a RefreshPickPage message is sent.
 */
using CommunityToolkit.Mvvm.Messaging;
using Core.Data;
using Core.Elements;
using Core.Helpers;
using Core.Lang;
using Core.Rest;
using Core.Views;
using Core.ZenLocalization;

namespace Core
{
    /// <summary>
    /// One allocation line on a pick page: what is left to pick of it at its location and lot,
    /// and the quantity and serials taken now.
    /// </summary>
    public class PickLine
    {
        public int LineId { get; set; }
        public int IMasterId { get; set; }
        public string SKU { get; set; }
        public string UPC { get; set; }
        public string Description { get; set; }
        public int LocationId { get; set; }
        public string LocationName { get; set; }
        public string LotNumber { get; set; }
        public DateTime? ExpirationDate { get; set; }
        /// <summary>Still to pick at this location and lot.</summary>
        public double Allocated { get; set; }
        public double Picked { get; set; }
        /// <summary>Taken now, 0 to Allocated.</summary>
        public double Quantity { get; set; }
        public bool Serialized { get; set; }
        public List<Serial> AvailableSerials { get; set; } = new List<Serial>();
        public ObservableList<SerialViewModelContainer> Serials { get; } = new ObservableList<SerialViewModelContainer>();
        /// <summary>Opens the serial panel of this line (set by the page).</summary>
        public Action<PickLine> OpenSerials { get; set; }

        public string Text
        {
            get
            {
                // Picked of Picked + Allocated shows the total: with 3 picked and 2 still
                // allocated, the row reads "Picked 3 of 5".
                return $"{LocationName} | {SKU} | {Description}"
                    + (string.IsNullOrEmpty(LotNumber) ? "" : " | " + ZenStrings.LotNoWithColonAndTrailingSpace + LotNumber)
                    + (ExpirationDate == null ? "" : " | " + ZenStrings.ExpiresWithColonAndTrailingSpace + ExpirationDate.Value.ToString("MM/dd/yyyy"))
                    + $" | Picked {Picked} of {Picked + Allocated}";
            }
        }

        public PickLine(int lineId, Rest.ItemMaster item, LocationMini location, string lotNumber, DateTime? expirationDate, double allocated, double picked, Dictionary<Tuple<int, int>, List<Serial>> serials)
        {
            // The local item master fills SKU and description when the server sends none, and
            // alone supplies UPC and the serialized flag; with no local row, UPC is null and the
            // line is treated as unserialized.
            var local = ItemMasterDataAccess.GetItemMasterById(item.IMasterId);
            LineId = lineId;
            IMasterId = item.IMasterId;
            SKU = item.SKU ?? local?.imastersku;
            UPC = local?.imasterupc;
            Description = item.Description ?? local?.imasterdesc;
            LocationId = location.Id;
            LocationName = location.Name;
            LotNumber = lotNumber;
            ExpirationDate = expirationDate;
            Allocated = allocated;
            Picked = picked;
            Serialized = local?.serialized == 1;
            // Serials are keyed by item and location, so lines of the same item at the same
            // location get the same list; without a match the line keeps an empty list.
            if (serials != null && serials.TryGetValue(new Tuple<int, int>(IMasterId, LocationId), out List<Serial> available))
            {
                AvailableSerials = available;
            }
        }

        public List<string> SerialNumbers()
        {
            return Serials.Select(s => s.SN).ToList();
        }
    }

    /// <summary>
    /// Row of a pick page: the line, a quantity picker up to what is left to pick, and for a
    /// serialized line the button that opens its serials.
    /// </summary>
    public class PickLineCell : ViewCell
    {
        DataListCellLabel label = new DataListCellLabel();
        ItemPicker picker = new ItemPicker(false, false);
        EnhancedButton serialButton = new EnhancedButton { Text = ZenStrings.SerialNumber, BackgroundColor = ZenColor.ZenBlueGray, TextColor = ZenColor.ButtonText };
        PickLine line;

        public PickLineCell()
        {
            picker.PickerEntry.TextChanged += (sender, e) =>
            {
                // Text that does not parse as a number leaves the quantity as it was, so a cleared
                // picker keeps the previous value.
                if (line != null && double.TryParse(picker.PickerEntry.Text, out double quantity))
                {
                    line.Quantity = quantity;
                }
            };
            // The handler reads line when clicked, so it acts on whichever PickLine is bound at
            // that moment.
            serialButton.Clicked += (sender, e) => line?.OpenSerials?.Invoke(line);
            var grid = new DataListCellGrid { RowSpacing = 5, Padding = 5 };
            grid.Add(label, 0, 0);
            grid.Add(picker, 0, 1);
            grid.Add(serialButton, 0, 2);
            View = grid;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            line = BindingContext as PickLine;
            if (line != null)
            {
                label.Text = line.Text;
                // The picker's maximum is the allocation truncated to a whole number, so 2.5
                // allocated allows at most 2.
                picker.PickerEntry.Max = (int)line.Allocated;
                picker.PickerEntry.Text = line.Quantity.ToString();
                // A fully picked line (nothing left allocated) hides both the picker and the
                // serial button.
                picker.IsVisible = line.Allocated > 0;
                serialButton.IsVisible = line.Serialized && line.Allocated > 0;
            }
        }
    }

    /// <summary>
    /// Allocation lines of the order being picked: the rows show PickLines, _Items holds the
    /// allocations they come from.
    /// </summary>
    public class PickLineListLoadable<TAllocation> : DataListLoadable<PickLine>
    {
        public List<TAllocation> _Items = new List<TAllocation>();

        public PickLineListLoadable() : base(ListViewCachingStrategy.RetainElement, false)
        {
            // Uneven rows let each row size itself to whether its serial button is shown.
            _Table.HasUnevenRows = true;
            _Table.ItemTemplate = new DataTemplate(typeof(PickLineCell));
        }

        public void Show(List<PickLine> lines)
        {
            // ToList hands the ListView a new list each time, so each call shows the given lines
            // afresh without the caller's list becoming the ItemsSource.
            _Table.ItemsSource = lines.ToList();
        }
    }

    /// <summary>
    /// What PickCOPage and PickTOPage share: the order is claimed when the user does not hold it
    /// yet, its allocation lines are shown in pick-walk order, quantities (a scan adds one with
    /// one-to-one scanning) and serials are taken per line and submitted; offline the claim and
    /// the picks are kept to be replayed. Unclaim releases the order; leaving keeps the claim.
    /// </summary>
    public abstract class PickOrderPage : ContentPage
    {
        protected Order order;
        protected ComboBox<ComboBoxListData> searchBar;
        protected List<PickLine> lines = new List<PickLine>();
        ActivityIndicator activityIndicator;
        bool claimedByCurrentUser;
        bool opened;

        protected PickOrderPage(string title, bool claimedByCurrentUser, Order order)
        {
            this.order = order;
            Title = title;
            HideSoftInputOnTapped = true;
            new SettingsToolBarMenu().AddSettingsToolBar(this);
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            // Every change of the search text filters the shown lines, and Completed goes to
            // Scanned.
            searchBar = new ComboBox<ComboBoxListData>(new List<ComboBoxListData>(), new ComboBoxActions { DisabledDropDown = true, TextChanged = (sender, e) => ShowLines() }, true);
            searchBar.SearchBar.Placeholder = ZenStrings.ScanOrSearchItems;
            searchBar.SearchBar.Completed += (sender, e) => Scanned();

            var submit = new EnhancedButton { Text = ZenStrings.Submit, BackgroundColor = ZenColor.SaveButtonBackground, TextColor = ZenColor.ButtonText };
            submit.Clicked += async (sender, e) => await Run(Submit);
            var unclaim = new EnhancedButton { Text = ZenStrings.Unclaim, BackgroundColor = ZenColor.CancelButtonBackground, TextColor = ZenColor.ButtonText };
            unclaim.Clicked += async (sender, e) => await Run(Unclaim);
            activityIndicator = new ActivityIndicator { Color = ZenColor.SaveButtonBackground, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };

            var buttons = new Grid { ColumnSpacing = 10 };
            buttons.Add(unclaim, 0, 0);
            buttons.Add(submit, 1, 0);
            var layout = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto },
                },
                RowSpacing = 10,
                Padding = 10
            };
            layout.Add(searchBar, 0, 0);
            // List is the subclass's abstract property, read here during the base constructor. The
            // subclass's field initializers have already run by then, so PickCOPage's list is set.
            layout.Add(List, 0, 1);
            layout.Add(buttons, 0, 2);
            // The indicator spans all three rows and sits centred over the whole page.
            layout.AddWithSpan(activityIndicator, 0, 0, 3);
            Content = layout;

            this.claimedByCurrentUser = claimedByCurrentUser;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // OnAppearing fires again on return from the serial popup or a pushed page; the opened
            // flag limits the claim and load to the first time.
            if (!opened)
            {
                opened = true;
                await Run(() => Open(claimedByCurrentUser));
            }
        }

        protected abstract View List { get; }
        protected abstract Task<UserMini> ClaimAsync();
        protected abstract Task<UserMini> UnclaimAsync();
        /// <summary>The lines from the server, with the serials it offers; throws OfflineException offline.</summary>
        protected abstract Task<List<PickLine>> LoadLinesAsync();
        protected abstract List<PickLine> LoadOfflineLines();
        /// <summary>Sends the picks and records them in the local inventory database.</summary>
        protected abstract Task SendAsync(List<PickLine> picks);
        /// <summary>Keeps the picks in the offline pick tables, and what is left in the saved lines.</summary>
        protected abstract void SaveOffline(List<PickLine> picks);
        protected abstract void ShowLines(List<PickLine> shown);

        /// <summary>
        /// Every failure is reported and shown in an alert instead of escaping the async void
        /// handlers that call this, and the indicator is turned off either way.
        /// </summary>
        async Task Run(Func<Task> work)
        {
            activityIndicator.IsRunning = true;
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                App.ReportException(ex);
                await new ZenAlert(ZenStrings.Error, ex.Message, ZenStrings.Ok).DisplayZenAlert();
            }
            activityIndicator.IsRunning = false;
        }

        async Task Open(bool claimedByCurrentUser)
        {
            // A page opened for an order the user already holds skips the claim and goes straight
            // to loading.
            if (!claimedByCurrentUser)
            {
                UserMini claimer;
                try
                {
                    claimer = await ClaimAsync();
                    CustomerOrderPickDataAccess.UpdateClaimOnOrder(order, claimer.UserId);
                }
                catch (OfflineException)
                {
                    // Offline, the claim is written through OfflineManager for the logged-in user
                    // instead.
                    claimer = OfflineManager.UpdateClaimOnOfflineOrder(order, App.LoggedInUser.userid);
                }
                // Someone else claimed it since the list was shown.
                if (claimer != null && claimer.UserId != 0 && claimer.UserId != App.LoggedInUser.userid)
                {
                    await new ZenAlert("", string.Format(ZenStrings.AlreadyClaimedMessageCO, Lexicon.GetConcept("CUSTOMERORDER")), ZenStrings.Ok).DisplayZenAlert();
                    await Navigation.PopAsync();
                    return;
                }
                // Reaching here means the claim returned no claimer, an id of 0 or the current
                // user, so the order is marked as held by the current user.
                order.PickClaimerId = App.LoggedInUser.userid;
            }
            await Load();
        }

        async Task Load()
        {
            try
            {
                // An OfflineException from the server call falls back to the saved offline lines;
                // any other failure goes up to Run.
                lines = await LoadLinesAsync();
            }
            catch (OfflineException)
            {
                lines = LoadOfflineLines();
            }
            foreach (var line in lines)
            {
                // Each load creates new PickLines, so the serial callback is attached again every
                // time.
                line.OpenSerials = OpenSerials;
            }
            ShowLines();
        }

        /// <summary>The lines whose location, SKU, UPC or "IM+id" match the search text, all without one.</summary>
        List<PickLine> Matching(string text)
        {
            text = text?.Trim();
            // Empty or blank text shows every line. Location, SKU and "IM+id" compare ignoring
            // case, UPC only exactly, and a SKU containing the text also matches: "ab" matches SKU
            // "XAB1".
            return string.IsNullOrEmpty(text) ? lines : lines.FindAll(l => string.Equals(l.LocationName, text, StringComparison.OrdinalIgnoreCase)
                || string.Equals(l.SKU, text, StringComparison.OrdinalIgnoreCase) || l.UPC == text || string.Equals("IM+" + l.IMasterId, text, StringComparison.OrdinalIgnoreCase)
                || (l.SKU ?? "").Contains(text, StringComparison.OrdinalIgnoreCase));
        }

        void ShowLines()
        {
            ShowLines(Matching(searchBar.SearchBar.Text));
        }

        /// <summary>With one-to-one scanning a scan adds one to the first matching line with room left, then clears for the next scan.</summary>
        void Scanned()
        {
            if (App.Settings.enableonetoonescanning != 1)
            {
                return;
            }
            // The first matching line with room left gets the unit, so once a line reaches its
            // allocation further scans move on to the next matching line; with none left, the scan
            // only clears the search.
            var line = Matching(searchBar.SearchBar.Text).Find(l => l.Quantity < l.Allocated);
            if (line != null)
            {
                line.Quantity += 1;
            }
            searchBar.SearchBar.Text = "";
            ShowLines();
            // Focus returns to the search box so the next scan goes in without a tap.
            searchBar.SearchBar.Focus();
        }

        async void OpenSerials(PickLine line)
        {
            // Serials can be entered only after a quantity is set; that quantity is handed to the
            // serial layout.
            if (line.Quantity <= 0)
            {
                return;
            }
            var layout = new PickSerialLayout(line.AvailableSerials, line.Quantity, line.Serials);
            var popup = new PopupElement(layout, true, true);
            layout.CloseButton.Clicked += async (sender, e) => await popup.ClosePopupElement();
            await Navigation.PushModalAsync(popup);
        }

        async Task Submit()
        {
            // Only lines with a quantity are sent; with none, submit does nothing.
            var picks = lines.FindAll(l => l.Quantity > 0);
            if (picks.Count == 0)
            {
                return;
            }
            // Every serialized line must carry exactly as many serials as its quantity. The first
            // that does not is named with its count, such as "SKU1: 1 of 3", and nothing is sent.
            var missing = picks.Find(l => l.Serialized && l.Serials.Count != l.Quantity);
            if (missing != null)
            {
                await new ZenAlert(ZenStrings.SerialNumber, $"{missing.SKU}: {missing.Serials.Count} of {missing.Quantity}", ZenStrings.Ok).DisplayZenAlert();
                return;
            }
            try
            {
                await SendAsync(picks);
                // Reloading replaces the lines with new ones, which resets their quantities and
                // serials.
                await Load();
                // The order's counts are taken from the server rather than added up locally.
                var counts = await RestManager.GetOrderCountsByIdAsync(order.CustomerOrderId, order.TransferOrderId);
                order.PickedCount = (int)counts.PickedCount;
                order.OrderedCount = (int)counts.OrderedCount;
            }
            catch (OfflineException)
            {
                // Offline, the picks are applied to the lines locally: 2 taken of 5 allocated
                // leaves 3 allocated and adds 2 to Picked and to the order's picked count.
                foreach (var pick in picks)
                {
                    pick.Allocated -= pick.Quantity;
                    pick.Picked += pick.Quantity;
                    order.PickedCount += (int)pick.Quantity;
                }
                // SaveOffline runs after the adjustment, so it writes the reduced allocations,
                // while the still-set quantities become the offline picks.
                SaveOffline(picks);
                CustomerOrderPickDataAccess.UpdateOfflineOrder(order);
                // Quantities and serials are cleared only after saving, because Picks reads them.
                foreach (var pick in picks)
                {
                    pick.Quantity = 0;
                    pick.Serials.Clear();
                }
                ShowLines();
            }
            // The refresh message follows any submit that sent or saved picks, online or offline.
            WeakReferenceMessenger.Default.Send(new MessageHelper<SimpleMessage>(new SimpleMessage("RefreshPickPage")));
        }

        async Task Unclaim()
        {
            try
            {
                await UnclaimAsync();
                CustomerOrderPickDataAccess.UpdateClaimOnOrder(order, 0);
            }
            catch (OfflineException)
            {
                OfflineManager.UpdateClaimOnOfflineOrder(order, 0);
            }
            // Online or offline, the order is then marked as held by nobody and the page closes.
            order.PickClaimerId = 0;
            WeakReferenceMessenger.Default.Send(new MessageHelper<SimpleMessage>(new SimpleMessage("RefreshPickPage")));
            await Navigation.PopAsync();
        }
    }
}
