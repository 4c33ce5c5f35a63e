/*
 * Shows one order in the picking list: order number, date, customer, ordered count, picked count,
 * and a progress bar of picked plus drop-ship over ordered. The constructor lays out six equal
 * columns and hides the middle three in portrait, reading PickingPage.ScreenMode at build time and
 * reacting later to MessagingCenter messages from PickingPage. OnAppearing fills the counts from
 * the bound Order, then starts a REST request, and LoadItemDataListAsync overwrites the labels and
 * progress on the main thread when it returns. When progress reaches exactly 1, an OrderProgress
 * is appended to one of PickingPage's completion lists.
 */
using Core.Rest;
using System;
using System.Threading.Tasks;

namespace Core.Elements
{
    public class PickDataListCell : ViewCell
    {
        /// <summary>
        /// Holds the count request started in OnAppearing; LoadItemDataListAsync awaits it, so it
        /// must be assigned before that method runs.
        /// </summary>
        protected Task<OrderCount> _AsyncAction;

        public DataListCellLabel colOne;
        public DataListCellLabel colTwo;
        public DataListCellLabel colThree;
        public DataListCellLabel colFour;
        public DataListCellLabel colFive;
        /// <summary>
        /// Partial-allocation indicator; it can only appear when enablepartialorders is 1, because
        /// otherwise it is never added to the layout.
        /// </summary>
        public Image colSeven;
        public ColorProgressBar colSix;
        public ContentView cv;
        public ContentView cvTwo;

        public PickDataListCell()
        {
            // Columns: 0 order number, 1 date, 2 customer, 3 ordered count, 4 picked count, 5
            // progress bar.
            var grid = new DataListCellGrid()
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)}
                }
            };

            grid.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);

            colOne = new DataListCellLabel();

            colTwo = new DataListCellLabel();

            colThree = new DataListCellLabel();

            colFour = new DataListCellLabel();

            colFive = new DataListCellLabel();

            colSeven = new Image()
            {
                IsVisible = false,
                Source = "partialAllocationerrororange.png"

            };

            colSix = new ColorProgressBar()
            {
                ProgressColor = ZenColor.ListProgressBar,
            };

            colOne.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            colTwo.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            colThree.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            colFour.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            colFive.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            colOne.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);
            colTwo.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);
            colThree.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);
            colFour.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);
            colFive.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);

            // Portrait gives columns 2–4 zero star weight, so the remaining three columns split
            // the width, each taking a third.
            if (PickingPage.ScreenMode != null && PickingPage.ScreenMode == "PickListPortrait")
            {
                colThree.IsVisible = false;
                colFour.IsVisible = false;
                colFive.IsVisible = false;
                grid.ColumnDefinitions[2].Width = new GridLength(0, GridUnitType.Star);
                grid.ColumnDefinitions[3].Width = new GridLength(0, GridUnitType.Star);
                grid.ColumnDefinitions[4].Width = new GridLength(0, GridUnitType.Star);
            }
            else
            {
                colThree.IsVisible = true;
                colFour.IsVisible = true;
                colFive.IsVisible = true;
                grid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
                grid.ColumnDefinitions[3].Width = new GridLength(1, GridUnitType.Star);
                grid.ColumnDefinitions[4].Width = new GridLength(1, GridUnitType.Star);
            }

            StackLayout nestedStackLayout = new StackLayout
            {
                Children =
                {
                    colOne,
                    colSeven
                },
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
            };

            cv = new ContentView();
            // With partial orders on, the order number sits beside the indicator image; otherwise
            // the label is placed alone and setting colSeven.IsVisible has no visible effect.
            if(App.Settings.enablepartialorders == 1)
            {
                cv.Content = nestedStackLayout;
            }else
            {
                cv.Content = colOne;
            }

            cv.Padding = new Thickness(10, 0, -2, 0);
            grid.ColumnSpacing = 0;
            grid.RowSpacing = 0;


            cvTwo = new ContentView();
            colSix.VerticalOptions = LayoutOptions.Center;
            cvTwo.Content = colSix;
            cvTwo.Padding = new Thickness(0, 0, 5, 0);

            colOne.SetBinding(Label.TextProperty, "OrderNumber");
            // Formats the date as two-digit month, two-digit day, then four-digit year.
            colTwo.SetBinding(Label.TextProperty, "OrderedDate", stringFormat: "{0:MM/dd/yyyy}");
            colThree.SetBinding(Label.TextProperty, "CustomerFullName");

            grid.Add(cv, 0, 0);
            grid.Add(colTwo, 1, 0);
            grid.Add(colThree, 2, 0);
            grid.Add(colFour, 3, 0);
            grid.Add(colFive, 4, 0);
            grid.Add(cvTwo, 5, 0);

            View = grid;

            // Both subscriptions are keyed to this cell and capture grid, so the message switches
            // layout on every live cell without rebuilding it.
            MessagingCenter.Subscribe<PickingPage>(this, "PickListLandscape", sender => {
                colThree.IsVisible = true;
                colFour.IsVisible = true;
                colFive.IsVisible = true;
                grid.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
                grid.ColumnDefinitions[3].Width = new GridLength(1, GridUnitType.Star);
                grid.ColumnDefinitions[4].Width = new GridLength(1, GridUnitType.Star);
            });

            MessagingCenter.Subscribe<PickingPage>(this, "PickListPortrait", sender => {
                colThree.IsVisible = false;
                colFour.IsVisible = false;
                colFive.IsVisible = false;
                grid.ColumnDefinitions[2].Width = new GridLength(0, GridUnitType.Star);
                grid.ColumnDefinitions[3].Width = new GridLength(0, GridUnitType.Star);
                grid.ColumnDefinitions[4].Width = new GridLength(0, GridUnitType.Star);
            });
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Binding context is the item we are applying this cell to
            Order order = (Order)BindingContext;
            // Counts are converted to double first so the progress division below is floating
            // point.
            colSeven.IsVisible = order.PartiallyAllocated;
            double pickCount = order.PickedCount;
            double dropShipCount = order.DropShipCount;
            double orderCount = order.OrderedCount;
            colFour.Text = orderCount.ToString();
            colFive.Text = pickCount.ToString();

            // Drop-ships only count once something is picked, so ordered 10, picked 4, drop-ship 6
            // gives 1.0, while picked 0, drop-ship 6 gives 0. With ordered 0 and picked above 0,
            // the double division gives positive infinity.
            if (pickCount > 0)
            {
                colSix.Progress = (pickCount + dropShipCount)/orderCount;
            }else
            {
                colSix.Progress = 0;
            }

            // Exact equality, so 11 of 10 picked gives 1.1 and records no completion.
            if(colSix.Progress == 1)
            {
                OrderProgress orderProgress = new OrderProgress();

                // A positive customer order id selects the customer list; any other value falls
                // back to the transfer order id and the transfer list.
                if (order.CustomerOrderId > 0)
                {
                    orderProgress.OrderId = order.CustomerOrderId;
                    orderProgress.IsCompleted = 1;
                    PickingPage.percentComplete.Add(orderProgress);
                }
                else
                {
                    orderProgress.OrderId = order.TransferOrderId;
                    orderProgress.IsCompleted = 1;
                    PickingPage.transferPercentComplete.Add(orderProgress);
                }
            }

            // The request goes out with both ids; its result replaces the counts shown from the
            // Order. The task is discarded because LoadItemDataListAsync catches its own
            // exceptions.
            _AsyncAction = RestManager.GetOrderCountsByIdAsync(order.CustomerOrderId, order.TransferOrderId);
            _ = LoadItemDataListAsync();
        }

        public async Task LoadItemDataListAsync()
        {
            try
            {
                // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
                // the UI updates below are posted to the main thread.
                OrderCount counts = await _AsyncAction.ConfigureAwait(continueOnCapturedContext: false);

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // A null response becomes all-zero counts, so the labels show 0 and progress
                    // is set to 0.
                    if (counts == null)
                    {
                        counts = new OrderCount();
                        counts.AllocatedCount = 0;
                        counts.DropShipCount = 0;
                        counts.NonMaterialCount = 0;
                        counts.OrderedCount = 0;
                        counts.PickedCount = 0;
                        counts.ShippedCount = 0;
                    }

                    colFour.Text = counts.OrderedCount.ToString();
                    colFive.Text = counts.PickedCount.ToString();

                    if(counts.PickedCount != 0)
                    {
                        // Uses the same formula as OnAppearing, but on the OrderCount properties
                        // as declared rather than on values first converted to double.
                        colSix.Progress = (counts.PickedCount + counts.DropShipCount)/counts.OrderedCount;
                    }else
                    {
                        colSix.Progress = 0;
                    }

                    // Completion can be added here as well as in OnAppearing, so the same order
                    // may appear twice in a completion list.
                    if (colSix.Progress == 1)
                    {
                        // BindingContext is read again because this runs after the request
                        // completes, when the cell may no longer have an item; hence the null
                        // check.
                        Order order = (Order)BindingContext;
                        if (order != null)
                        {
                            OrderProgress orderProgress = new OrderProgress();

                            if (order.CustomerOrderId > 0)
                            {
                                orderProgress.OrderId = order.CustomerOrderId;
                                orderProgress.IsCompleted = 1;
                                PickingPage.percentComplete.Add(orderProgress);
                            }
                            else
                            {
                                orderProgress.OrderId = order.TransferOrderId;
                                orderProgress.IsCompleted = 1;
                                PickingPage.transferPercentComplete.Add(orderProgress);
                            }
                        }
                    }
                });
                return;
            }
            catch (Exception ex)
            {
                // Catches failures from awaiting the request and from posting to the main thread;
                // an exception thrown later inside the posted lambda is not caught here.
                App.ReportException(ex);
            }
        }
    }
}
