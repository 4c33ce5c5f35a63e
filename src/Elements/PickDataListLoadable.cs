using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Core.Rest;

namespace Core.Elements
{
    /// <summary>
    /// An order whose pick bar reached 1 (OrderId is the customer or the transfer order id).
    /// </summary>
    public class OrderProgress
    {
        public int OrderId { get; set; }
        public int IsCompleted { get; set; }
    }

    /// <summary>
    /// Orders to pick, transfer and customer orders in one list, drawn by PickDataListCell, with a
    /// filter on the order number.
    /// </summary>
    public class PickDataListLoadable : DataListLoadable<Order>
    {
        private List<Order> _Orders;
        private string _PreviousSearch;
        private bool _Modified;

        public PickDataListLoadable() : base(ListViewCachingStrategy.RecycleElement, false)
        {
            _Table.ItemTemplate = new DataTemplate(typeof(PickDataListCell));
        }

        /// <summary>
        /// With partial orders enabled the orders without any allocation left are dropped; offline
        /// the orders saved on the device are shown.
        /// </summary>
        public override async Task LoadDataListAsync()
        {
            List<Order> orders;
            try
            {
                _AsyncAction = App.Settings.enablepartialorders == 1
                    ? PartialOrderManagement.RemoveUnallocatedOrders(true, false)
                    : RestManager.GetOrdersAysnc("pick");
                orders = await _AsyncAction;
            }
            catch (OfflineException)
            {
                orders = OfflineManager.GetOfflineOrders(App.Settings.enablepartialorders == 0);
            }
            catch (Exception e)
            {
                App.ReportException(e);
                orders = new List<Order>();
            }

            MainThread.BeginInvokeOnMainThread(() =>
            {
                _Orders = orders;
                _Modified = false;
                _PreviousSearch = "";
                _Table.ItemsSource = _Orders;
                _Table.EndRefresh();
            });
        }

        public void SearchOrders(string text)
        {
            if (text != "" && text != _PreviousSearch && _Orders != null)
            {
                _PreviousSearch = text;
                _Table.ItemsSource = _Orders.FindAll(order => order.OrderNumber != null && order.OrderNumber.Contains(text, StringComparison.OrdinalIgnoreCase));
                _Modified = true;
            }
        }

        public void ClearSearch()
        {
            if (_Modified)
            {
                _Table.ItemsSource = _Orders;
                _Modified = false;
                _PreviousSearch = "";
            }
        }
    }
}
