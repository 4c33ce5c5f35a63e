using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Microsoft.Maui.Controls;
using System.Threading.Tasks;
using Core.Data;
using Core.Rest;
using Core.ZenLocalization;
using Core.Views;
using Core.Views.Elements.DataLists.Cells;
using Core.Lang;
using Microsoft.Maui.Controls.Shapes;

namespace Core.Elements
{
    /// <summary>
    /// Grid that hosts a ListView and an optional header row. Subclasses set _AsyncAction, or
    /// override LoadDataListAsync, to supply the rows.
    /// </summary>
    public class DataListLoadable<T> : Grid
    {
        /// <summary>
        /// The task is awaited, not started, by LoadDataListAsync, so once it has completed every
        /// later await returns the same result.
        /// </summary>
        protected Task<List<T>> _AsyncAction;

        protected ListView _Table;
        public ListView Table
        {
            get
            {
                return _Table;
            }
        }

        protected DataListCellGrid _Header = new DataListCellGrid();
        /// <summary>
        /// With includeHeader the header takes row 0 and the table row 1; otherwise the table sits
        /// alone in row 0 and _Header is styled but never added.
        /// </summary>
        public DataListLoadable(ListViewCachingStrategy strategy = ListViewCachingStrategy.RecycleElement, bool includeHeader = false)
        {
            _Table = new ListView(strategy);
            _Table.HorizontalOptions = LayoutOptions.Fill;
            _Table.VerticalOptions = LayoutOptions.Fill;

            _Table.SeparatorVisibility = SeparatorVisibility.Default;   // Gives Line Separation

            _Table.SetAppThemeColor(ListView.SeparatorColorProperty, ZenColor.ListSeperator, ZenColor.ListSeperatorDark);  // Line color separator

            // Default OR Full page Background Color (not the cell color)
            _Table.SetAppThemeColor(BackgroundColorProperty, ZenColor.ListCellBackgroundEven, ZenColor.ListCellBackgroundEvenDark);    // Leaves only a background of the listview, without covering the left and rigth area      

            _Header.SetAppThemeColor(BackgroundColorProperty, ZenColor.ListHeaderBackground, ZenColor.ListHeaderBackgroundDark);
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            _Header.MinimumHeightRequest = 35;

            if (includeHeader)
            {
                // Without explicit RowDefinitions the Grid builds implicit rows for these indexes.
                this.Add(_Header, 0, 0);
                this.Add(_Table, 0, 1);
            }
            else
            {
                this.Add(_Table, 0, 0);
            }

            this.HorizontalOptions = LayoutOptions.Fill;
            this.VerticalOptions = LayoutOptions.Fill;
        }


        //----------------------------------------------------------------


        public virtual void LoadDataList()
        {
            // The refresh indicator starts here; only LoadDataListAsync ends it.
            _Table.BeginRefresh();
            // The load runs on the UI thread, so the ItemsSource and EndRefresh calls in it touch
            // the list there.
            MainThread.BeginInvokeOnMainThread(async () => await LoadDataListAsync());
        }


        //----------------------------------------------------------------


        public virtual async Task LoadDataListAsync()
        {
            // Clear the items source so we don't show any old data
            _Table.ItemsSource = new ObservableList<T>();
            // The ItemsSource assignments here run on whatever thread calls this method.
            try
            {
                ObservableList<T> result = new ObservableList<T>();
                // A faulted task lands in the empty catch, which leaves the empty list from above
                // showing.
                List<T> data = await _AsyncAction;
                foreach (T item in data)
                    result.Add(item);

                // Populate with the returned data 
                _Table.ItemsSource = result;
            }
            catch (Exception )
            {
            }
            // Runs on both success and failure, so the refresh indicator always stops.
            _Table.EndRefresh();
        }


        //----------------------------------------------------------------
        public virtual void ReloadDataList()
        {
            // LoadDataList also calls BeginRefresh, so a reload begins the refresh twice.
            _Table.BeginRefresh();
            this.LoadDataList();
        }
    }
}
