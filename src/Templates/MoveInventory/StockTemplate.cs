/*
 * Lists inventory rows that can be moved, with a search box on top, and turns a scan, a typed code
 * or a picked row into a move quantity on the chosen row. Typing rebuilds the model's
 * filteredInventoryItems, which the list shows. Leaving the search box looks for one exact match
 * and selects it with fromSearch set. Collection_SelectionChanged then either adds one unit
 * (one-to-one scanning from search) or opens a modal quantity editor. A partial move of a
 * serialized item also opens a serial popup that flags detailMissing. The selectionMade and
 * fromSearch flags are shared between the handlers and reset at the end of every path, and
 * messenger messages from elsewhere pause and resume the list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Core.Data;
using Core.Elements;
using Core.Helpers;
using Core.Views;
using Core.Views.Elements;
using Core.Views.Elements.DataLists.Cells;
using Core.ZenLocalization;
using Microsoft.Maui.Controls.Shapes;

namespace Core.Templates.MoveInventory
{
	/// <summary>
	/// A two-row grid: the search combo box sits in the top row and the card list fills the rest.
	/// The BindingContext is expected to be a MoveInventoryCarouselObject, whose Model supplies the
	/// inventory lists.
	/// </summary>
	public class StockTemplate : Grid
    {
        /// <summary>
        /// Combo box rows are built once in the constructor, from item masters and not from
        /// inventory rows, so they do not change while the search text filters the list.
        /// </summary>
        List<ComboBoxListData> data;
        ComboBox<ComboBoxListData> itemComboBox;
        MoveInventoryCarouselObject carouselObject;
        CollectionView collection;
        List<ItemMaster> itemMasters;
        /// <summary>
        /// selectionMade stops SearchBar_ItemTapped from starting a second selection while one is
        /// open. fromSearch marks a selection made by SearchBar_Unfocused, which lets one-to-one
        /// scanning skip the quantity editor.
        /// </summary>
        bool selectionMade, fromSearch;

        ActivityIndicator activityIndicator;
        public StockTemplate()
        {
            data = new List<ComboBoxListData>();
            itemMasters = new List<ItemMaster>();
            activityIndicator = new ActivityIndicator();

            HorizontalOptions = LayoutOptions.Fill;
            VerticalOptions = LayoutOptions.Fill;
            RowSpacing = 15;

            RowDefinitionCollection rowDefinitions = new RowDefinitionCollection();
            // The Auto row takes only the combo box's height, and the Star row gives all remaining
            // height to the collection.
            rowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            rowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); //collection


            RowDefinitions = rowDefinitions;

            // The combo box calls back into this class for focus, text and row picks, so filtering
            // and selection logic stay here.
            ComboBoxActions actions = new ComboBoxActions()
            {
                SearchGainedFocus = SearchBar_Focused,
                SearchLostFocus = SearchBar_Unfocused,
                TextChanged = SearchBar_TextChanged,
                ItemSelected = SearchBar_ItemTapped,
                DisabledDropDown = true
            };

            // The item masters are read synchronously while the view is built. Each one becomes a
            // combo row with Id set to imasterid and text set to the SKU, and SearchBar_ItemTapped
            // later matches inventory rows on that Id.
            itemMasters = ItemMasterDataAccess.GetItemMasters();

            foreach (var item in itemMasters)
            {
                data.Add(new ComboBoxListData { Id = item.imasterid, RowText = item.imastersku });
            }

            itemComboBox = new ComboBox<ComboBoxListData>(data, actions, true) { Padding = 5 };

            collection = new CollectionView
            {
                SelectionMode = SelectionMode.Single,
                ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 10 }
            };

            // Each card binds to an InvItemsRestObject row: sku and description come from the row
            // itself, while the image, quantity text, expiry, lot and missing-detail flag come
            // from its moveItemObj.
            collection.ItemTemplate = new DataTemplate(() =>
            {
                ImprovedItemCard card = new ImprovedItemCard(false);

                Image itemImage = new Image { Aspect = Aspect.AspectFill, HeightRequest = 60, WidthRequest = 60 };
                itemImage.SetBinding(Image.SourceProperty, "moveItemObj.imgSource");

                ItemCardLabel skuLabel = new ItemCardLabel { FontAttributes = FontAttributes.Bold };
                skuLabel.SetBinding(Label.TextProperty, "sku");

                ItemCardLabel qtyLabel = new ItemCardLabel { FontAttributes = FontAttributes.Italic };
                qtyLabel.SetBinding(Label.TextProperty, "moveItemObj.qtyToMoveOutOfStock");

                ItemCardLabel descriptionLabel = new ItemCardLabel();
                descriptionLabel.SetBinding(Label.TextProperty, "description");
                descriptionLabel.MaxLines = 3;

                ItemCardLabel expirationLabel = new ItemCardLabel { Override = true };
                expirationLabel.SetBinding(Label.TextProperty, "moveItemObj.expiryString");

                ItemCardLabel lotLabel = new ItemCardLabel { Override = true };
                lotLabel.SetBinding(Label.TextProperty, "moveItemObj.lotNumberString");

                // The translucent red overlay is visible only while moveItemObj.detailMissing is
                // true. That flag is set when a serial popup closes with a serial count that
                // differs from the quantity.
                Rectangle opacityBox = new Rectangle
                {
                    Fill = Colors.Red,
                    Opacity = .25,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill
                };
                opacityBox.SetBinding(IsVisibleProperty, "moveItemObj.detailMissing");

                ItemCardDetail details = new ItemCardDetail
                {
                    ItemCardImage = itemImage,
                    Sku = skuLabel,
                    Qty = qtyLabel,
                    Description = descriptionLabel,
                    Expiration = expirationLabel,
                    OpacityBox = opacityBox,
                    Lot = lotLabel
                };

                card.AddChildren(details);

                return card;
            });

            this.Add(itemComboBox, 0, 0);
            this.Add(collection, 0, 1);

            activityIndicator.Color = App.QuaralixMode ? ZenColor.QuaralixBlue : ZenColor.SaveButtonBackground;
            activityIndicator.Scale = .5;

            this.AddWithSpan(activityIndicator, 0, 0, 2);

            // "removeSelection" resets the selection state. "runIndicator" spins the indicator and
            // disables the list, so Collection_SelectionChanged rejects taps. "endIndicator"
            // undoes both.
            WeakReferenceMessenger.Default.Register<SimpleMessage>(this, (r, m) =>
            {
                if (m.Message == "removeSelection")
                {

                    selectionMade = false;
                    collection.SelectedItem = null;
                }

                if (m.Message == "runIndicator")
                {
                    activityIndicator.IsRunning = true;
                    collection.IsEnabled = false;

                }

                if (m.Message == "endIndicator")
                {
                    activityIndicator.IsRunning = false;
                    collection.IsEnabled = true;
                }

            });

            collection.SelectionChanged += Collection_SelectionChanged;


        }



        /// <summary>
        /// Every path that handles an item ends by setting SelectedItem to null, so the same row
        /// can be selected again later. Clearing it raises this event once more with an empty
        /// selection, which the null check below ends.
        /// </summary>
        async void Collection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // While the indicator is running, any selection that still gets through is undone at
            // once.
            if (!collection.IsEnabled)
            {
                collection.SelectedItem = null;
                return;
            }

            var stock = e.CurrentSelection.FirstOrDefault() as InvItemsRestObject;

            if (stock == null)
                return;

            var item = stock.moveItemObj;
            // A direct cast, so this handler expects a MoveInventoryCarouselObject context, while
            // the search handlers test for it with a pattern and return.
            var bindingContext = (MoveInventoryCarouselObject)BindingContext;
            MoveInventoryModel model = bindingContext.Model;

            if (item == null)
                return;

            if (itemComboBox.SearchBar.IsFocused)
                itemComboBox.SearchBar.Unfocus();

            // Each scan adds one unit. With stock 5, quantity 2 becomes 3 and moveAll stays false,
            // and quantity 4 becomes 5 and moveAll turns true. At 5 of 5 nothing changes: the
            // flags reset and the search bar takes focus for the next scan.
            if (App.Settings.enableonetoonescanning == 1 && fromSearch)
            {

                if (item.quantity < item.stock)
                {
                    item.quantity += 1;
                    item.moveAll = item.quantity == item.stock;
                }
                else
                {
                    fromSearch = false;
                    selectionMade = false;
                    collection.SelectedItem = null;
                    itemComboBox.SearchBar.Focus();
                    return;
                }

                // Moving part of a serialized item requires choosing the serials, but moving all
                // of it does not. The layout gets the serials at the model's origin location, the
                // quantity, and the item's current serial list.
                if (!item.moveAll && item.itemMaster.serialized == 1)
                {
                    MoveInventorySerialLayout layout = new MoveInventorySerialLayout(SerialDataAccess.GetSerialsForItemMasterAndLocationId(item.itemId, model.originLocationId), item.quantity, item.serials);
                    PopupElement popup = new PopupElement(layout, true, true);

                    // On close, the serials are stored, the confirm list is sent the updated
                    // inventory, and then the serial count is compared with the quantity. Quantity
                    // 3 with 2 serials, or with 4 serials, sets detailMissing; exactly 3 serials
                    // clears it.
                    layout.CloseButton.Clicked += async (closeSender, closeEvent) =>
                    {
                        WeakReferenceMessenger.Default.Send(new SimpleMessage("removeFocus"));

                        itemComboBox.SearchBar.Focus();
                        item.AddSerialsForRest();

                        WeakReferenceMessenger.Default.Send(new ComplexMessage<ZenObservableCollection<InvItemsRestObject>>("UpdateConfirmListForEasyMove", model.inventoryItems));
                        if (item.serials.Count < item.quantity)
                        {
                            item.detailMissing = true;

                        }
                        else if (item.serials.Count > item.quantity)
                        {
                            item.detailMissing = true;

                        }
                        else
                        {
                            item.detailMissing = false;
                        }

                        await popup.ClosePopupElement();

                    };

                    // The await covers only pushing the popup, so the flag reset below runs while
                    // the serial popup is still open.
                    await Navigation.PushModalAsync(popup);
                }
                else
                {
                    itemComboBox.SearchBar.Focus();
                }
                // Resetting here makes the next scan start fresh instead of being treated as part
                // of this one.
                fromSearch = false;
                selectionMade = false;
                collection.SelectedItem = null;

                return;
            }

            // Without the one-to-one path, a modal editor is built. It shows the SKU, the bound
            // quantity text, an optional lot and expiry row, a quantity picker, Move All, and
            // Cancel and Save buttons.
            ZenGrid itemGrid = new ZenGrid(false)
            {

                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill,

            };

            itemGrid.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            ItemPicker picker = new ItemPicker(false, false);

            // The picker's upper bound is the stock cast to int, and it starts at the item's
            // current quantity.
            picker.PickerEntry.Max = (int)item.stock;
            picker.PickerEntry.Text = item.quantity.ToString();
            picker.VerticalOptions = LayoutOptions.Center;

            EnhancedButton setAll = new EnhancedButton
            {
                BackgroundColor = ZenColor.ZenBlueGray,
                Text = ZenStrings.MoveAll,
                TextColor = Colors.White
            };

            // Move All only fills the picker with its maximum; the item itself changes only when
            // Save is pressed.
            setAll.Clicked += (setAllSender, setAllEvent) =>
            {
                picker.PickerEntry.Text = picker.PickerEntry.Max.ToString();
            };

            ZenGrid buttonGrid = new ZenGrid(false)
            {
                Padding = 10,
                ColumnSpacing = 10,

            };
            buttonGrid.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            EnhancedButton save = new EnhancedButton
            {
                BackgroundColor = ZenColor.SaveButtonBackground,
                Text = ZenStrings.Save,
                TextColor = Colors.White
            };

            // Save copies the picker text into quantity and sets moveAll when it equals stock, so
            // with stock 8, entering 8 moves all. A partial serialized move swaps the editor for
            // the serial popup: the editor is popped first, then the serial popup is pushed.
            save.Clicked += async (saveSender, saveEvent) =>
            {
                picker.PickerEntry.Unfocus();
                bool shownSerialPanel = false;
                item.quantity = int.Parse(picker.PickerEntry.Text);
                item.moveAll = (item.quantity == item.stock);

                if (!item.moveAll && item.itemMaster.serialized == 1)
                {
                    shownSerialPanel = true;
                    MoveInventorySerialLayout layout =
                        new MoveInventorySerialLayout(SerialDataAccess.GetSerialsForItemMasterAndLocationId(item.itemId, model.originLocationId), item.quantity, item.serials);

                    PopupElement popup = new PopupElement(layout, true, true);

                    // The editor is already gone by this point, so this close handler also clears
                    // the selection state, and it sets detailMissing the same way as the scanning
                    // path.
                    layout.CloseButton.Clicked += async (closeSender, closeEvent) =>
                    {

                        WeakReferenceMessenger.Default.Send(new SimpleMessage("removeFocus"));
                        item.AddSerialsForRest();
                        WeakReferenceMessenger.Default.Send(new ComplexMessage<ZenObservableCollection<InvItemsRestObject>>("UpdateConfirmListForEasyMove", model.inventoryItems));
                        selectionMade = false;
                        fromSearch = false;
                        collection.SelectedItem = null;
                        if (item.serials.Count < item.quantity)
                        {
                            item.detailMissing = true;

                        }
                        else if (item.serials.Count > item.quantity)
                        {
                            item.detailMissing = true;

                        }
                        else
                        {
                            item.detailMissing = false;
                        }

                        await popup.ClosePopupElement();

                    };

                    await this.Navigation.PopModalAsync();

                    await Navigation.PushModalAsync(popup);
                }

                // The serial branch has already popped the editor and leaves the resetting to its
                // popup. Only the plain path closes the editor here, returns focus to search and
                // sends the confirm-list update.
                if (!shownSerialPanel)
                {
                    fromSearch = false;
                    selectionMade = false;
                    collection.SelectedItem = null;
                    await Navigation.PopModalAsync();
                    itemComboBox.SearchBar.Focus();
                    WeakReferenceMessenger.Default.Send(new ComplexMessage<ZenObservableCollection<InvItemsRestObject>>("UpdateConfirmListForEasyMove", model.inventoryItems));
                }

            };

            EnhancedButton cancel = new EnhancedButton
            {
                BackgroundColor = ZenColor.CancelButtonBackground,
                Text = ZenStrings.Cancel,
                TextColor = Colors.White
            };

            // Cancel leaves item.quantity as it was, because the picker value is copied only on
            // Save. It just resets the selection state and closes the editor.
            cancel.Clicked += async (cancelSender, cancelEvent) =>
            {
                picker.PickerEntry.Unfocus();
                selectionMade = false;
                collection.SelectedItem = null;
                fromSearch = false;
                await Navigation.PopModalAsync();
            };

            buttonGrid.Add(cancel, 0, 0);
            buttonGrid.Add(save, 1, 0);
            itemGrid.RowSpacing = 15;

            ZenGrid expGrid = new ZenGrid(true);
            expGrid.AddColumn();


            ZenLabel lotLabel = new ZenLabel();
            lotLabel.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            ZenLabel expLabel = new ZenLabel();
            expLabel.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            expGrid.VerticalOptions = LayoutOptions.Center;

            // A null expirationDate or lotNumber leaves that label empty and its flag false.
            bool hasexp = false;
            bool haslot = false;

            if (item.expirationDate != null)
            {
                expLabel.Text = item.expiryString;
                expLabel.FontSize = 16;
                hasexp = true;
            }

            if (item.lotNumber != null)
            {
                lotLabel.Text = $"{ZenStrings.LotNumber} {item.lotNumber}";
                lotLabel.FontSize = 16;
                haslot = true;
            }



            // When both are present, the lot label goes left and the expiry label goes
            // right-aligned in the second column added above. With neither, the empty lot label is
            // added, but expGrid itself is never placed in the editor.
            if (haslot && hasexp)
            {
                expGrid.Add(lotLabel, 0, 0);
                expLabel.HorizontalTextAlignment = TextAlignment.End;
                expGrid.Add(expLabel, 1, 0);
            }
            else if (hasexp)
            {
                expGrid.Add(expLabel, 0, 0);
            }
            else
            {
                expGrid.Add(lotLabel, 0, 0);
            }

            ZenLabel sku = new ZenLabel
            {
                Text = item.sku,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 30
            };
            sku.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            // The label shows qtyToMoveOutOfStock through a binding to the item, rather than text
            // set once.
            ZenLabel descLabel = new ZenLabel
            {
                BindingContext = item,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 22
            };

            descLabel.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            descLabel.SetBinding(ZenLabel.TextProperty, "qtyToMoveOutOfStock");

            // Five rows hold the SKU, quantity text, picker, Move All and buttons. When a lot or
            // expiry is shown, a sixth row is added, expGrid takes row 2, and the picker, Move All
            // and buttons move to rows 3, 4 and 5 instead of 2, 3 and 4.
            itemGrid.AddRow(1, GridUnitType.Star);
            itemGrid.AddRow(1, GridUnitType.Star);
            itemGrid.AddRow(1, GridUnitType.Star);
            itemGrid.AddRow(1, GridUnitType.Star);
            itemGrid.AddRow(1, GridUnitType.Star);
            if (haslot || hasexp)
            {
                itemGrid.AddRow(1, GridUnitType.Star);
                itemGrid.Add(expGrid, 0, 2);
            }

            itemGrid.Add(sku, 0, 0);
            itemGrid.Add(descLabel, 0, 1);
            itemGrid.Add(picker, 0, (haslot || hasexp) ? 3 : 2);
            itemGrid.Add(setAll, 0, (haslot || hasexp) ? 4 : 3);
            itemGrid.Add(buttonGrid, 0, (haslot || hasexp) ? 5 : 4);
            ScrollView scrollHost = new ScrollView { };

            this.HorizontalOptions = LayoutOptions.Fill;
            this.VerticalOptions = LayoutOptions.Fill;
            scrollHost.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);


            // The method returns once the popup has been pushed; Save or Cancel finishes the work
            // later.
            scrollHost.Content = itemGrid;
            PopupElement popupElement = new PopupElement(scrollHost, true, true);
            await Navigation.PushModalAsync(popupElement);

        }

        /// <summary>
        /// Clearing the text on focus makes every scan start from an empty bar. The resulting text
        /// change restores the full list.
        /// </summary>
        void SearchBar_Focused(object sender, FocusEventArgs e)
        {
            if (StringHelper.StringContainsText(itemComboBox.SearchBar.Text))
            {
                itemComboBox.SearchBar.Text = string.Empty;
            }

        }

        /// <summary>
        /// Looks for a single match when the search bar loses focus, searching only
        /// filteredInventoryItems as already narrowed by typing. Both flags are set before
        /// SelectedItem so that Collection_SelectionChanged sees a selection from search.
        /// </summary>
        void SearchBar_Unfocused(object sender, FocusEventArgs e)
        {
            if (sender is not ZenSearchEntry search)
                return;

            if (BindingContext is not MoveInventoryCarouselObject bindingContext)
                return;

            string searchFor = search.Text;

            if (!StringHelper.StringContainsText(searchFor))
                return;

            // Codes of the form "IM+<number>" select by item master id; text after the "+" that is
            // no item's id selects nothing.
            if (searchFor.StartsWith("IM+"))
            {
                // Everything after the first '+' is compared, as text, with each row's imasterid.
                string id = searchFor.Substring(searchFor.IndexOf('+') + 1);

                InvItemsRestObject item = bindingContext.Model.filteredInventoryItems.Find(item => item.imasterid.ToString() == id);

                if (item != null)
                {
                    fromSearch = true;
                    selectionMade = true;
                    collection.SelectedItem = item;

                }
            }
            else
            {
                // The match is a whole, case-insensitive comparison under the current culture
                // against the SKU or the item master UPC. Rows without a moveItemObj can match
                // only on SKU.
                InvItemsRestObject item = bindingContext.Model.filteredInventoryItems.Find(item => item.sku.Equals(searchFor, StringComparison.CurrentCultureIgnoreCase) || (item.moveItemObj != null && item.moveItemObj.itemMaster.imasterupc.Equals(searchFor, StringComparison.CurrentCultureIgnoreCase)));

                if (item == null)
                {
                    // If nothing matches, the text is tried as an alternate UOM barcode, and the
                    // filtered row with that barcode's item master id is chosen.
                    ItemMasterUom imUom = ItemMasterUOMDataAccess.GetItemMasterUOMByAltBarcode(searchFor);
                    if (imUom != null)
                        item = bindingContext.Model.filteredInventoryItems.Find(im => im.imasterid == imUom.imasterid);
                }

                if (item != null)
                {
                    fromSearch = true;
                    selectionMade = true;
                    collection.SelectedItem = item;

                }
            }
        }

        /// <summary>
        /// Rebuilds filteredInventoryItems in place from inventoryItems on every change, and the
        /// collection's ItemsSource is bound to that list.
        /// </summary>
        async void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            string text = e.NewTextValue;

            if (BindingContext is not MoveInventoryCarouselObject bindingContext)
                return;

            // Text with no content, as judged by StringContainsText, restores the full inventory
            // list.
            if (!StringHelper.StringContainsText(text))
            {
                bindingContext.Model.filteredInventoryItems.Clear();
                bindingContext.Model.filteredInventoryItems.AddRange(bindingContext.Model.inventoryItems);
            }
            else
            {
                if (text.StartsWith("IM+"))
                {
                    string id = text.Substring(text.IndexOf('+') + 1);

                    bindingContext.Model.filteredInventoryItems.Clear();
                    // The id text matches on substring, so "IM+12" also lists ids 112 and 1203 and a
                    // bare "IM+" lists every item, while Unfocus later picks only the exact id.
                    bindingContext.Model.filteredInventoryItems.AddRange(bindingContext.Model.inventoryItems.FindAll(item => item.imasterid.ToString().Contains(id)));

                }
                else
                {
                    bindingContext.Model.filteredInventoryItems.Clear();
                    // Keeps rows whose SKU or UPC contains the text, ignoring case; for example
                    // "ab" keeps SKU "TAB-1".
                    bindingContext.Model.filteredInventoryItems.AddRange(bindingContext.Model.inventoryItems.FindAll(item => item.sku.Contains(text, StringComparison.CurrentCultureIgnoreCase) || (item.moveItemObj != null && item.moveItemObj.itemMaster.imasterupc.Contains(text, StringComparison.CurrentCultureIgnoreCase))));

                    // Only when no row matches is the whole text tried as an alternate barcode; a
                    // hit lists the rows of that item master.
                    if (bindingContext.Model.filteredInventoryItems.Count == 0)
                    {
                        ItemMasterUom imUom = ItemMasterUOMDataAccess.GetItemMasterUOMByAltBarcode(text);
                        if (imUom != null)
                        {
                            bindingContext.Model.filteredInventoryItems.Clear();
                            bindingContext.Model.filteredInventoryItems.AddRange(bindingContext.Model.inventoryItems.FindAll(item => item.imasterid == imUom.imasterid));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picking a combo row selects the matching inventory row. fromSearch is not set here, so
        /// this path always opens the quantity editor, and calls while a selection is already open
        /// are ignored.
        /// </summary>
        void SearchBar_ItemTapped(object sender, SelectedItemChangedEventArgs e)
        {
            if (selectionMade)
                return;

            if (BindingContext is MoveInventoryCarouselObject bindingContext)
            {
                selectionMade = true;
                if (e.SelectedItem is ComboBoxListData data)
                {
                    // The search covers only the filtered list, so an item master outside the
                    // current filter, or with no inventory row, selects nothing.
                    InvItemsRestObject invItem = bindingContext.Model.filteredInventoryItems.Find(item => item.imasterid == data.Id);

                    if (invItem != null)
                    {
                        collection.SelectedItem = invItem;


                    }
                }
            }


        }

        /// <summary>
        /// The collection takes the same context and binds its ItemsSource to
        /// Model.filteredInventoryItems, the list the search handlers rebuild, and this binding is
        /// set again on every context change.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            collection.BindingContext = BindingContext;
            collection.SetBinding(ItemsView.ItemsSourceProperty, "Model.filteredInventoryItems");


        }
    }
}
