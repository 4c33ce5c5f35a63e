/*
 * Refreshes the page shown on top of the main navigation stack. Depending on the page's type and
 * on whether internet access is available, it either reloads that page's data or shows an alert
 * and sends the user back to the root page. NavigateToHomePageFromCurrentPage shows the alert
 * first, then pops modal pages until popping throws, then pops to root. RefreshPage runs all its
 * checks in order on the main thread. Each check has its own try block that swallows exceptions,
 * so one failing check does not stop the later ones.
 */
using CommunityToolkit.Mvvm.Messaging;
using Core.Data;
using Core.Helpers;
using Core.Rest;
using Core.Views;
using Core.ZenLocalization;
using Microsoft.Maui.Networking;

namespace Core.Classes;

public static class GenericPageRefresh
{
    /// <summary>
    /// This is async void, so callers cannot await it. Their try blocks only catch exceptions
    /// thrown before its first await, and their later checks go on while the alert is still open.
    /// </summary>
    public static async void NavigateToHomePageFromCurrentPage(Page currentPage, string alertTitle, string alertMessage, string alertAccept, string alertCancel = "")
    {
        // A null or empty alertCancel gives a one-button alert. Otherwise a two-button alert is
        // shown, and the button chosen is not used.
        if (string.IsNullOrEmpty(alertCancel))
        {
            await currentPage.DisplayAlert(alertTitle, alertMessage, alertAccept);
        }
        else
        {
            await currentPage.DisplayAlert(alertTitle, alertMessage, alertAccept, alertCancel);
        }

        bool modalsOpen = true;

        // Each pass pops one modal page. The only way out of the loop is the catch below.
        while (modalsOpen)
        {
            try
            {
                await App.Current.MainPage.Navigation.PopModalAsync();
            }
            catch (Exception e) //Modals are all closed and an error is returned
            {
                modalsOpen = false;
            }
        }

        // This runs only after the modal pages are gone, so the pop to root acts on the main
        // navigation stack.
        await Application.Current.MainPage.Navigation.PopToRootAsync();
    }

    public static void RefreshPage()
    {
        // Last() throws InvalidOperationException on an empty stack, and this line is outside
        // every try block.
        Page page = Application.Current.MainPage.Navigation.NavigationStack.Last(); //The current displayed page

        var offlineToRootTitle = ZenStrings.OfflineCurrentPageToRootHeader;
        var offlineToRootMessage = ZenStrings.OfflineCurrentPageToRootBody;
        var offlineToRootAccept = ZenStrings.Ok;

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                // The type test needs an exact match, so subclasses of these pages do not match.
                // When offline, the user is sent home; when online, the shared list is reloaded
                // through the static InventoryList.InventoryListView.
                if (page != null && (typeof(InventoryList) == page.GetType() || typeof(InventoryLocationPage) == page.GetType() || typeof(StockAdjustPage) == page.GetType()))
                {
                    if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                    {
                        NavigateToHomePageFromCurrentPage(page, offlineToRootTitle, offlineToRootMessage, offlineToRootAccept);
                    }
                    else
                    {
                        InventoryList.InventoryListView.ReloadDataList();
                    }
                }
            }
            catch (Exception)
            {
            };

            try
            {
                // This runs whatever page is shown, with no connectivity check.
                CycleCountPage.CycleCountList.LoadDataList();
            }
            catch (Exception)
            {
            };

            try
            {
                // For MoveInventoryPage only the offline case does anything; online, nothing is
                // reloaded.
                if (page != null && typeof(MoveInventoryPage) == page.GetType())
                {
                    if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                    {
                        NavigateToHomePageFromCurrentPage(page, offlineToRootTitle, offlineToRootMessage, offlineToRootAccept);
                    }
                }
            }
            catch (Exception)
            {
            }
            ;

            try
            {
                if (page != null && typeof(PickingPage) == page.GetType())
                {
                    PickingPage pickingPage = (PickingPage)page;

                    if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                    {
                        NavigateToHomePageFromCurrentPage(page, offlineToRootTitle, offlineToRootMessage, offlineToRootAccept);
                    }
                    else
                    {
                        pickingPage.ReloadList();
                    }
                }
            }
            catch (Exception)
            {
            };

            try
            {
                // Unlike the other checks, this one scans the whole navigation stack. A pick page
                // anywhere below the current page therefore triggers the offline return home.
                List<PickCOPage> PickCOPageView = Microsoft.Maui.Controls.Application.Current.MainPage.Navigation.NavigationStack.OfType<PickCOPage>().ToList();
                List<PickTOPage> PickTOPageView = Microsoft.Maui.Controls.Application.Current.MainPage.Navigation.NavigationStack.OfType<PickTOPage>().ToList();

                if (PickCOPageView.Count > 0 || PickTOPageView.Count > 0)
                {
                    if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                    {
                        NavigateToHomePageFromCurrentPage(page, offlineToRootTitle, offlineToRootMessage, offlineToRootAccept);
                    }
                }
            }
            catch (Exception) { };

            try
            {
                if (page != null && typeof(ReceivePage) == page.GetType())
                {
                    // The receive page is refreshed indirectly, by a message sent through the
                    // default WeakReferenceMessenger, with no connectivity check.
                    WeakReferenceMessenger.Default.Send(new MessageHelper<SimpleMessage>(new SimpleMessage("RefreshReceivePage")));
                }
            }
            catch (Exception)
            {
            };

            try
            {
                // Reloads the list without checking connectivity.
                if (page != null && typeof(TransferOrderRequestPage) == page.GetType())
                {
                    ((TransferOrderRequestPage)page).ReloadList();
                }
            }
            catch (Exception)
            {
            };


        });

    }
}
