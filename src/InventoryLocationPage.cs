using Core.Data;
using Core.Elements;

namespace Core
{
    /// <summary>
    /// The stock of one item per location of the user's warehouse (online, or from the local
    /// inventory offline).
    /// </summary>
    public class InventoryLocationPage : ContentPage
    {
        public InventoryLocationPage(int imasterid)
        {
            Title = ItemMasterDataAccess.GetItemMasterById(imasterid)?.imastersku;
            IPhoneManager.SetSafeZoneArea(this);
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            var locationList = new InventoryLocationDataListLoadable(imasterid);
            Content = new ContentView { Padding = 20, Content = locationList };
            locationList.LoadDataList();
        }
    }
}
