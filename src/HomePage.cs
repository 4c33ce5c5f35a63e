/*
 * Builds the screen shown after sign-in: a label with the user's warehouse name and a menu with
 * one entry per area the user's roles permit, each opening a new page of its type when tapped. A
 * messenger registration keeps the warehouse label current, and the settings toolbar is attached
 * to the page.
 */
using CommunityToolkit.Mvvm.Messaging;
using Core.Data;
using Core.Helpers;
using Core.Lang;
using Core.Views;
using Core.ZenLocalization;

namespace Core
{
    /// <summary>
    /// Root page after sign-in: the current warehouse, the settings toolbar and the menu of the
    /// areas the user's roles allow.
    /// </summary>
    public class HomePage : ContentPage
    {
        Label warehouseLabel;

        public HomePage()
        {
            Title = ZenStrings.Menu;
            // The ?. leaves the label empty when no warehouse is found for the user's whid.
            warehouseLabel = new Label { Text = WarehouseDataAccess.GetWarehouse(App.LoggedInUser.whid)?.whname, FontSize = 18, Padding = new Thickness(20, 10) };

            // SettingsToolBarMenu sends the new name after a warehouse change.
            WeakReferenceMessenger.Default.Register<MessageHelper<ComplexMessage<string>>>(this, (r, m) =>
            {
                if (m.Value.Message == "UpdateWarehouseOnHomePage")
                {
                    warehouseLabel.Text = m.Value.Data;
                }
            });

            new SettingsToolBarMenu().AddSettingsToolBar(this);

            // Roles are read once at construction, so a role change shows only on a new HomePage.
            // The transfer role unlocks two entries: moving inventory and requesting a warehouse
            // transfer.
            List<Roles> roles = UserDataAccess.GetAllUserRoles(App.LoggedInUser.userid);
            var items = new List<NavigationMenuItem>();
            if (UserRoleManager.CheckViewInventoryRole(roles))
                items.Add(new NavigationMenuItem(ZenStrings.Inventory, typeof(InventoryList), "inventory.png"));
            if (UserRoleManager.CheckTransferRole(roles))
                items.Add(new NavigationMenuItem(ZenStrings.MoveInventory, typeof(MoveInventoryPage), "moveinventory.png"));
            if (UserRoleManager.CheckStockTakerRole(roles))
                items.Add(new NavigationMenuItem(Lexicon.GetConcept("CYCLECOUNT", false), typeof(CycleCountPage), "cyclecount.png"));
            if (UserRoleManager.CheckPickerRole(roles))
                items.Add(new NavigationMenuItem(string.Format(ZenStrings.Picking, Lexicon.GetConcept("CUSTOMERORDER", false)), typeof(PickingPage), "picking.png"));
            if (UserRoleManager.CheckReceiveRole(roles))
                items.Add(new NavigationMenuItem(ZenStrings.Receiving, typeof(ReceivePage), "receiving.png"));
            if (UserRoleManager.CheckTransferRole(roles))
                items.Add(new NavigationMenuItem(string.Format(ZenStrings.RequestWarehouseTransfer, Lexicon.GetConcept("WAREHOUSETRANSFER")), typeof(TransferOrderRequestPage), "transfer.png"));

            var menu = new ListView { ItemsSource = items, ItemTemplate = new DataTemplate(typeof(MenuItemCell)) };
            menu.ItemTapped += async (s, e) =>
            {
                // Clearing the selection leaves no row highlighted when the user comes back to the
                // menu.
                menu.SelectedItem = null;
                var item = (NavigationMenuItem)e.Item;
                // The inventory list starts again at its first page.
                if (item.PageType == typeof(InventoryList))
                {
                    MessagingCenter.Send<HomePage>(this, "Reset");
                }
                // Each tap creates a fresh page from the entry's type through its parameterless
                // constructor, so every listed page type needs one.
                await Navigation.PushAsync((Page)Activator.CreateInstance(item.PageType));
            };

            Content = new VerticalStackLayout { Children = { warehouseLabel, menu } };
        }
    }
}
