using Core.ZenLocalization;

namespace Core.Views
{
    /// <summary>
    /// The app's alert: a modal page with a title, a body, any views callers add, and accept and
    /// cancel buttons. DisplayZenAlert pushes it and completes once a button has closed it; Result
    /// then tells whether accept was tapped.
    /// </summary>
    public class ZenAlert : ContentPage
    {
        Grid alertGrid;
        Grid buttonGrid;
        Label bodyLabel;
        Dictionary<Guid, View> addedViews = new Dictionary<Guid, View>();
        TaskCompletionSource<bool> closed;
        INavigation navigation;
        bool acceptOnEnter;

        /// <summary>
        /// True when the alert was closed with the accept button.
        /// </summary>
        public bool Result { get; set; }

        /// <param name="boldTitle">Shows the title in bold.</param>
        /// <param name="acceptOnEnter">The Enter key in an entry of an added view accepts the alert.</param>
        public ZenAlert(string title, string body, string accept = "", string cancel = "", bool boldTitle = false, bool acceptOnEnter = false)
        {
            this.acceptOnEnter = acceptOnEnter;
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            Label titleLabel = new Label
            {
                Text = title,
                FontSize = 20,
                FontAttributes = boldTitle ? FontAttributes.Bold : FontAttributes.None,
                IsVisible = !string.IsNullOrEmpty(title)
            };
            titleLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

            bodyLabel = new Label { Text = body, FontSize = 16 };
            bodyLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

            buttonGrid = new Grid { ColumnSpacing = 10 };

            // An alert with neither caption still gets an accept button, so it can be closed.
            if (string.IsNullOrEmpty(accept) && string.IsNullOrEmpty(cancel))
            {
                accept = ZenStrings.Ok;
            }

            if (!string.IsNullOrEmpty(cancel))
            {
                Button cancelButton = new Button { Text = cancel, BackgroundColor = ZenColor.CancelButtonBackground, TextColor = Colors.White };
                cancelButton.Clicked += (s, e) => Close(false);
                buttonGrid.Add(cancelButton, 0, 0);
            }

            if (!string.IsNullOrEmpty(accept))
            {
                Button acceptButton = new Button { Text = accept, BackgroundColor = ZenColor.SaveButtonBackground, TextColor = Colors.White };
                acceptButton.Clicked += (s, e) => Close(true);
                buttonGrid.Add(acceptButton, buttonGrid.Children.Count, 0);
            }

            alertGrid = new Grid
            {
                Padding = 20,
                RowSpacing = 15,
                VerticalOptions = LayoutOptions.Center,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };
            alertGrid.Add(titleLabel, 0, 0);
            alertGrid.Add(bodyLabel, 0, 1);
            alertGrid.Add(buttonGrid, 0, 2);

            Content = alertGrid;
        }

        /// <summary>
        /// Takes the body text out of the alert, for alerts whose content is an added view.
        /// </summary>
        public void RemoveBody()
        {
            alertGrid.Remove(bodyLabel);
        }

        /// <summary>
        /// Adds a view in a new row above the buttons, with the given row height, and returns the
        /// id that GetElementById resolves to it.
        /// </summary>
        public Guid AddView(View view, double size, GridUnitType unit = GridUnitType.Absolute)
        {
            int row = alertGrid.RowDefinitions.Count - 1;
            alertGrid.RowDefinitions.Insert(row, new RowDefinition { Height = new GridLength(size, unit) });
            alertGrid.SetRow(buttonGrid, row + 1);
            alertGrid.Add(view, 0, row);

            if (acceptOnEnter)
            {
                foreach (Entry entry in view.GetVisualTreeDescendants().OfType<Entry>())
                {
                    entry.Completed += (s, e) => Close(true);
                }
            }

            Guid id = Guid.NewGuid();
            addedViews[id] = view;
            return id;
        }

        /// <summary>
        /// The view AddView returned the id for, or null for any other id.
        /// </summary>
        public View GetElementById(Guid id)
        {
            return addedViews.TryGetValue(id, out View view) ? view : null;
        }

        /// <summary>
        /// Shows the alert modally on top of the app and waits until it is closed.
        /// </summary>
        public async Task DisplayZenAlert()
        {
            Result = false;
            closed = new TaskCompletionSource<bool>();
            navigation = Application.Current.MainPage.Navigation;
            await navigation.PushModalAsync(this);
            await closed.Task;
        }

        async void Close(bool accepted)
        {
            if (closed == null || closed.Task.IsCompleted)
                return;

            Result = accepted;
            if (navigation.ModalStack.LastOrDefault() == this)
            {
                await navigation.PopModalAsync();
            }
            closed.TrySetResult(accepted);
        }

        /// <summary>
        /// The back button cancels the alert instead of leaving it unanswered.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Close(false);
            return true;
        }
    }
}
