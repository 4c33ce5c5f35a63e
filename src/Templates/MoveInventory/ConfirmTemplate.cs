/*
 * Shows the lines of the shared move model that have a quantity, lets the user pick the target
 * location, and submits the move. The line list is refreshed from two sources: when the carousel
 * object arrives as the binding context, and when the origin page broadcasts
 * UpdateConfirmListForEasyMove after it loads new stock. The location picker is the combo box that
 * OriginTemplate builds, and choosing a location writes targetLocationId into the model that
 * Submit sends. Submit wraps the request in runIndicator and endIndicator messages and reads the
 * outcome from the body that comes back.
 */
using CommunityToolkit.Mvvm.Messaging;
using Core.Data;
using Core.Elements;
using Core.Helpers;
using Core.Rest;
using Core.Views;
using Core.ZenLocalization;
using Newtonsoft.Json;

namespace Core.Templates.MoveInventory
{
    /// <summary>
    /// Last page of the move-inventory carousel: the lines with a quantity to move, the target
    /// location, and Submit, which sends the model to the server (PUT inventory/move), shows its
    /// answer and, when the move is accepted, starts the page afresh for the next move.
    /// </summary>
    public class ConfirmTemplate : Grid
    {
        ComboBox<ComboBoxListData> locationComboBox;
        Label targetLabel;
        ListView lineList;
        EnhancedButton submitButton;
        /// <summary>
        /// True while a submit is running, so repeated taps are ignored until the finally block
        /// clears it.
        /// </summary>
        bool submitting;

        public ConfirmTemplate()
        {
            // Rows, from top to bottom: the target header, the location combo box, the line list
            // filling the rest, and a 50-unit submit button.
            RowDefinitions = new RowDefinitionCollection
            {
                new() { Height = GridLength.Auto },
                new() { Height = GridLength.Auto },
                new() { Height = GridLength.Star },
                new() { Height = new GridLength(50, GridUnitType.Absolute) }
            };
            RowSpacing = 10;
            Padding = 10;
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            locationComboBox = OriginTemplate.LocationComboBox(LocationComboBox_ItemSelected);

            var header = new Label { Text = $"{ZenStrings.Location}:", FontSize = 20 };
            header.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
            targetLabel = new Label { FontSize = 20 };
            targetLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

            lineList = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    var cell = new TextCell();
                    // Both bindings resolve against each InvItemsRestObject: the SKU is the text
                    // and the quantity to move is the detail.
                    cell.SetBinding(TextCell.TextProperty, "sku");
                    cell.SetBinding(TextCell.DetailProperty, "moveItemObj.qtyToMoveOutOfStock");
                    return cell;
                })
            };
            lineList.SetAppThemeColor(ListView.BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);

            submitButton = new EnhancedButton
            {
                Text = ZenStrings.Submit,
                BackgroundColor = ZenColor.SaveButtonBackground,
                TextColor = Colors.White
            };
            submitButton.Clicked += SubmitButton_Clicked;

            this.Add(new HorizontalStackLayout { Spacing = 10, Children = { header, targetLabel } }, 0, 0);
            this.Add(locationComboBox, 0, 1);
            this.Add(lineList, 0, 2);
            this.Add(submitButton, 0, 3);

            // Only a message whose text is UpdateConfirmListForEasyMove is acted on; other
            // messages of this type are ignored.
            WeakReferenceMessenger.Default.Register<ComplexMessage<ZenObservableCollection<InvItemsRestObject>>>(this, (r, m) =>
            {
                if (m.Message == "UpdateConfirmListForEasyMove")
                {
                    ShowLines(m.Data);
                }
            });
        }

        void ShowLines(IEnumerable<InvItemsRestObject> items)
        {
            // Keeps lines that have a move object with a quantity above 0. ToList takes a
            // snapshot, so quantities changed later show only after the next ShowLines call.
            lineList.ItemsSource = items.Where(i => i.moveItemObj != null && i.moveItemObj.quantity > 0).ToList();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            if (BindingContext is MoveInventoryCarouselObject carouselObject)
            {
                // This covers the first display, before the origin page has sent any broadcast.
                ShowLines(carouselObject.Model.inventoryItems);
            }
        }

        void LocationComboBox_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem is ComboBoxListData data && BindingContext is MoveInventoryCarouselObject carouselObject)
            {
                // targetLocationId stays 0 until a location is picked, and Submit treats 0 as
                // having no target.
                carouselObject.Model.targetLocationId = data.Id;
                targetLabel.Text = data.RowText;
            }
        }

        async void SubmitButton_Clicked(object sender, EventArgs e)
        {
            if (submitting || BindingContext is not MoveInventoryCarouselObject carouselObject)
                return;

            var model = carouselObject.Model;
            // With no target or nothing to move, the method returns silently: no alert and no
            // indicator.
            if (model.targetLocationId == 0 || !model.inventoryItems.Any(i => i.moveItemObj != null && i.moveItemObj.quantity > 0))
                return;

            submitting = true;
            WeakReferenceMessenger.Default.Send(new SimpleMessage("runIndicator"));
            try
            {
                // Errors come back as the body ({code, message}) rather than as an exception.
                var body = (string)await RestManager.MoveInventoryAsync(model);
                // A body that is not a JSON object, such as plain text, leaves answer null and is
                // shown unchanged in the error alert.
                var answer = body.TrimStart().StartsWith("{") ? JsonConvert.DeserializeObject<ErrorResponse>(body) : null;

                // Success needs an answer with an empty Code and a Message that is set. An answer
                // that carries a Code, or that has no Message, is shown as an error.
                if (answer == null || !string.IsNullOrEmpty(answer.Code) || answer.Message == null)
                {
                    await new ZenAlert(ZenStrings.Error, answer?.Message ?? body, ZenStrings.Ok).DisplayZenAlert();
                }
                else
                {
                    await new ZenAlert(ZenStrings.MoveInventory, answer.Message, ZenStrings.Ok).DisplayZenAlert();
                    // Walks up the visual tree and resets each MoveInventoryPage ancestor, so the
                    // carousel starts a new move.
                    for (var parent = Parent; parent != null; parent = parent.Parent)
                    {
                        (parent as MoveInventoryPage)?.Reset();
                    }
                }
            }
            catch (OfflineException)
            {
                await new ZenAlert(ZenStrings.Error, ZenStrings.ConnectionError, ZenStrings.Ok).DisplayZenAlert();
            }
            finally
            {
                // Runs after success, after the error alert and when offline, so the button guard
                // and the indicator are always released.
                submitting = false;
                WeakReferenceMessenger.Default.Send(new SimpleMessage("endIndicator"));
            }
        }
    }
}
