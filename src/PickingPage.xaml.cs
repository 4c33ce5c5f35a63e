/*
 * Shows a searchable list of orders to pick and, when one is tapped, decides whether to open a
 * picking page for it or explain why it can't. The selection handler gets the order's claimer and
 * item allocations from the REST API. On an OfflineException it reads them from the offline store
 * instead, then checks the static progress lists before alerting or navigating. The constructor
 * must call InitLexicon before anything reads the localized strings. The page reloads the list
 * when a "RefreshPickPage" message arrives. It also broadcasts its orientation through
 * MessagingCenter each time it is resized.
 */
using CommunityToolkit.Mvvm.Messaging;
using Core.ZenLocalization;
using Core.Elements;
using Core.Helpers;
using Core.Rest;
using Core.Lang;
using Core.Classes;
using Core.Views;
using Core.Views.Elements;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;
using VisualElement = Microsoft.Maui.Controls.VisualElement;
namespace Core;
public class PickingPage : ContentPage
{
    private bool leftPage = false;
    private PickDataListLoadable CustomerOrderList;
    private string mTitle;
    private string mSearchBy;
    private string mOk;
    private string mAlreadyClaimedMessageCO;
    private string mAlreadyCompletedMessage;
    private string mFailedToScan;
    private string mPermissionDenied;
    private string mCameraOptional;
    private string mPartialOrderCompletedMessage;
    private string mUnallocatedOrderTitle;
    private string mUnallocatedOrderBody;
    private string offlineToRootTitle;
    private string offlineToRootMessage;
    private string offlineToRootAccept;
    private ZenSearchBar orderSearchBar;
    private bool searchWidthSet;
    private bool searchWidthReset;
    /// <summary>
    /// Re-entry guard for the async selection handler: set when a tap is accepted and cleared only
    /// after the alert or navigation has finished, so taps during that await are ignored.
    /// </summary>
    private bool itemClicked = false;
    /// <summary>
    /// Shared across the app, but replaced with an empty list each time a PickingPage is
    /// constructed. An order counts as completed when any entry with its id has IsCompleted == 1.
    /// </summary>
    public static List<OrderProgress> percentComplete;
    public static List<OrderProgress> transferPercentComplete;
    /// <summary>
    /// Prompts the user only when the permission is not already granted; the returned status may
    /// still be denied after the prompt.
    /// </summary>
    public async Task<PermissionStatus> CameraPermissionAtRuntime()
    {
        PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.Camera>();
        if (status != PermissionStatus.Granted)
            status = await Permissions.RequestAsync<Permissions.Camera>();
        return status;
    }
    PermissionStatus camAccess;
    /// <summary>
    /// Static so its last value survives between page instances; OnSizeAllocated rewrites it on
    /// every layout pass.
    /// </summary>
    static public string ScreenMode = "PickListPortrait";
    private Order order;
    ActivityIndicator activityIndicator;

    // Constructor
    public PickingPage()
        {
            HideSoftInputOnTapped = true;
            SettingsToolBarMenu settingsMenu = new SettingsToolBarMenu();
            settingsMenu.AddSettingsToolBar(this);
            On<iOS>().SetUseSafeArea(true);
            percentComplete = new List<OrderProgress>();
            transferPercentComplete = new List<OrderProgress>();
            // Must run before the offline check, Title and the search bar are set up, because all
            // three read the strings this call fills in.
            InitLexicon();
            // Without internet the page asks to go back home, but construction still carries on
            // and builds the full layout.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                GenericPageRefresh.NavigateToHomePageFromCurrentPage(this, offlineToRootTitle, offlineToRootMessage, offlineToRootAccept, "");
            }
        searchWidthSet = false;
        searchWidthReset = false;
        Title = mTitle;
        activityIndicator = new ActivityIndicator
        {
            Color = ZenColor.SaveButtonBackground,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        CustomerOrderList = new PickDataListLoadable();

        // WeakReferenceMessenger holds the recipient weakly, so this registration does not keep
        // the page alive on its own.
        WeakReferenceMessenger.Default.Register <MessageHelper <SimpleMessage>> (this, (r, m) =>
        {
            if (m.Value.Message == "RefreshPickPage")
            {
                ReloadList();
            }
        });

        this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            this.CustomerOrderList.Table.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);

            CustomerOrderList.LoadDataList();

            CustomerOrderList.Table.ItemSelected += async (sender, e) =>
            {
                // Clearing SelectedItem inside the handler raises ItemSelected again with a null
                // item; that second call falls through to the else branch and does nothing more.
                if (CustomerOrderList.Table.SelectedItem != null && !itemClicked)
                {
                    itemClicked = true;
                List<PickCOPage> picksCO = Navigation.NavigationStack.OfType<PickCOPage>().ToList();
                List<PickTOPage> picksTO = Navigation.NavigationStack.OfType<PickTOPage>().ToList();
                // A pick page already on the navigation stack blocks opening another one; the tap
                // then only clears the selection.
                if (picksCO.Count <= 0 && picksTO.Count <= 0)
                {
                    activityIndicator.IsRunning = true;
                    // Stored in a field because the pick page constructors take it by ref.
                    order = (Order)e.SelectedItem;
                    CustomerOrderList.Table.SelectedItem = null;
                    // A positive CustomerOrderId selects the customer-order path; anything else is
                    // handled as a transfer order keyed by TransferOrderId.
                    if (order.CustomerOrderId > 0)
                    {
                        UserMini claimer = null;
                        // On an OfflineException the claimer comes from the offline store. Any
                        // other exception is reported and leaves claimer null, which later falls
                        // back to order.PickClaimerId.
                        try
                        {
                            claimer = await RestManager.GetPickClaimCustomerOrderByIdAsync(order.CustomerOrderId);
                        }
                        catch(OfflineException)
                        {
                            claimer = OfflineManager.GetClaimer(order);
                        }
                        catch (Exception ex)
                        {
                            App.ReportException(ex);
                        }

                        bool isCompleted = false;

                        foreach (OrderProgress op in percentComplete)
                        {
                            if (op.OrderId == order.CustomerOrderId)
                            {
                                if (op.IsCompleted == 1)
                                {
                                    isCompleted = true;
                                }
                            }
                        }

                        bool partialOrderCompleted = false;
                        // Starts empty so a failed non-offline fetch leaves Count at 0, which
                        // normally ends in the unallocated alert.
                        List < CustomerOrderItemAllocation > items = new List<CustomerOrderItemAllocation>();
                        try
                        {
                            items = await RestManager.GetCustomerOrderAllocationByIdAsync(order.CustomerOrderId);
                        }
                        catch (OfflineException)
                        {
                            items = OfflineManager.GetCustomerOrderItemsAllocationById(order.CustomerOrderId);
                        }
                        catch (Exception ex)
                        {
                            App.ReportException(ex);
                        }
                        // Only applies when partial orders are enabled (setting 1) and the order
                        // is partially allocated. For allocations 0 and 0 the filter finds 0
                        // non-zero rows, so the flag is set; for 0 and 3 it finds 1, so it isn't.
                        // An empty item list also sets it, so this alert wins over the unallocated
                        // one.
                        if (App.Settings.enablepartialorders == 1 && order.PartiallyAllocated)
                        {
                            if (items.FindAll(nonEmptyOrder => nonEmptyOrder.AllocatedQuantity != 0).Count == 0)
                            {
                                partialOrderCompleted = true;
                            }
                        }

                        // Checks run in this order: claimed by someone else, completed, partial
                        // with nothing allocated, no allocations, then navigate. A claimer with
                        // UserId 0 counts as unclaimed. If the claimer is 7 and the logged-in user
                        // is 7, no alert is shown and the page opens with the claim flag true.
                        if (claimer != null && claimer.UserId != 0 && claimer.UserId != App.LoggedInUser.userid)
                        {
                            await new ZenAlert("", mAlreadyClaimedMessageCO, mOk).DisplayZenAlert();
                        }
                        else if (isCompleted == true)
                        {
                            await new ZenAlert("", mAlreadyCompletedMessage, mOk).DisplayZenAlert();
                        }
                        else if (partialOrderCompleted == true)
                        {
                            await new ZenAlert("", mPartialOrderCompletedMessage, mOk).DisplayZenAlert();
                        }
                        else if (items.Count == 0)
                        {
                            await new ZenAlert(mUnallocatedOrderTitle, mUnallocatedOrderBody, mOk).DisplayZenAlert();
                        }
                        else if (claimer != null)
                        {
                            // The third argument tells the pick page whether the current user
                            // holds the claim, taken from the fetched claimer here or from the
                            // order's own PickClaimerId when none came back.
                            await Navigation.PushAsync(new PickCOPage(order.CustomerOrderId, order.OrderNumber, claimer.UserId == App.LoggedInUser.userid, ref order));
                        }
                        else
                            await Navigation.PushAsync(new PickCOPage(order.CustomerOrderId, order.OrderNumber, order.PickClaimerId == App.LoggedInUser.userid, ref order));
                        activityIndicator.IsRunning = false;
                    }
                    else
                    {
                        // Mirrors the customer-order path using the transfer-order REST and
                        // offline calls and transferPercentComplete. It keeps the same alert order
                        // and shows the same claimed message.
                        UserMini claimer = null;
                        try
                        {
                            claimer = await RestManager.GetPickClaimTransferOrderByIdAsync(order.TransferOrderId);
                        }
                        catch(OfflineException)
                        {
                            claimer = OfflineManager.GetClaimer(order);
                        }
                        catch (Exception ex)
                        {
                            App.ReportException(ex);
                        }

                        bool isCompleted = false;

                        foreach (OrderProgress op in transferPercentComplete)
                        {
                            if (op.OrderId == order.TransferOrderId)
                            {
                                if (op.IsCompleted == 1)
                                {
                                    isCompleted = true;
                                }
                            }
                        }
                        bool partialOrderCompleted = false;
                        List < TransferOrderItemAllocation > items = new List<TransferOrderItemAllocation>();
                        try
                        {
                            items = await RestManager.GetTransferOrderAllocationByIdAsync(order.TransferOrderId);
                        }
                        catch(OfflineException)
                        {
                            items = OfflineManager.GetTransferOrderItemsAllocationById(order.TransferOrderId);
                        }
                        catch (Exception ex)
                        {
                            App.ReportException(ex);
                        }
                        if (App.Settings.enablepartialorders == 1 && order.PartiallyAllocated)
                        {
                            if (items.FindAll(nonEmptyOrder => nonEmptyOrder.AllocatedQuantity != 0).Count == 0)
                            {
                                partialOrderCompleted = true;
                            }
                        }
                        if (claimer != null && claimer.UserId != 0 && claimer.UserId != App.LoggedInUser.userid)
                        {
                            await new ZenAlert("", mAlreadyClaimedMessageCO, mOk).DisplayZenAlert();
                        }
                        else if (isCompleted == true)
                        {
                            await new ZenAlert("", mAlreadyCompletedMessage, mOk).DisplayZenAlert();
                        }
                        else if (partialOrderCompleted == true)
                        {
                            await new ZenAlert("", mPartialOrderCompletedMessage, mOk).DisplayZenAlert();
                        }
                        else if (items.Count == 0)
                        {
                            await new ZenAlert(mUnallocatedOrderTitle, mUnallocatedOrderBody, mOk).DisplayZenAlert();
                        }
                        else if (claimer != null)
                        {
                            await Navigation.PushAsync(new PickTOPage(order.TransferOrderId, claimer.UserId == App.LoggedInUser.userid, ref order));

                        }
                        else
                            await Navigation.PushAsync(new PickTOPage(order.TransferOrderId, order.PickClaimerId == App.LoggedInUser.userid, ref order));
                    }
                    // Runs on both paths, after every alert or navigation, and re-enables taps.
                    activityIndicator.IsRunning=false;
                    itemClicked = false;
                    CustomerOrderList.Table.SelectedItem = null;
                }
                else
                    CustomerOrderList.Table.SelectedItem = null;
            }
        };

        // Instanciate the orderSearchBar and attach keyboard search functionality
        orderSearchBar = new ZenSearchBar(mSearchBy, true);
        orderSearchBar.HorizontalOptions = LayoutOptions.Fill;
        orderSearchBar.VerticalOptions = LayoutOptions.Start;
        // Fires on every keystroke, so the list filters as the user types.
        orderSearchBar.Entry.TextChanged += SearchOrders;

        // Construct layout
        var layout = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition{ Height = new GridLength(50) },
                new RowDefinition{ Height = new GridLength(1, GridUnitType.Star) },
            },
            RowSpacing = 10,
            Padding = 10
        };
        layout.Add(orderSearchBar, 0, 0);
        layout.Add(CustomerOrderList, 0, 1);
        // Spans both rows so the spinner sits centered over the whole page, on top of the list.
        layout.AddWithSpan(activityIndicator, 0, 0, 2);

        Content = layout;
    }

    public void ReloadList()
    {
        // Called by the messenger handler; fetching the data is left to the list control.
        CustomerOrderList.ReloadDataList();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Set here and cleared in OnAppearing.
        leftPage = true;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Check screen mode status, flag the search bar for reset if in landscape.
        if (ScreenMode == "PickListLandscape")
        {
            searchWidthReset = true;
        }

        if (!searchWidthSet)
        {
            searchWidthSet = true;
        }

        if (leftPage == true)
        {
            leftPage = false;
        }

    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Width equal to height counts as portrait.
        if (width > height)
        {
            // Landscape
            ScreenMode = "PickListLandscape";
        }
        else
        {
            // Portrait
            ScreenMode = "PickListPortrait";
        }

        if (searchWidthReset == true)
        {
            searchWidthReset = false;
        }

        // Sends the mode string as the message name with this page as sender, on every size pass
        // even when the mode hasn't changed.
        MessagingCenter.Send(this, ScreenMode);
    }

    // Initialize the current lexicon
    private void InitLexicon()
    {
        // The order concept's name from the lexicon is inserted into the resource string, so the
        // wording follows the configured terms.
        mTitle = string.Format(ZenStrings.Picking, Lexicon.GetConcept("CUSTOMERORDER", false));
        mSearchBy = string.Format(Lexicon.GetField("CUSTOMERORDER", "COFORDERNO"), Lexicon.GetConcept("CUSTOMERS"));
        mOk = ZenStrings.Ok;
        mAlreadyClaimedMessageCO = string.Format(ZenStrings.AlreadyClaimedMessageCO, Lexicon.GetConcept("CUSTOMERORDER"));
        mAlreadyCompletedMessage = string.Format(ZenStrings.AlreadyCompletedMessage, Lexicon.GetConcept("CUSTOMERORDER"));
        mPartialOrderCompletedMessage = ZenStrings.PartialOrderCompletedMessage;
        mFailedToScan = ZenStrings.FailedToScan;
        mPermissionDenied = ZenStrings.PermissionDenied;
        mCameraOptional = ZenStrings.CameraOptional;
        mUnallocatedOrderTitle = ZenStrings.OrderUnallocatedTitle;
        mUnallocatedOrderBody = ZenStrings.OrderUnallocatedBody;
        offlineToRootTitle = ZenStrings.OfflineCurrentPageToRootHeader;
        offlineToRootMessage = ZenStrings.OfflineCurrentPageToRootBody;
        offlineToRootAccept = ZenStrings.Ok;
    }

    private void SearchOrders(object sender, EventArgs args)
    {
        ZenSearchEntry searchEntry = (ZenSearchEntry)sender;

        // Empty or whitespace-only text clears the filter instead of searching for blanks.
        if (string.IsNullOrWhiteSpace(searchEntry.Text))
        {
            CustomerOrderList.ClearSearch();
        }
        else
        {
            CustomerOrderList.SearchOrders(searchEntry.Text);
        }
    }
}
