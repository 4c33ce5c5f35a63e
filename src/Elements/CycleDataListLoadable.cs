/*
 * Shows the cycle counts the current user may work on, as a three-column list of number, start
 * date and locations. LoadDataListAsync fetches counts from the server, or from the local store
 * when offline. It then drops counts claimed by another user or fully counted, builds each count's
 * location text, numbers the rows and binds the list. _CycleCounts holds that loaded list; the
 * search methods bind a filtered copy and ClearSearch binds the full list again, with _Modified
 * recording that a filtered list is showing. The two offline methods reconcile the local store's
 * claimed counts with _CycleCounts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Core.Data;
using Core.Lang;
using Core.Rest;

namespace Core.Elements {
    public class CycleDataListLoadable : DataListLoadable<CycleCount> {

        /// <summary>
        /// Counts left after loading and filtering; the search methods read it and
        /// PopulateWithOfflineCycleCounts adds to it. It is null until the first load or offline
        /// call.
        /// </summary>
        private List<CycleCount> _CycleCounts;
        /// <summary>
        /// Last term applied by SearchCycleCounts; a repeat of it is ignored until ClearSearch
        /// resets this to an empty string.
        /// </summary>
        private string _PreviousSearch;
        /// <summary>
        /// True while the table is bound to a search result instead of _CycleCounts.
        /// </summary>
        private bool _Modified;

        public CycleDataListLoadable() : base(ListViewCachingStrategy.RecycleElement, true) {

            // Star widths 1:2:3 give the number, date and location columns a sixth, a third and a
            // half of the header width.
            _Header.ColumnDefinitions = new ColumnDefinitionCollection {

                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) }
            };

            _Header.HeightRequest = 50;
            DataListCellLabel headerOne = new DataListCellLabel();
            headerOne.SetAppThemeColor(Label.TextColorProperty, ZenColor.ListHeaderText, ZenColor.ListHeaderTextDark);
            headerOne.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListHeaderBackground, ZenColor.ListHeaderBackgroundDark);

            DataListCellLabel headerTwo = new DataListCellLabel();
            headerTwo.SetAppThemeColor(Label.TextColorProperty, ZenColor.ListHeaderText, ZenColor.ListHeaderTextDark);
            headerTwo.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListHeaderBackground, ZenColor.ListHeaderBackgroundDark);

            DataListCellLabel headerThree = new DataListCellLabel();
            headerThree.SetAppThemeColor(Label.TextColorProperty, ZenColor.ListHeaderText, ZenColor.ListHeaderTextDark);
            headerThree.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListHeaderBackground, ZenColor.ListHeaderBackgroundDark);

            headerOne.Text = Lexicon.GetField("CYCLECOUNT", "CCFNUMBER", true);
            headerTwo.Text = Lexicon.GetField("CYCLECOUNT", "CCFDATESTARTED");
            headerThree.Text = Lexicon.GetConcept("LOCATION", false);

            // Only the first header label is wrapped, so it alone gets the 10-unit left padding;
            // the wrapper is painted the header colour so the padded strip matches.
            ContentView cintainerContentView = new ContentView();
            cintainerContentView.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListHeaderBackground, ZenColor.ListHeaderBackgroundDark);
            cintainerContentView.Content = headerOne;
            cintainerContentView.Padding = new Thickness(10, 0, 0, 0);

            _Header.Add(cintainerContentView, 0, 0);
            _Header.Add(headerTwo, 1, 0);
            _Header.Add(headerThree, 2, 0);

            // Landscape shows the date column again at its 2-star width.
            MessagingCenter.Subscribe<CycleCountPage>(this, "CycleListLandscape", (sender) => {

                headerTwo.IsVisible = true;
                _Header.ColumnDefinitions[1].Width = new GridLength(2, GridUnitType.Star);

            });

            // Portrait hides the date column by collapsing it to zero width and also sets the
            // header height to 20 units.
            MessagingCenter.Subscribe<CycleCountPage>(this, "CycleListPortrait", (sender) => {

                headerTwo.IsVisible = false;
                _Header.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Star);
                _Header.HeightRequest = 20;

            });

            // Set the ItemTemplate property of the table
            _Table.ItemTemplate = new DataTemplate(typeof(CycleCountDataListCell));

            _Table.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.ListCellBackgroundEvenDark);

            this.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            RowDefinitions[0].Height = 50;
        }

        public async override Task LoadDataListAsync() {

            // The whole load is posted to the main thread as an async lambda, so the returned task
            // completes before loading finishes; completion is signalled by the
            // SetCycleCountContent message sent at the end.
            MainThread.BeginInvokeOnMainThread(async () => {

                _Table.BeginRefresh();
                // Binding null and then an empty list clears the rows shown while the load runs.
                _Table.ItemsSource = null;
                _Table.ItemsSource = new List<CycleCount>();

                try {

                    if (_CycleCounts != null) {

                        // The old list is emptied in place; if the fetch below fails with anything
                        // other than OfflineException, _CycleCounts stays this emptied list and
                        // the later steps run on it.
                        _CycleCounts.Clear();
                    }

                    _AsyncAction = RestManager.GetCycleCountsAsync(false, false);

                    try {

                        // On a first load with a failure other than OfflineException, _CycleCounts
                        // is still null, so the filtering below throws into the outer catch and
                        // the empty list stays bound.
                        _CycleCounts = await (_AsyncAction);
                    }
                    catch (OfflineException) {

                        // Get cycle counts from local datastore
                        _CycleCounts = OfflineManager.GetCycleCounts();
                    }
                    catch (Exception) {

                    }

                    // Add all cycle counts to the DB
                    try {

                        // The code after this resumes on the main thread, where searches read
                        // _CycleCounts.
                        await OfflineManager.SaveCycleCountsOffline().ConfigureAwait(true);
                    }
                    catch (Exception) {

                    }


                    // Remove all cycle counts that are claimed and claimed by a different user
                    _CycleCounts.RemoveAll(cyclecount => cyclecount.Claimer.UserId != App.LoggedInUser.userid && cyclecount.Claimer.UserId != 0);
                    // Remove all completed cycle counts
                    _CycleCounts.RemoveAll(cyclecount => (cyclecount.LocationCount <= cyclecount.CompletedLocationCount));


                    // Each remaining count gets its locations from the local store by server id
                    // and offline id, joined into one string: names A, B and C give "A, B, C", and
                    // a count with no locations gets an empty string.
                    _CycleCounts.ForEach(cyclecount => {

                        cyclecount.LocationListString = "";

                        List<CycleCountLocation> cclocations = OfflineManager.GetCycleCountLocationsById(cyclecount.CycleCountId, cyclecount.OfflineCycleCountId);

                        // i marks the first name, which is written without a leading separator.
                        int i = 0;

                        foreach (CycleCountLocation ccl in cclocations) {

                            if (i == 0) {

                                cyclecount.LocationListString += ccl.Location.Name;
                            }
                            else {

                                cyclecount.LocationListString = cyclecount.LocationListString + ", " + ccl.Location.Name;
                            }

                            i++;
                        }
                    });

                    // Rows are numbered by their position in the filtered list, from 0; the search
                    // methods renumber whichever list they bind.
                    for (int i = 0; i < _CycleCounts.Count; i++) {
                        _CycleCounts[i].ColorIndex = i;
                    }

                    MainThread.BeginInvokeOnMainThread(() => {

                        _Table.ItemsSource = _CycleCounts;
                    });

                }
                catch (Exception) {

                }

                // This runs after the catch, so the refresh ends whether the load succeeded or
                // not.
                MainThread.BeginInvokeOnMainThread(() => {
                    _Table.EndRefresh();
                });

                // Sent after every load attempt, failed ones included.
                MessagingCenter.Send(this, "SetCycleCountContent");
            });
        }

        /// <summary>
        /// Deletes from the local store each offline claimed count with no match in _CycleCounts. A
        /// count matches by CycleCountId, or by OfflineCycleCountId when the entry in _CycleCounts
        /// has CycleCountId 0. Example: an offline count with CycleCountId 7 is kept only if
        /// _CycleCounts holds a count with id 7. When _CycleCounts is empty, every offline count is
        /// deleted.
        /// </summary>
        public void RefreshWithOfflineCycleCounts() {

            if (_CycleCounts == null) {

                _CycleCounts = new List<CycleCount>();
            }

            List<CycleCount> tempCycleCounts = CycleCountLocationCountDataAccess.GetOfflineCycleCounts(false);

            foreach (CycleCount tempCC in tempCycleCounts) {
   
                bool update = false;

                int i = 0;

                foreach (CycleCount ccTwo in _CycleCounts) {

                    if ((ccTwo.CycleCountId != 0 && ccTwo.CycleCountId == tempCC.CycleCountId) || (ccTwo.CycleCountId == 0 && ccTwo.OfflineCycleCountId == tempCC.OfflineCycleCountId)) {

                        update = true;
                    }

                    i++;
                }

                if (update == false) {

                    CycleCountLocationCountDataAccess.DeleteClaimedCycleCountOfflineById(tempCC.CycleCountId, tempCC.OfflineCycleCountId);
                }
            }
        }

        /// <summary>
        /// Merges the local store's offline counts into _CycleCounts. A count with the same nonzero
        /// CycleCountId takes the offline claimer and Claimed flag; any other offline count is
        /// appended, including every one whose CycleCountId is 0. The table is not rebound here.
        /// </summary>
        public void PopulateWithOfflineCycleCounts() {

            if (_CycleCounts == null) {

                _CycleCounts = new List<CycleCount>();
            }

            List<CycleCount> tempCycleCounts = CycleCountLocationCountDataAccess.GetOfflineCycleCounts(false);

            foreach (CycleCount tempCC in tempCycleCounts) {

                bool add = false;

                int i = 0;

                foreach (CycleCount ccTwo in _CycleCounts) {

                    // Only server ids are matched here, while RefreshWithOfflineCycleCounts also
                    // matches offline ids.
                    if (ccTwo.CycleCountId != 0 && ccTwo.CycleCountId == tempCC.CycleCountId) {

                        _CycleCounts[i].Claimer.UserId = tempCC.Claimer.UserId;
                        _CycleCounts[i].Claimer.UserName = tempCC.Claimer.UserName;
                        _CycleCounts[i].Claimed = tempCC.Claimed;
                        add = true;
                    }

                    i++;
                }

                if (add == false) {

                    _CycleCounts.Add(tempCC);
                }
            }
        }

        /// <summary>
        /// Filters by the decimal text of CycleCountId containing the term, so "12" matches 12, 112
        /// and 1203. An empty term, or the same term as last time, does nothing.
        /// </summary>
        public void SearchCycleCounts(string searchTerm) {

            if (searchTerm != "" && searchTerm != _PreviousSearch) {

                _PreviousSearch = searchTerm;
                if (_CycleCounts != null) {

                    // FindAll returns the same CycleCount objects, so the renumbering below also
                    // changes ColorIndex on the entries in _CycleCounts; ClearSearch numbers them
                    // again.
                    List<CycleCount> sortedCycleCounts = _CycleCounts.FindAll(orders => orders.CycleCountId.ToString().Contains(searchTerm));

                    // If every count matches and no earlier search narrowed the list, the full list
                    // stays bound and _Modified is left unchanged.
                    if (sortedCycleCounts.Count != _CycleCounts.Count || _Modified) {

                        for (int i = 0; i < sortedCycleCounts.Count; i++) {
                            sortedCycleCounts[i].ColorIndex = i;
                        }

                        _Table.ItemsSource = sortedCycleCounts;
                        _Modified = true;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing unless a search result is bound. Otherwise it renumbers and rebinds the
        /// full list and forgets the last term, so that term can be searched again.
        /// </summary>
        public void ClearSearch() {

            if (_Modified) {

                if (_CycleCounts != null) {

                    for (int i = 0; i < _CycleCounts.Count; i++) {
                        _CycleCounts[i].ColorIndex = i;
                    }
                }

                _Table.ItemsSource = _CycleCounts;

                _Modified = false;
                _PreviousSearch = "";
            }
        }
    }
}
