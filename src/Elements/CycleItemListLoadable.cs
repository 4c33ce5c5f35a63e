/*
 * Lists the items of one cycle-count location, merging lines that share item, lot, serial and
 * expiry into one row. The constructor copies the location's items into the static allItems and
 * fills the static groupedItems through GroupItems. AddItem later adds rows or counts into
 * existing ones, and RefreshList binds GroupedItems to the table. Both collections are static, so
 * each new instance replaces the lists seen through any earlier one.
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
using System.ComponentModel;
using System.Linq;
using ItemMaster = Core.Rest.ItemMaster;

namespace Core.Elements {
    public class CycleItemListLoadable : DataListLoadable<ItemMaster>, INotifyPropertyChanged {

        private ZenObservableCollection<ItemMaster> _Items;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Shared by every instance and replaced by each constructor call.
        /// </summary>
        public static ZenObservableCollection<ItemMaster> allItems;
        public static ZenObservableCollection<ItemMaster> groupedItems;

        /// <summary>
        /// Setting this property raises PropertyChanged; the constructor assigns the field
        /// directly, so no notification is raised there.
        /// </summary>
        public ZenObservableCollection<ItemMaster> GroupedItems {
            get => groupedItems;

            set {
                groupedItems = value;
                OnPropertyChanged(nameof(GroupedItems));
            }
        }

        public CycleItemListLoadable(CycleCountLocation cycleCountLocation) : base(ListViewCachingStrategy.RecycleElement, false) {
            _Table.RowHeight = 150;
            _Table.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            _Table.SetAppThemeColor(ListView.SeparatorColorProperty, ZenColor.PageBackgroundDark, ZenColor.ListSeperatorDark);

            // Set the ItemTemplate property of the table
            _Table.ItemTemplate = new DataTemplate(typeof(CycleCountItemListCell));

            allItems = new ZenObservableCollection<ItemMaster>();
            allItems.AddRange(cycleCountLocation.Items);
            allItems.ToList();

            groupedItems = new ZenObservableCollection<ItemMaster>();
            GroupItems();
        }

        private void GroupItems() {

            // Make sure list is emptied first
            GroupedItems.Clear();

            List<ItemMaster> mergeList = allItems.ToList();

            // Each key is handled at its first occurrence in allItems. mergeList keeps only
            // unhandled lines, so a later line whose key is already merged finds an empty group
            // and adds nothing.
            foreach (ItemMaster im in allItems) {

                List<ItemMaster> groupedList = mergeList.FindAll(iMaster => {

                    if(iMaster.IMasterId == im.IMasterId && iMaster.LotNumber == im.LotNumber && iMaster.Serial == im.Serial && iMaster.ExpirationDate == im.ExpirationDate) {

                        return true;
                    }

                    return false;
                });

                ItemMaster groupedImaster = null;

                foreach (ItemMaster currIm in groupedList) {

                    if(groupedImaster == null) {

                        // The first row of a group is reused as the merged row, so its totals are
                        // changed on the original object in allItems; GroupItems runs once, and
                        // AddItem counts later lines into their row.
                        groupedImaster = currIm;
                    }
                    else {

                        groupedImaster.Expected += currIm.Expected;
                        if(!string.IsNullOrEmpty(groupedImaster.Serial)) {

                            // For serialized lines, Found and Damaged stop growing once they equal
                            // exactly 1, so a serial counted on two lines stays 1; unserialized
                            // lines simply add, so 2 and 3 give 5.
                            groupedImaster.Found += (groupedImaster.Found != 1) ? currIm.Found : 0;
                            groupedImaster.Damaged += (groupedImaster.Damaged != 1) ? currIm.Damaged : 0;
                        }
                        else {

                            groupedImaster.Found += currIm.Found;
                            groupedImaster.Damaged += currIm.Damaged;
                        }
                    }
                }

                if(groupedImaster != null) {

                    GroupedItems.Add(groupedImaster);
                }

                mergeList.RemoveAll(iMaster => {

                    // The same match as the grouping, so a row summed into a group is listed once.
                    if (iMaster.IMasterId == im.IMasterId && iMaster.LotNumber == im.LotNumber && iMaster.Serial == im.Serial && iMaster.ExpirationDate == im.ExpirationDate) {

                        return true;
                    }

                    return false;
                });
            }

            RefreshList();
        }

        /// <summary>
        /// Adds a counted unexpected line. One with the item, lot, serial and expiry of a listed
        /// line is counted into that line instead (a serial at most once), so the totals of the
        /// other lines are not summed again.
        /// </summary>
        public void AddItem(ItemMaster item) {

            // Lot and serial treat null and empty as equal here, while GroupItems compares them as
            // given.
            ItemMaster line = GroupedItems.Find(im => im.IMasterId == item.IMasterId && (im.LotNumber ?? "") == (item.LotNumber ?? "") && (im.Serial ?? "") == (item.Serial ?? "") && im.ExpirationDate == item.ExpirationDate);
            if (line == null) {

                // An unmatched line is kept in allItems as well as shown as its own row.
                allItems.Add(item);
                GroupedItems.Add(item);
            }
            else {

                bool serial = !string.IsNullOrEmpty(line.Serial);
                line.Found += (!serial || line.Found != 1) ? item.Found : 0;
                line.Damaged += (!serial || line.Damaged != 1) ? item.Damaged : 0;
                // FoundString is rewritten from the new total.
                line.FoundString = line.Found.ToString();
                line.AccountedForInCycleCount = true;
            }

            RefreshList();
        }

        /// <summary>
        /// Rebinds GroupedItems on the main thread, ends any refresh and removes the header, so
        /// this list is shown without one.
        /// </summary>
        public void RefreshList() {

            MainThread.BeginInvokeOnMainThread(() => {

                _Table.ItemsSource = GroupedItems;
                _Table.EndRefresh();

                Children.Remove(_Header);
            });
        }

        /// <summary>
        /// Binds an empty list, awaits _AsyncAction and numbers the results from 0 before binding
        /// them. If the await throws, including when _AsyncAction is null, the empty list stays and
        /// the refresh still ends.
        /// </summary>
        public async override Task LoadDataListAsync() {

            _Table.ItemsSource = new ObservableList<ItemMaster>();

            try {

                _Items = new ZenObservableCollection<ItemMaster>();
                _Items.AddRange(await (_AsyncAction));

                for (int i = 0; i < _Items.Count; i++) {
                    _Items[i].ColorIndex = i;
                }

                MainThread.BeginInvokeOnMainThread(() => {

                    _Table.ItemsSource = _Items;
                });

            }
            catch(Exception) {

            }

            MainThread.BeginInvokeOnMainThread(() => { 
                _Table.EndRefresh();
            });
        }
    }
}
