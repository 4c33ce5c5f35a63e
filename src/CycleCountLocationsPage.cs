/*
 * Lists the locations of a cycle count that are not yet counted, loading them from the server or
 * the offline store, and closes the page once none remain. LoadLocations runs on each appearance
 * and whenever a detail page signals a change. The loading and loadAgain flags merge overlapping
 * calls into one running loop. Tapping a location pushes its detail page, and the Unclaim item
 * releases the claim through CycleCountPage.Claim before leaving the page.
 */
using Core.Elements;
using Core.Lang;
using Core.Rest;
using Core.Views;
using Core.ZenLocalization;

namespace Core
{
    /// <summary>
    /// The locations of one claimed cycle count still to be counted; a tap opens the location's
    /// count. The toolbar releases the claim. With no location left, the page closes.
    /// </summary>
    public class CycleCountLocationsPage : ContentPage
    {
        CycleCount cycleCount;
        ListView locationList;
        bool itemClicked;
        bool loading, loadAgain;

        public CycleCountLocationsPage(CycleCount cycleCount)
        {
            this.cycleCount = cycleCount;
            // A count without a server id, such as one created offline, is titled by its start
            // date in month/day/year form instead of its number.
            Title = Lexicon.GetConcept("CYCLECOUNT") + " " + (cycleCount.CycleCountId > 0 ? cycleCount.CycleCountId.ToString() : cycleCount.DateStarted.ToString("MM/dd/yyyy"));
            new SettingsToolBarMenu().AddSettingsToolBar(this);
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            ToolbarItems.Add(new ToolbarItem
            {
                Text = ZenStrings.Unclaim,
                Command = new Command(async () =>
                {
                    // A user id of 0 releases the count; Claim returns false after showing its own
                    // error alert, and the page then stays open.
                    if (await CycleCountPage.Claim(cycleCount, 0))
                    {
                        await Navigation.PopAsync();
                    }
                }),
            });

            locationList = new ListView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    var name = new DataListCellLabel { Padding = new Thickness(10, 0) };
                    name.SetBinding(Label.TextProperty, "Location.Name");
                    return new ViewCell { View = name };
                })
            };
            locationList.ItemSelected += async (sender, e) =>
            {
                // Clearing SelectedItem below raises ItemSelected again with null, which this
                // check ignores; itemClicked stops a second tap from pushing another page while
                // the first push is still pending.
                if (e.SelectedItem is not CycleCountLocation location || itemClicked)
                {
                    return;
                }
                itemClicked = true;
                locationList.SelectedItem = null;
                await Navigation.PushAsync(new CycleCountDetailPage(location));
                itemClicked = false;
            };

            // The detail page sends updateLocationList after a location is removed (pages closed
            // earlier may still be subscribed).
            MessagingCenter.Subscribe<CycleCountDetailPage>(this, "updateLocationList", sender =>
            {
                if (Navigation.NavigationStack.Contains(this))
                {
                    LoadLocations();
                }
            });

            Content = new Grid { Padding = 10, Children = { locationList } };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Runs on every appearance, so returning from a detail page shows the current
            // locations.
            LoadLocations();
        }

        /// <summary>
        /// From the server (which also refreshes the offline copies), else from the offline store.
        /// One load at a time, so two loads do not both store a location offline.
        /// </summary>
        async void LoadLocations()
        {
            // A call that arrives mid-load only marks loadAgain and returns; the loop below then
            // fetches once more, so the newest state is read without two fetches running together.
            if (loading)
            {
                loadAgain = true;
                return;
            }
            loading = true;
            List<CycleCountLocation> locations;
            do
            {
                loadAgain = false;
                try
                {
                    // Without a server id the count exists only offline, so the offline store is
                    // read directly using OfflineCycleCountId.
                    if (cycleCount.CycleCountId == 0)
                    {
                        throw new OfflineException();
                    }
                    locations = await RestManager.GetCycleCountLocationsByIdAsync(cycleCount.CycleCountId);
                }
                catch (OfflineException)
                {
                    locations = OfflineManager.GetCycleCountLocationsById(cycleCount.CycleCountId, cycleCount.OfflineCycleCountId);
                }
                catch (Exception ex)
                {
                    // Any other error is reported and gives an empty list, which then closes the
                    // page below when it is on top.
                    App.ReportException(ex);
                    locations = new List<CycleCountLocation>();
                }
            }
            while (loadAgain);
            loading = false;

            // Counted locations are dropped, so the list and the close check see only the
            // locations that remain.
            locations.RemoveAll(l => l.Completed);
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                locationList.ItemsSource = locations;
                // Pops only when this page is the top one, so a load finishing behind a pushed
                // detail page never pops that page.
                if (locations.Count == 0 && Navigation.NavigationStack.LastOrDefault() == this)
                {
                    await Navigation.PopAsync();
                }
            });
        }
    }
}
