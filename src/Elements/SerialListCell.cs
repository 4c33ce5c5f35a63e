/*
 * A list row that shows one serial number beside an X button, filled from a
 * SerialViewModelContainer's SVM whenever the cell's binding context changes.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Core.Elements {
    public class SerialListCell : ViewCell {

        private DataListCellLabel serialCol;
        private DialogButton removeBtn;

        public SerialListCell() {

            DataListCellGrid grid = new DataListCellGrid {
                RowDefinitions = { new RowDefinition { Height = 50 } },
                ColumnDefinitions = {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(0.2, GridUnitType.Star) }
                }
            };

            serialCol = new DataListCellLabel {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill
            };
            serialCol.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            // ClassId is bound to the serial path, while the visible text is set in
            // OnBindingContextChanged.
            serialCol.SetBinding(ClassIdProperty, "SVM.SerialNumber", mode: BindingMode.Default);
            serialCol.Padding = new Thickness(10, 0, 0, 0);
            grid.Add(serialCol, 0, 0);

            // The button gets no command here; it is wired for each row when the binding context
            // arrives.
            removeBtn = new DialogButton("X") {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill,
                CornerRadius = 0,
                BackgroundColor = ZenColor.ZenBlueGray,
                TextColor = ZenColor.ButtonText
            };
            grid.Add(removeBtn, 1, 0);

            View = grid;
        }

        protected override void OnBindingContextChanged() {
            base.OnBindingContextChanged();

            // The cast throws for a context of any other type. A null context leaves the previous
            // text and command in place.
            SerialViewModelContainer nvm = (SerialViewModelContainer)BindingContext;
            if (nvm != null) {
                serialCol.Text = nvm.SVM.SerialNumber;
                // The command receives this row's serial number as its parameter.
                removeBtn.CommandParameter = nvm.SVM.SerialNumber;
                removeBtn.Command = nvm.SVM.RemoveSerialCommand;
            }
        }

        protected override void OnAppearing() {
            base.OnAppearing();
        }
    }
}
