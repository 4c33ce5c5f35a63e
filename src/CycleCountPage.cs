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
    /// Open cycle counts of the warehouse: search by number, create a count (toolbar), and a tap
    /// claims the count for the user and opens its locations.
    /// </summary>
    public class CycleCountPage : ContentPage
    {
        public static CycleDataListLoadable CycleCountList { get; set; }

        CycleDataListLoadable list;
        ZenSearchBar searchBar;
        ActivityIndicator activityIndicator;
        bool itemClicked;
        bool leftPage;

        public CycleCountPage()
        {
            HideSoftInputOnTapped = true;
            Title = Lexicon.GetConcept("CYCLECOUNT", false);
            new SettingsToolBarMenu().AddSettingsToolBar(this);
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            activityIndicator = new ActivityIndicator
            {
                Color = ZenColor.SaveButtonBackground,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };

            CycleCountList = list = new CycleDataListLoadable();

            // The detail page sends CycleDataListReload after a location is completed or removed;
            // while the page is hidden the list loads when it appears again, so that its offline
            // copies are not written while the locations page writes them.
            WeakReferenceMessenger.Default.Register<MessageHelper<SimpleMessage>>(this, (r, m) =>
            {
                if (m.Value.Message == "CycleDataListReload" && !leftPage)
                {
                    list.ReloadDataList();
                }
            });

            // Sent when a load has ended (maybe off the UI thread, before the rows are bound): the
            // search typed meanwhile applies to the new rows.
            MessagingCenter.Subscribe<CycleDataListLoadable>(this, "SetCycleCountContent", sender => MainThread.BeginInvokeOnMainThread(() =>
            {
                activityIndicator.IsRunning = false;
                list.ClearSearch();
                SearchCycleCounts(searchBar, EventArgs.Empty);
            }), list);

            list.Table.ItemSelected += async (sender, e) =>
            {
                if (e.SelectedItem is not CycleCount cycleCount || itemClicked)
                {
                    return;
                }
                itemClicked = true;
                list.Table.SelectedItem = null;
                if (await Claim(cycleCount, App.LoggedInUser.userid))
                {
                    await Navigation.PushAsync(new CycleCountLocationsPage(cycleCount));
                }
                itemClicked = false;
            };

            ToolbarItems.Add(new ToolbarItem
            {
                Text = string.Format(ZenStrings.NewCycleCount, Lexicon.GetConcept("CYCLECOUNT")),
                Command = new Command(async () =>
                {
                    // Locations already in an open count are shown but cannot be added again.
                    var counted = OfflineManager.GetAllCycleCountLocations().Select(l => l.Location.Id).ToList();
                    var locations = LocationDataAccess.GetLocationsForWarehouse(App.LoggedInUser.whid);
                    locations.ForEach(l => l.AlreadyInCycleCount = counted.Contains(l.ilid));
                    await Navigation.PushModalAsync(new CreateNewCycleCountPage(locations));
                }),
            });

            searchBar = new ZenSearchBar(Lexicon.GetField("CYCLECOUNT", "CCFNUMBER"), true);
            searchBar.Entry.TextChanged += SearchCycleCounts;

            var layout = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(50) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                },
                RowSpacing = 10,
                Padding = 10
            };
            layout.Add(searchBar, 0, 0);
            layout.Add(list, 0, 1);
            layout.AddWithSpan(activityIndicator, 0, 0, 2);
            Content = layout;

            activityIndicator.IsRunning = true;
            list.LoadDataList();
        }

        /// <summary>
        /// Claims the count for userId, or releases it with 0: on the server, else in the offline
        /// store (replayed on reconnect). A count made offline is claimed offline only.
        /// </summary>
        public static async Task<bool> Claim(CycleCount cycleCount, int userId)
        {
            try
            {
                if (cycleCount.CycleCountId == 0)
                {
                    throw new OfflineException();
                }
                cycleCount.Claimer = userId > 0 ? await RestManager.ClaimCycleCountAsync(cycleCount.CycleCountId) : await RestManager.UnClaimCycleCountAsync(cycleCount.CycleCountId);
            }
            catch (OfflineException)
            {
                cycleCount.Claimer = OfflineManager.UpdateCycleCountClaim(cycleCount.CycleCountId, userId, cycleCount.OfflineCycleCountId);
            }
            catch (Exception ex)
            {
                App.ReportException(ex);
                await new ZenAlert(ZenStrings.Error, (ex as ApiException)?.Message ?? ZenStrings.ConnectionError, ZenStrings.Ok, "", true).DisplayZenAlert();
                return false;
            }
            return true;
        }

        void SearchCycleCounts(object sender, EventArgs args)
        {
            if (string.IsNullOrWhiteSpace(searchBar.Entry.Text))
            {
                list.ClearSearch();
            }
            else
            {
                list.SearchCycleCounts(searchBar.Entry.Text.Trim());
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            leftPage = true;
        }

        /// <summary>Back from a new count or a count's locations, the list loads again.</summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (leftPage)
            {
                leftPage = false;
                activityIndicator.IsRunning = true;
                list.ReloadDataList();
            }
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            MessagingCenter.Send(this, width > height ? "CycleListLandscape" : "CycleListPortrait");
        }
    }
}
