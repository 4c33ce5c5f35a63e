/*
 * Shows the transfer orders in progress as a list of swipeable rows and lets the user start, edit
 * or cancel them. The list merges locally stored receives, read through OfflineManager, with
 * locally stored requests, and tags each row with a TransferOrderRequestOrReceive that records
 * which store it came from and its offline id. The swipe actions read that tag back through their
 * CommandParameter binding. Creating or editing opens a modal popup built fresh in
 * RequestTransfer_Clicked; its submit pops the popup and pushes TransferOrderRequestDetailPage
 * with the warehouse, the auto/manual choice and the combined date and time. Cancelling goes
 * through Delete_Invoked, which deletes or flags the record and reloads the list, and the page
 * reloads on every appearance after the first.
 */
using Core;
using Core.Data;
using Core.Elements;
using Core.Lang;
using Core.Rest;
using Core.Views;
using Core.Views.Elements;
using Core.ZenLocalization;
using System.ComponentModel;
using System.Globalization;

namespace Core
{
    /// <summary>
    /// The page is its own binding source: the list's BindingContext is the page and its
    /// ItemsSource follows ExistingRequests, so every change to the rows goes through that one
    /// collection.
    /// </summary>
    public class TransferOrderRequestPage : ContentPage, INotifyPropertyChanged
    {
        /// <summary>
        /// The main list, built in SetupCollectionView and placed in row 0 of content above the
        /// bottom request button.
        /// </summary>
        CollectionView requests;
        CollectionView warehousesView;
        /// <summary>
        /// Both request buttons open the same create popup. requestTransfer sits under the list and
        /// is shown only when the list has rows, while requestTransferInEmptyList lives in the
        /// list's EmptyView, which appears when there are none.
        /// </summary>
        EnhancedButton requestTransfer;
        EnhancedButton requestTransferInEmptyList;
        /// <summary>
        /// The auto/manual toggle pair is created once, and each popup reparents these same two
        /// instances. Their colours show which choice autoSelected holds: the chosen one has the
        /// save colour and the other the cancel colour.
        /// </summary>
        EnhancedButton autoAdjust;
        EnhancedButton manuallyAdust;
        /// <summary>
        /// True for auto, false for manual. It starts true to match autoAdjust's initial save
        /// colour, and submit passes it to TransferOrderRequestDetailPage, even in edit mode where
        /// the toggle is not shown.
        /// </summary>
        bool autoSelected = true;
        Label headerLabel;
        StackLayout headerStack;
        /// <summary>
        /// Added to content spanning both rows, so while running it overlays the list and the
        /// bottom button.
        /// </summary>
        ActivityIndicator activityIndicator;
        ZenSearchBar warehouseSearchBar;
        int selectedWarehouseId;
        List<Warehouse> warehouseListData;
        /// <summary>
        /// Replaced by every popup; the submit handler of the open popup reads these fields, not
        /// locals, to build the required-by value.
        /// </summary>
        DatePicker datePicker;
        TimePicker timePicker;
        /// <summary>
        /// Two rows: the list takes the remaining height and the bottom request button a fixed 50
        /// units.
        /// </summary>
        Grid content;
        /// <summary>
        /// Stays true until the first OnDisappearing, so the first OnAppearing does not reload what
        /// the constructor has just loaded.
        /// </summary>
        bool initialLandingOnPage = true;
        private ZenObservableCollection<TransferOrderRequest> existingRequests = new ZenObservableCollection<TransferOrderRequest>();
        /// <summary>
        /// Every SwipeView the item template creates is added here so selection changes can open or
        /// close the matching row by the item it shows; entries are never removed.
        /// </summary>
        ZenObservableCollection<SwipeView> swipeViewList = new ZenObservableCollection<SwipeView>();

        /// <summary>
        /// Hides the inherited PropertyChanged. The OnPropertyChanged override raises both this
        /// event and the base one, so handlers on either see a replaced ExistingRequests.
        /// </summary>
        public new event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The setter raises a change so the list's ItemsSource binding follows a replaced
        /// collection. LoadDataList instead changes the same collection in place, relying on the
        /// collection's own notifications.
        /// </summary>
        public ZenObservableCollection<TransferOrderRequest> ExistingRequests
        {
            get => existingRequests;
            set
            {
                existingRequests = value;
                OnPropertyChanged(nameof(ExistingRequests));
            }
        }

        /// <summary>
        /// Set when a create or edit popup opens and cleared in OnAppearing; while it is set,
        /// further taps on the request buttons and edit items return at once.
        /// </summary>
        bool buttonPressed = false;
        /// <summary>
        /// Localized texts filled by InitLexicon. The constructor runs it before Setup because the
        /// buttons and labels copy these strings when they are built, and later changes to the
        /// fields do not reach them.
        /// </summary>
        string mNoTransfersInProgress;
        string mRequestWarehouseTransfer;
        string mAuto;
        string mManually;
        string mRequestTransfer;
        string mSelecteWarehouse;
        string mSelectReplenishmentOption;
        string mOk;
        string mCancel;
        string mSubmit;
        string mYes;
        string mNo;
        string mRequiredBy;
        string mOrigin;
        string mActiveRequests;
        string mEdit;
        string mCancelWarehouseTransferRequestHeader;
        string mCancelWarehouseTransferRequestBody;
        string mTransferOrderRequestErrorHeader;
        string mTransferOrderRequestErrorBody;

        /// <summary>
        /// Build order matters: InitLexicon fills the strings, Setup creates the buttons and header
        /// before the list that uses them, and LoadDataList needs requestTransfer to exist before
        /// it sets its visibility.
        /// </summary>
        public TransferOrderRequestPage()
        {
            HideSoftInputOnTapped = true;
            //Set a visual state appearance for the SwipeView content
            Setter backgroundColor = new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent };
            // The Selected state sets a transparent background, so a selected row shows no
            // highlight; the selection is shown by opening that row's swipe items instead.
            VisualState visualState = new VisualState { Name = "Selected", Setters = { backgroundColor } };
            VisualState visualStateNormal = new VisualState { Name = "Normal" };
            VisualStateGroup visualStateGroup = new VisualStateGroup { Name = "CommonStates", States = { visualState, visualStateNormal } };
            VisualStateGroupList visualStateGroupList = new VisualStateGroupList { visualStateGroup };
            Setter visualStates = new Setter { Property = VisualStateManager.VisualStateGroupsProperty, Value = visualStateGroupList };
            // A Style without a key added to Resources becomes implicit, so it applies to every
            // SwipeView on this page, including each row the item template creates.
            Style swipeStyle = new Style(typeof(SwipeView)) { Setters = { visualStates } };
            activityIndicator = new ActivityIndicator
            {
                Color = ZenColor.SaveButtonBackground,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            
            Resources.Add(swipeStyle);
            InitLexicon();

            Title = mRequestWarehouseTransfer;

            SettingsToolBarMenu settingsMenu = new SettingsToolBarMenu();
            settingsMenu.AddSettingsToolBar(this);

            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            content = new()
            {
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill,
                RowDefinitions =
                {
                    new RowDefinition(),
                    new RowDefinition {Height = new GridLength(50) },
                },
                RowSpacing = 0

            };
            
            Setup();
            LoadDataList();
            content.Add(requests, 0, 0);
            content.Add(requestTransfer, 0, 1);
            // AddWithSpan takes row, column, row span and column span, unlike Add, which takes
            // column then row. Here the indicator starts at row 0 and spans both rows.
            content.AddWithSpan(activityIndicator, 0, 0, 2, 1);
            this.Content = content;
        }

        /// <summary>
        /// Raises the base handling, so the page itself follows the change, and then this page's
        /// own PropertyChanged event.
        /// </summary>
        protected override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// SetupStacks needs headerLabel from SetupLabels, and SetupCollectionView needs
        /// headerStack and requestTransferInEmptyList, so these calls must keep this order.
        /// </summary>
        void Setup()
        {
            SetupButtons();
            SetupLabels();
            SetupStacks();
            SetupCollectionView();
        }

        /// <summary>
        /// Several texts are format strings filled with a concept looked up in Lexicon. The error
        /// body gets that concept lowercased, and the title, cancel header and error header get it
        /// as returned.
        /// </summary>
        void InitLexicon()
        {
            mOk = ZenStrings.Ok;
            mSubmit = ZenStrings.Submit;
            mCancel = ZenStrings.Cancel;
            mYes = ZenStrings.Yes;
            mNo = ZenStrings.No;
            mRequestWarehouseTransfer = String.Format(ZenStrings.RequestWarehouseTransfer, Lexicon.GetConcept("WAREHOUSETRANSFER"));
            mAuto = ZenStrings.Auto;
            mManually = ZenStrings.Manually;
            mNoTransfersInProgress = ZenStrings.NoTransfersInProgress;
            mRequestTransfer = ZenStrings.RequestTransfer;
            mRequiredBy = ZenStrings.RequiredBy;
            mOrigin = ZenStrings.Origin;
            mSelecteWarehouse = String.Format(ZenStrings.SelectWarehouse, Lexicon.GetConcept("WAREHOUSE"));
            mSelectReplenishmentOption = ZenStrings.SelectReplenishmentOption;
            mActiveRequests = ZenStrings.ActiveRequests;
            mEdit = ZenStrings.Edit;
            mCancelWarehouseTransferRequestHeader = String.Format(ZenStrings.CancelWarehouseTransferRequestHeader, Lexicon.GetConcept("WAREHOUSETRANSFER"));
            mCancelWarehouseTransferRequestBody = ZenStrings.CancelWarehouseTransferRequestBody;
            mTransferOrderRequestErrorHeader = String.Format(ZenStrings.TransferOrderRequestErrorHeader, Lexicon.GetConcept("TRANSFERORDER"));
            mTransferOrderRequestErrorBody = String.Format(ZenStrings.TransferOrderRequestErrorBody, Lexicon.GetConcept("TRANSFERORDER").ToLower());
        }

        /// <summary>
        /// Both request buttons, and every swipe edit item, share RequestTransfer_Clicked. The
        /// toggle pair shares AdjustmentType_Clicked, which tells the two apart by their
        /// AutomationId.
        /// </summary>
        void SetupButtons()
        {
            requestTransferInEmptyList = new EnhancedButton()
            {
                TextColor = Colors.White,
                Text = mRequestTransfer,
                BackgroundColor = ZenColor.SaveButtonBackground,
            };
            
            requestTransfer = new EnhancedButton()
            {
                TextColor = Colors.White,
                Text = mRequestTransfer,
                BackgroundColor = ZenColor.SaveButtonBackground,
            };
            autoAdjust = new EnhancedButton()
            {
                AutomationId = "auto",
                Text = mAuto,
                TextColor = Colors.White,
                BackgroundColor = ZenColor.SaveButtonBackground,
            };

            manuallyAdust = new EnhancedButton()
            {
                AutomationId = "manual",
                Text = mManually,
                TextColor = Colors.White,
                BackgroundColor = ZenColor.CancelButtonBackground,
            };
            requestTransfer.Clicked += RequestTransfer_Clicked;
            requestTransferInEmptyList.Clicked += RequestTransfer_Clicked;
            autoAdjust.Clicked += AdjustmentType_Clicked;
            manuallyAdust.Clicked += AdjustmentType_Clicked;
        }

        /// <summary>
        /// Any sender whose AutomationId is not "manual" counts as auto. The tapped button takes
        /// the save colour and the other the cancel colour, which keeps the pair in step with
        /// autoSelected.
        /// </summary>
        async void AdjustmentType_Clicked(object sender, EventArgs e)
        {
            EnhancedButton button = (EnhancedButton)sender;
            if (button.AutomationId == "manual")
            {
                autoSelected = false;
                button.BackgroundColor = ZenColor.SaveButtonBackground;
                autoAdjust.BackgroundColor = ZenColor.CancelButtonBackground;
            }
            else
            {
                autoSelected = true;
                button.BackgroundColor = ZenColor.SaveButtonBackground;
                manuallyAdust.BackgroundColor = ZenColor.CancelButtonBackground;
            }
        }


        /// <summary>
        /// Opens the create or edit popup, and the sender decides the mode. From a swipe edit item,
        /// the stored request or receive is looked up by offline id. From one of the
        /// EnhancedButtons, the cast to SwipeItemView throws, the empty catch swallows it and both
        /// records stay null, so the popup opens in create mode. A lookup that throws or finds
        /// nothing also falls back to create mode.
        /// </summary>
        async void RequestTransfer_Clicked(object sender, EventArgs e)
        {
            TransferOrderReceive toReceive = null;
            TransferOrderRequest toRequest = null;
            try
            {
                var swipe = (SwipeItemView)sender;
                
                var item = (TransferOrderRequestOrReceive)swipe.CommandParameter;
                if (item.isRequest)
                {
                    // Requests are found by scanning the full local list for a matching
                    // OfflineRequestId; receives come from OfflineManager for the last company id.
                    toRequest = TransferOrderRequestDataAccess.GetTransferOrderRequests().Find(o => o.OfflineRequestId == item.offlineId);
                }
                else
                {
                    toReceive = OfflineManager.GetTransferOrderReceive(0, App.Settings.lastcompanyid, item.offlineId);
                }
            }
            catch (Exception) { }

            // Edit mode means a stored record was found, not only that an edit item was swiped.
            bool isEdit = (toReceive != null) || (toRequest != null);

            //This line prevents the user from tapping the button multiple times and creating multiple instances of the destinationPage.
            //The flag is reset when the page appears again.
            if (buttonPressed)
            {
                return;
            }
            buttonPressed = true;

            //Used so we can hide the entire keyboard when clicking the background instead of jumping between the SearchBar and the entryBox
            Grid popupGrid= new Grid();

            // Create mode has eight rows: title 50, separators 2, auto/manual grid 100, date and
            // time 50, warehouse picker 200, and a star row for the buttons. Edit mode keeps only
            // the title, the date and time and the buttons with two separators, five rows in all.
            if (!isEdit)
            {
                popupGrid.RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = new GridLength(50) },
                    new RowDefinition { Height = new GridLength(2) },
                    new RowDefinition { Height = new GridLength(100) },
                    new RowDefinition { Height = new GridLength(2) },
                    new RowDefinition {Height = new GridLength(50) },
                    new RowDefinition {Height = new GridLength(2) },
                    new RowDefinition {Height = new GridLength(200) },
                    new RowDefinition {},
                };
            }
            else
            {
                popupGrid.RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = new GridLength(50) },
                    new RowDefinition { Height = new GridLength(2) },
                    new RowDefinition { Height = new GridLength(50) },
                    new RowDefinition { Height = new GridLength(2) },
                    new RowDefinition {},
                };
            }
            Label selectWarehouse = new Label
            {
                Text = mSelecteWarehouse,
                FontSize = 25,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
            };
            selectWarehouse.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

            BoxView boxView1 = new BoxView { Color = ZenColor.PopupLineSeperator, HeightRequest = 1, WidthRequest = 800 };
            Label replenishmentOptionLabel = new Label
            {
                Text= mSelectReplenishmentOption,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                Padding = new Thickness(0, 0, 0, 10),
            };

            replenishmentOptionLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            replenishmentOptionLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            Grid replenishmentButtonGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Center
            };
            // The prompt goes in row 0 spanning both columns. Add then takes column first, so auto
            // lands in column 0 and manual in column 1 of row 1.
            replenishmentButtonGrid.AddWithSpan(replenishmentOptionLabel, 0, 0, 1, 2);
            // autoAdjust and manuallyAdust are page fields, so the same two buttons are taken out
            // of the last popup's grid and put into each new popup, and the auto/manual choice
            // carries over from the last popup.
            (autoAdjust.Parent as Grid)?.Remove(autoAdjust);
            (manuallyAdust.Parent as Grid)?.Remove(manuallyAdust);
            replenishmentButtonGrid.Add(autoAdjust, 0, 1);
            replenishmentButtonGrid.Add(manuallyAdust, 1, 1);
            BoxView boxView2 = new BoxView { Color = ZenColor.PopupLineSeperator, HeightRequest = 1, WidthRequest = 800 };

            BoxView boxView3 = new BoxView { Color = ZenColor.PopupLineSeperator, HeightRequest = 1, WidthRequest = 800 };
            // Shared by the cancel and submit handlers: once either has started closing the popup,
            // later taps on both do nothing, so PopModalAsync runs only once per popup.
            bool cancelPressed = false;

            WarehouseComboBox warehouseComboBox = new WarehouseComboBox();

            //Closes the popup by popping it off the modal stack.
            EnhancedButton cancelButton = new EnhancedButton
            {
                BackgroundColor = ZenColor.CancelButtonBackground,
                TextColor = Colors.White,
                Text = mCancel,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.End,
            }; 
            cancelButton.Clicked += async (buttonSender, buttonEvent) =>
            {
                if (cancelPressed)
                {
                    return;
                }
                cancelPressed = true;
                await Navigation.PopModalAsync();
            };

            EnhancedButton submitButton = new EnhancedButton
            {
                BackgroundColor = ZenColor.SaveButtonBackground,
                TextColor = Colors.White,
                Text = mSubmit,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.End,
            };
            //Also begins the destination view.
            submitButton.Clicked += async (buttonSender, buttonEvent) =>
            {
                warehouseComboBox.UnfocusEntry();
                activityIndicator.IsRunning = true;
                // Read from the combo box before the check. In edit mode the combo box is not on
                // the popup, and the id is replaced just below.
                selectedWarehouseId = warehouseComboBox.SelectedWhid;
                // In create mode a warehouse has to be chosen, 0 meaning none; in that case the
                // tap is ignored and the popup stays open.
                if (cancelPressed || (selectedWarehouseId == 0 && !isEdit))
                {
                    activityIndicator.IsRunning = false;
                    return;
                }
                if (isEdit)
                {
                    // The lookup sets at most one of the two records, so this takes the origin
                    // warehouse of whichever was found.
                    selectedWarehouseId = toReceive != null
                    ? toReceive.OriginWarehouse.WarehouseId
                    : toRequest.OriginWarehouse.WarehouseId;
                };

                // Set only after the checks pass, so a tap that is ignored leaves both buttons
                // usable.
                cancelPressed = true;
                // The date is written as MM/dd/yyyy in the invariant culture and the TimeSpan in
                // its default hh:mm:ss form, then the joined text is parsed back with the
                // invariant culture. For example, a time of 14:30 gives text ending in "
                // 14:30:00", which is parsed to 2:30 PM on the picked day.
                string dateTime = $"{datePicker.Date.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)} {timePicker.Time.ToString()}";
                DateTime requiredBy = DateTime.Parse(dateTime, CultureInfo.InvariantCulture);
                // The popup is popped before the detail page is pushed onto the page's own
                // navigation stack, and the indicator stays on until the push completes.
                await Navigation.PopModalAsync();
                
                var detailPage = new TransferOrderRequestDetailPage(selectedWarehouseId, autoSelected, requiredBy, toReceive, toRequest);

                await Navigation.PushAsync(detailPage);
                activityIndicator.IsRunning = false;
            };

            //Holds the cancel and destinationPage buttons
            var buttonGrid = new Grid
            {
                VerticalOptions = !isEdit ? LayoutOptions.End : LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Fill,
            };
            // Cancel goes in column 0 and submit in column 1. In edit mode the grid sits at the
            // top of its star row instead of the bottom.
            buttonGrid.Add(cancelButton, 0, 0);
            buttonGrid.Add(submitButton, 1, 0);


            //The Datepicker and TimePicker need to be grouped together horizontally
            var timeLabel = new Label { Text = mRequiredBy, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Fill };
            timeLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            timeLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

            // Edit mode starts from the record's RequiredBy; a receive's value goes through its
            // ToString text and DateTime.Parse in the current culture. Create mode starts from
            // today.
            datePicker = new DatePicker
            {
                Date = isEdit 
                ? toRequest != null 
                    ? toRequest.RequiredBy 
                    : DateTime.Parse(toReceive.RequiredBy.ToString())
                : DateTime.Today,
                Format = "MM/dd/yyyy",
                HorizontalOptions = LayoutOptions.Fill
            };
            datePicker.SetAppThemeColor(DatePicker.TextColorProperty, Colors.Black, Colors.White);
            // Format only changes what is shown; submit reads Time, not the displayed text.
            timePicker = new TimePicker
            {
                Format = "h:mm tt",
                HorizontalOptions = LayoutOptions.Fill
            };
            timePicker.SetAppThemeColor(DatePicker.TextColorProperty, Colors.Black, Colors.White);

            // Only edit mode presets the time. The time of day is taken from the record's
            // RequiredBy as HH:mm:ss text and parsed into a TimeSpan, so 09:05:00 becomes nine
            // hours and five minutes.
            if (isEdit)
            {
                DateTime now = DateTime.Today;
                if (toReceive != null)
                {
                    now = DateTime.Parse(toReceive.RequiredBy.ToString());
                }
                timePicker.Time = toRequest != null
                    ? TimeSpan.Parse(toRequest.RequiredBy.ToString("HH:mm:ss"))
                    : TimeSpan.Parse(now.ToString("HH:mm:ss"));
            }
            var timeLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Fill,
            };
            timeLayout.Children.Add(timeLabel);
            timeLayout.Children.Add(datePicker);
            timeLayout.Children.Add(timePicker);


            //These properties aren't set in the constructor to make the syntax cleaner.  Ignore the Horizontal/VertialOptions properties.
            if (!isEdit)
            {
                // Add takes column then row, so each child goes into column 0 of the row given
                // last.
                popupGrid.Add(selectWarehouse, 0, 0);
                popupGrid.Add(boxView1, 0, 1);
                popupGrid.Add(replenishmentButtonGrid, 0, 2);
                popupGrid.Add(boxView2, 0, 3);
                popupGrid.Add(timeLayout, 0, 4);
                popupGrid.Add(boxView3, 0, 5);
                popupGrid.Add(warehouseComboBox, 0, 6);
                popupGrid.Add(buttonGrid, 0, 7);
            }
            else
            {
                popupGrid.Add(selectWarehouse, 0, 0);
                // Edit mode uses boxView2 and boxView3 as its two separators. boxView1, the
                // replenishment grid and the warehouse picker are left off this popup.
                popupGrid.Add(boxView2, 0, 1);
                popupGrid.Add(timeLayout, 0, 2);
                popupGrid.Add(boxView3, 0, 3);
                popupGrid.Add(buttonGrid, 0, 4);
            }

            // Cleared before the popup opens; the submit handler sets it again from the combo box
            // or from the record.
            selectedWarehouseId = 0;
            popupGrid.RowSpacing = 10;
            // The grid is wrapped in a ScrollView so content taller than the screen can scroll. In
            // create mode the fixed rows alone take 406 units, plus 70 of row spacing across seven
            // gaps.
            var popup = new PopupElement(new ScrollView { Content = popupGrid});
            popup.HideSoftInputOnTapped = true;
            await Navigation.PushModalAsync(popup);
        }

        void SetupLabels()
        {
            headerLabel = new Label
            {
                Text = mActiveRequests,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions=LayoutOptions.Center,
                FontAttributes=FontAttributes.Bold,
                FontSize=20
            };
            headerLabel.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListHeaderBackground, ZenColor.ListHeaderBackgroundDark);
            headerLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.ListHeaderText, ZenColor.ListHeaderTextDark);
        }

        void SetupStacks()
        {
            // Used as the list's Header, so the bold title scrolls with the rows.
            headerStack = new StackLayout()
            {
                Children =
                {
                    headerLabel,
                },
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Fill
            };
            headerStack.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListHeaderBackground, ZenColor.ListHeaderBackgroundDark);
        }


        /// <summary>
        /// Builds an edit tile and a cancel tile, each a 75 by 75 grid with an icon glyph and a
        /// caption inside a bordered frame. Both CommandParameters are bound to bindingPath on the
        /// row's item, so the handlers get the row's TransferOrderRequestOrReceive back from the
        /// sender. The item template calls this for every row, so no SwipeItemView is shared
        /// between rows.
        /// </summary>
        SwipeItems SetupSwipeItems(string bindingPath)
        {

            var editBorder = new Border
            {
                StrokeThickness = 2,
                Padding = new Thickness(5, 5),
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                BackgroundColor=ZenColor.SaveButtonBackground
            };

            var editGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(75) },
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(75) },
                }
            };
            // The GoogleIcons glyph is centred in the cell, and the caption below it is aligned to
            // the bottom of the same cell.
            editGrid.Children.Add(new Label { FontFamily="GoogleIcons", Text="\ue3c9", HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, FontSize=30, BackgroundColor= ZenColor.SaveButtonBackground, TextColor=Colors.White});
            editGrid.Children.Add(new Label { Text = mEdit.ToUpper(), HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.End, FontAttributes = FontAttributes.Bold, FontSize = 15, BackgroundColor= ZenColor.SaveButtonBackground, TextColor = Colors.White });
            editGrid.BackgroundColor=ZenColor.SaveButtonBackground;
            editBorder.Content = editGrid;
            editBorder.SetAppThemeColor(Border.StrokeProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            var deleteBorder = new Border
            {
                StrokeThickness = 2,
                Padding = new Thickness(5, 5),
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                BackgroundColor = ZenColor.CancelButtonBackground
            };

            var deleteGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(75) },
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(75) },
                }
            };
            deleteGrid.Children.Add(new Label { FontFamily = "GoogleIcons", Text = "\ue5c9", HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, FontSize = 30, BackgroundColor = ZenColor.CancelButtonBackground, TextColor = Colors.White });
            deleteGrid.Children.Add(new Label { Text = mCancel.ToUpper(), HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.End, FontAttributes = FontAttributes.Bold, FontSize = 15, BackgroundColor = ZenColor.CancelButtonBackground, TextColor = Colors.White });
            deleteGrid.BackgroundColor = ZenColor.CancelButtonBackground;
            deleteBorder.Content = deleteGrid;
            deleteBorder.SetAppThemeColor(Border.StrokeProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            SwipeItemView editItem = new SwipeItemView
            {
                Content = editBorder,
            };
            // Edit reuses RequestTransfer_Clicked, which can reach edit mode only when the sender
            // is a SwipeItemView like this one.
            editItem.Invoked += RequestTransfer_Clicked;

            SwipeItemView deleteItem = new SwipeItemView
            {
                Content = deleteBorder
            };
            deleteItem.Invoked += Delete_Invoked;

            editItem.SetBinding(SwipeItemView.CommandParameterProperty, bindingPath);
            deleteItem.SetBinding(SwipeItemView.CommandParameterProperty, bindingPath);

            // Delete comes first in the collection, then edit.
            return new SwipeItems() { deleteItem, editItem };

        }

        /// <summary>
        /// Asks for confirmation, then cancels the swiped record. An offline request is deleted
        /// locally. A receive is flagged as cancelled and sent to the server, or, when the device
        /// is offline, the flag and the edit are saved locally for upload later. The list is then
        /// reloaded.
        /// </summary>
        async void Delete_Invoked(object sender, EventArgs e)
        {
            var swipe = (SwipeItemView)sender;
            var item = (TransferOrderRequestOrReceive)swipe.CommandParameter;
            ZenAlert answer = new ZenAlert(mCancelWarehouseTransferRequestHeader, mCancelWarehouseTransferRequestBody, mYes, mNo);
            await answer.DisplayZenAlert();
            // Nothing happens unless the user answers yes.
            if (answer.Result)
            {
                TransferOrderReceiveOffline order = null;

                if (item.isRequest)
                {
                    // A request is only deleted from the local store by its offline id; no server
                    // call is made for it.
                    TransferOrderRequestDataAccess.DeleteTransferOrderRequestById(item.offlineId);
                }
                else
                {
                    order = TransferOrderReceiveDataAccess.GetOfflineTransferOrderReceive(0, App.Settings.lastcompanyid, item.offlineId);
                    // A receive that is no longer stored is not cancelled; the reload drops its row.
                    if (order == null)
                    {
                        ReloadList();
                        return;
                    }
                    // The cancellation fields are set on the local copy first, so the offline
                    // branch can store it as it is.
                    order.Cancelled = true;
                    order.CancelledDate = DateTime.Now;
                    order.CancelledByUserId = App.LoggedInUser.userid;
                    order.CancelledByUserName = App.LoggedInUser.userloginname;
                    // Carries the company, the receive's offline id and the user, with
                    // isCancelEdit set, for both the server call and the local save.
                    EditedOfflineTransferOrderRequest editRequest = new EditedOfflineTransferOrderRequest
                    {
                        companyId = order.CompanyId,
                        offlineTransferOrderId = order.OfflineTransferOrderReceiveId,
                        isCancelEdit = true,
                        userId = App.LoggedInUser.userid,
                        userName = App.LoggedInUser.userloginname,
                    };

                    // error records which catch ran: 0 for success or an offline save, 1 for
                    // ApiException and 2 for any other exception. The switch below shows the
                    // matching alert.
                    int error = 0;
                    object exc = null;

                    try
                    {
                        if (order != null)
                        {
                            await RestManager.CancelTransferOrders(order.TransferOrderId, editRequest);
                            await OfflineManager.SaveTransferOrderReceivesOffline();
                        }
                    }
                    catch (OfflineException)
                    {
                        TransferOrderReceiveDataAccess.UpdateTransferOrderReceive(order);
                        TransferOrderRequestDataAccess.SaveEditedTransferOrderRequest(editRequest);
                    }
                    catch (ApiException ex)
                    {
                        exc = ex;
                        error = 1;
                    }
                    catch (Exception ex)
                    {
                        exc = ex;
                        error = 2;
                    }

                    switch (error)
                    {
                        case 1:
                            ApiException apiError = (ApiException)exc;
                            // The server's code becomes the alert title and its message the body.
                            await new ZenAlert(apiError.Code, apiError.Message, mOk, "").DisplayZenAlert();
                            break;
                        case 2:
                            await new ZenAlert("Cancel Error", "There was an error cancelling the transfer order", mOk, "").DisplayZenAlert();
                            break;
                    }
                }
                // Reloads whether the cancel succeeded, was saved offline or failed, so the rows
                // match what the stores now hold.
                ReloadList();
            }
        }

        /// <summary>
        /// Rows bind to TransferOrderRequest items. SetupSwipeItems gets the "RequestOrReceive"
        /// path, so each swipe item's parameter is the tag LoadDataList set on that row.
        /// </summary>
        void SetupCollectionView()
        {
            var noTransferLabel = new Label { Text = mNoTransfersInProgress };
            noTransferLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            // When ExistingRequests is empty, the EmptyView shows the no-transfers text together
            // with its own request button.
            requests = new CollectionView
            {
                Header = headerStack,
                EmptyView = new ContentView
                {
                    Content = new StackLayout {Children = {noTransferLabel, requestTransferInEmptyList}, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill, Spacing=10},
                },
            };
            requests.ItemTemplate = new DataTemplate(() =>
            {
                SwipeView swipeItem = new()
                {
                    VerticalOptions = LayoutOptions.Fill,
                    HorizontalOptions = LayoutOptions.Fill
                };

                // Tags each row's SwipeView with its offline id; swipeViewList keeps it for
                // Requests_SelectionChanged.
                swipeItem.SetBinding(SwipeView.AutomationIdProperty, "RequestOrReceive.offlineId");
                swipeViewList.Add(swipeItem);

                var swipeEditItems = SetupSwipeItems("RequestOrReceive");
                // The items are revealed on the left and close once one is invoked;
                // Requests_SelectionChanged opens these same LeftItems on selection.
                swipeEditItems.Mode=SwipeMode.Reveal;
                swipeEditItems.SwipeBehaviorOnInvoked = SwipeBehaviorOnInvoked.Close;
                swipeItem.LeftItems = swipeEditItems;

                // Three 25-unit rows. Of the width left after the 30-unit arrow column, labels get
                // a 0.5 star share and values the default 1 star, so 270 units split into 90 and
                // 180.
                var itemGrid = new Grid
                {
                    Padding = 5,
                    HorizontalOptions = LayoutOptions.Fill, 
                    VerticalOptions=LayoutOptions.Fill,
                    RowDefinitions =
                    {
                        new RowDefinition { Height = new GridLength(25) },
                        new RowDefinition { Height = new GridLength(25) },
                        new RowDefinition { Height = new GridLength(25) },
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) },
                        new ColumnDefinition { },
                        new ColumnDefinition { Width = new GridLength(30) },
                    }
                };

                var timePlaceholderLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 1
                };
                timePlaceholderLabel.Text= mRequiredBy;
                timePlaceholderLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                timePlaceholderLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

                var timeLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                };
                timeLabel.SetBinding(Label.TextProperty, "RequiredBy");
                timeLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                timeLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

                var warehouseOriginPlaceholderLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                };
                warehouseOriginPlaceholderLabel.Text= mOrigin;
                warehouseOriginPlaceholderLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                warehouseOriginPlaceholderLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);



                var warehouseOriginLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 1,
                };
                warehouseOriginLabel.SetBinding(Label.TextProperty, "OriginWarehouse.WarehouseName");
                warehouseOriginLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                warehouseOriginLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

                var transferOrderIdPlaceholderLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                };

                transferOrderIdPlaceholderLabel.Text = $"{Lexicon.GetField("TRANSFERORDER", "COFTRANSFERNO")}:";
                transferOrderIdPlaceholderLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                transferOrderIdPlaceholderLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);



                var transferOrderIdLabel = new Label
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                };
                transferOrderIdLabel.SetBinding(Label.TextProperty, "TransferOrderId");
                transferOrderIdLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                transferOrderIdLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

                var rightArrowIcon= new Label
                {
                    FontFamily="GoogleIcons",
                    Text="\ue315",
                    HorizontalOptions=LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center,
                    FontSize = 40,
                    TextColor = ZenColor.SaveButtonBackground,
                };
                rightArrowIcon.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
                itemGrid.Add(transferOrderIdPlaceholderLabel, 0, 0);
                itemGrid.Add(transferOrderIdLabel, 1, 0);
                itemGrid.Add(timePlaceholderLabel, 0, 1);
                itemGrid.Add(timeLabel, 1, 1);
                itemGrid.Add(warehouseOriginPlaceholderLabel, 0, 2);
                itemGrid.Add(warehouseOriginLabel, 1, 2);
                // Row 0, column 2, spanning all three rows, so the arrow is centred at the right
                // edge of the row.
                itemGrid.AddWithSpan(rightArrowIcon, 0, 2, 3, 1);
                itemGrid.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
                // The Stroke and BackgroundColor given here are replaced right after by the
                // theme-bound colours.
                var detailWindow = new Border
                {
                    StrokeThickness = 2,
                    Padding = new Thickness(5, 5),
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                    Stroke=ZenColor.CancelButtonBackground,
                    BackgroundColor= ZenColor.SaveButtonBackground,
                    Content = itemGrid
                };

                detailWindow.SetAppThemeColor(Border.StrokeProperty, ZenColor.GridCellBackground, ZenColor.GridCellBackgroundDark);
                detailWindow.SetAppThemeColor(Border.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

                rightArrowIcon.BindingContext = swipeItem;
                swipeItem.Content = detailWindow;
                return swipeItem;
            });

            requests.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            // Single selection drives Requests_SelectionChanged, which opens the tapped row's
            // swipe items and closes the previous row's.
            requests.SelectionMode = SelectionMode.Single;

            // The list binds to the page itself, so ItemsSource follows the ExistingRequests
            // property.
            requests.BindingContext = this;
            requests.SetBinding(ItemsView.ItemsSourceProperty, "ExistingRequests");

            requests.SelectionChanged += Requests_SelectionChanged;
        }

        /// <summary>
        /// Closes the swipe actions of the previously selected row and opens the left items of the
        /// newly selected one. Rows are matched by the item their SwipeView shows; rows that are
        /// not found, and any exception, are ignored.
        /// </summary>
        void Requests_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TransferOrderRequest oldSelection = e.PreviousSelection.FirstOrDefault() as TransferOrderRequest;
            TransferOrderRequest currentSelection = e.CurrentSelection.FirstOrDefault() as TransferOrderRequest;

            try
            {
                if (oldSelection != null)
                {
                    // Matched by the row's item, since a receive and a request can share an
                    // offline id and a SwipeView of an earlier load can keep an old id.
                    var swipe = swipeViewList.Find(sv => sv.BindingContext == oldSelection);
                    swipe?.Close(true);
                }
                
                if (currentSelection != null)
                {
                    var swipe = swipeViewList.Find(sv => sv.BindingContext == currentSelection);
                    swipe?.Open(OpenSwipeItem.LeftItems, true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds the list from the local stores in two passes. Receives come first, converted
        /// into TransferOrderRequest rows tagged isRequest false with their
        /// OfflineTransferOrderReceiveId. Stored requests follow, tagged isRequest true with their
        /// OfflineRequestId. If an exception is thrown, the rows added so far stay and the bottom
        /// button is hidden.
        /// </summary>
        public async void LoadDataList()
        {
            if (existingRequests.Count > 0)
            {
                existingRequests.Clear();
            }
            try
            {
               
                foreach(TransferOrderReceive transferOrderReceive in OfflineManager.GetTransferOrderReceives())
                {
                    // A receive's RequiredBy goes through its ToString text and DateTime.Parse,
                    // and its TransferOrderId is stored as text.
                    existingRequests.Add(new TransferOrderRequest
                    {
                        originWarehouseId = transferOrderReceive.OriginWarehouse.WarehouseId,
                        originWarehouseName = transferOrderReceive.OriginWarehouse.WarehouseName,
                        destinationWarehouseId = transferOrderReceive.DestinationWarehouse.WarehouseId,
                        destinationWarehouseName = transferOrderReceive.DestinationWarehouse.WarehouseName,
                        requiredBy = DateTime.Parse(transferOrderReceive.RequiredBy.ToString()),
                        TransferOrderId = transferOrderReceive.TransferOrderId.ToString(),
                        RequestOrReceive = new TransferOrderRequestOrReceive
                        {
                            offlineId = transferOrderReceive.OfflineTransferOrderReceiveId,
                            isRequest = false
                        }
                    });
                }
                var existingRequestData = TransferOrderRequestDataAccess.GetTransferOrderRequests();
                foreach(TransferOrderRequest transferOrderRequest in existingRequestData)
                {
                    // The tag is set on the stored request objects themselves before they are
                    // added to the list.
                    transferOrderRequest.RequestOrReceive = new TransferOrderRequestOrReceive()
                    {
                        offlineId = transferOrderRequest.OfflineRequestId,
                        isRequest = true
                    };
                }
                existingRequests.AddRange(existingRequestData);

                // Shown only when there is at least one row; with none, the EmptyView's button is
                // the way to start a request.
                requestTransfer.IsVisible =existingRequests.Count()>0;
           }
            catch (Exception)
            {
                requestTransfer.IsVisible = false;
            }
        }

        /// <summary>
        /// Turns the activity indicator on around LoadDataList. The null check skips the reload
        /// only when ExistingRequests has been set to null.
        /// </summary>
        public void ReloadList()
        {
            if (existingRequests != null)
            {
                activityIndicator.IsRunning = true;
                LoadDataList();
                activityIndicator.IsRunning = false;
            }
        }

        /// <summary>
        /// Clears buttonPressed so the request buttons and edit items respond again after a popup
        /// or the detail page, and reloads on every appearance except the first.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            buttonPressed = false;
            if (!initialLandingOnPage)
            {
                ReloadList();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // From here on, each OnAppearing reloads the list.
            initialLandingOnPage = false;
        }


    }
}
