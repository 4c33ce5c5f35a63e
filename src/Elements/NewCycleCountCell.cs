/*
 * Shows an inventory location's name with an icon and a toggle button that marks whether the
 * location is added to a cycle count. The constructor builds a three-column grid. OnAppearing
 * stores the bound InvLocation in loc and sets the button from its flags. The click handler flips
 * the button and writes AddedToCycleCount back to that same object, so it depends on OnAppearing
 * having already assigned loc.
 */
using Core.Classes;
using System;

namespace Core.Elements
{
    public class NewCycleCountCell : ViewCell
    {
        Grid cellGrid;
        EnhancedButton addOrRemoveBtn;
        /// <summary>
        /// Assigned only in OnAppearing from BindingContext; the click handler writes the toggle
        /// result into it.
        /// </summary>
        Data.InvLocation loc;
        Image locationImage;
        Label cellLabel;
        public NewCycleCountCell()
        {
            // Fixed 50 for the icon, star width for the name, and fixed 75 for the button.
            cellGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(50) },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = new GridLength(75) },
                }
            };

            cellLabel = new Label();
            cellLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
            // The path is resolved against the BindingContext, which OnAppearing treats as an
            // InvLocation.
            cellLabel.SetBinding(Label.TextProperty, "ilname");
            cellLabel.VerticalTextAlignment = TextAlignment.Center;
            cellLabel.HorizontalTextAlignment = TextAlignment.Start;

            locationImage = new Image { Source = "locationicon.png" };

            addOrRemoveBtn = new EnhancedButton
            {
                FontAttributes = FontAttributes.Bold,
                TextColor = ZenColor.ButtonText,
            };


            addOrRemoveBtn.Clicked += AddOrRemoveBtn_Clicked;

            // Cell placeItems
            cellGrid.Add(locationImage, 0, 0);
            cellGrid.Add(cellLabel, 1, 0);
            cellGrid.Add(addOrRemoveBtn, 2, 0);

            // Cell style
            cellGrid.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.GridCellBackgroundDark);

            View = cellGrid;
            View.Margin = new Thickness(0, 0, 0, 2);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            loc = (Data.InvLocation)BindingContext;
            // Locations already in a count get a hidden, disabled button and a dimmed row; nothing
            // in this class sets them back.
            if (loc.AlreadyInCycleCount)
            {
                addOrRemoveBtn.IsEnabled = false;
                addOrRemoveBtn.IsVisible = false;
                cellGrid.Opacity = .7;
            }

            // "-" on the cancel color means the location is added; "+" on the save color means it
            // is not.
            addOrRemoveBtn.BackgroundColor = loc.AddedToCycleCount ? ZenColor.CancelButtonBackground : ZenColor.SaveButtonBackground;
            addOrRemoveBtn.Text = loc.AddedToCycleCount ? "-" : "+";
        }

        private async void AddOrRemoveBtn_Clicked(object sender, EventArgs e)
        {
            // The current state is read from the button text, not from loc, so the text must stay
            // matched to AddedToCycleCount.
            if(addOrRemoveBtn.Text == "+")
            {
                // The text flips before the animation is awaited, so a second tap during the
                // animation already sees the new state.
                addOrRemoveBtn.Text = "-";
                await ZenAnimation.ChangeButtonBackgroundColorTo(addOrRemoveBtn, ZenColor.CancelButtonBackground);
                loc.AddedToCycleCount = true;

            }else
            {
                addOrRemoveBtn.Text = "+";
                await ZenAnimation.ChangeButtonBackgroundColorTo(addOrRemoveBtn, ZenColor.SaveButtonBackground);
                loc.AddedToCycleCount = false;

            }
        }
    }
}
