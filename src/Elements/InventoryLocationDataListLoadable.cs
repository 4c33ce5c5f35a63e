/*
 * Shows, for one item master, the quantity held at each inventory location, in a two-column list
 * under a location and quantity header. The constructor asks the base class for a header and
 * RetainElement caching, so the header sits in grid row 0 above the table. LoadDataListAsync
 * fetches the locations again, falling back to the offline copy. It then numbers each row's
 * ColorIndex and hands the list to the table on the main thread.
 */
using System;
using System.Collections.Generic;

using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Core.Rest;
using Core.ZenLocalization;
using System.Threading.Tasks;
using Core.Lang;
using Core.Views;

namespace Core.Elements
{
    public class InventoryLocationDataListLoadable : DataListLoadable<InventoryItemLocation>
    {
        public List<InventoryItemLocation> _InventoryItems;

        private bool _Modified = false;
        private int IMasterId;

        /// <summary>
        /// The request started here fills _AsyncAction before any load; LoadDataListAsync replaces
        /// it with a fresh request for the same item.
        /// </summary>
        public InventoryLocationDataListLoadable(int imasterid) : base(ListViewCachingStrategy.RetainElement, true)
        {
            IMasterId = imasterid;
            _AsyncAction = RestManager.GetItemLocationsAsync(imasterid);

            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);

            // The header's two columns split its width 2 : 1, so a 300-wide header gives 200 to
            // the location and 100 to the quantity.
            _Header.ColumnDefinitions = new ColumnDefinitionCollection() { new ColumnDefinition() { Width = new GridLength(2, GridUnitType.Star) },
                                                      new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) } };

            var label1 = new DataListCellLabel();
            label1.SetAppThemeColor(Label.TextColorProperty, ZenColor.ListHeaderText, ZenColor.ListHeaderTextDark);
            label1.SetAppThemeColor(BackgroundColorProperty, ZenColor.ListHeaderBackground, ZenColor.ListHeaderBackgroundDark);
            var label2 = new DataListCellLabel();
            label2.SetAppThemeColor(Label.TextColorProperty, ZenColor.ListHeaderText, ZenColor.ListHeaderTextDark);
            label2.SetAppThemeColor(BackgroundColorProperty, ZenColor.ListHeaderBackground, ZenColor.ListHeaderBackgroundDark);
            label1.Text = ZenStrings.Location;
            label2.Text = string.Format(Lexicon.GetField("ITEMMASTER", "IMFQTY"));
            // Only the location label is wrapped, so that it is padded 10 from the left edge.
            var cv = new ContentView();
            cv.SetAppThemeColor(BackgroundColorProperty, ZenColor.ListHeaderBackground, ZenColor.PageBackgroundDark);
            cv.Padding = new Thickness(10, 0, 0, 0);
            cv.Content = label1;
            _Header.Add(cv, 0, 0);
            _Header.Add(label2, 1, 0);

            _Table.ItemTemplate = new DataTemplate(typeof(InventoryLocationItemDataListCell)); // This line is showing the Inventory Location Item list

            _Table.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.ListCellBackgroundEvenDark);

            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

        }

        public override async Task LoadDataListAsync()
        {

            // Posted to the main thread and not waited for, so the table is reset while the
            // request below runs.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _Table.BeginRefresh();
                _Table.ItemsSource = null;                                  // Garante a atualização visual da List
                _Table.ItemsSource = new List<InventoryItemLocation>();           // <== Black Background List
            });


            try
            {
                if (_InventoryItems != null)
                {
                    _InventoryItems.Clear();
                }

                _AsyncAction = RestManager.GetItemLocationsAsync(IMasterId);

                try
                {
                    _InventoryItems = await _AsyncAction;
                }
                catch (OfflineException oEx)
                {
                    _InventoryItems = OfflineManager.GetInvetoryItemLocations(IMasterId); // Normal wont take this route
                }
                catch (Exception e)
                {
                    // A failure other than offline is shown, and the list stays empty: the list
                    // cleared above, or null on the first load, which makes the loop below throw.
                    MainThread.BeginInvokeOnMainThread(async () => await new ZenAlert(ZenStrings.Error, e.Message, ZenStrings.Ok).DisplayZenAlert());
                }

                // ColorIndex follows each row's position, starting at 0 for the first row.
                for (int i = 0; i < _InventoryItems.Count; i++)
                    _InventoryItems[i].ColorIndex = i;

                // Populate with the returned data 
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    _Table.ItemsSource = _InventoryItems; // Normal Behaviour
                });
            }
            catch (Exception e)
            {

            }

            // EndRefresh is posted last, and it also runs after any failure swallowed above.
            MainThread.BeginInvokeOnMainThread(() => _Table.EndRefresh());

        }
    }
}
