using Core.Data;
using Core.Views;
using Core.ZenLocalization;

namespace Core
{
    /// <summary>
    /// Settings page that the toolbar menu opens on iOS in place of the secondary toolbar items.
    /// It offers the same items as buttons; each runs its item's handler for the page it was
    /// opened from, and shows the item's text afterwards (the toggles flip it).
    /// </summary>
    public class AdminPage : ContentPage
    {
        public AdminPage(ContentPage page)
        {
            Title = ZenStrings.Settings;
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            SettingsToolBarMenu menu = new SettingsToolBarMenu();
            menu.InitLexicon();
            List<ToolbarItem> items = new List<ToolbarItem> { menu.OneToOneItem(page), menu.BarcodeItem() };
            if (UserRoleManager.CheckChangeWarehouse(UserDataAccess.GetAllUserRoles(App.LoggedInUser.userid)))
            {
                items.Add(menu.ChangeWarehouse(page));
            }
            items.Add(menu.SyncItem(page));

            VerticalStackLayout layout = new VerticalStackLayout { Padding = 20, Spacing = 10 };
            foreach (ToolbarItem item in items)
            {
                Button button = new Button { Text = item.Text };
                button.Clicked += (sender, e) =>
                {
                    ((IMenuItemController)item).Activate();
                    button.Text = item.Text;
                };
                layout.Add(button);
            }
            Content = layout;
        }
    }
}
