using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific;

namespace Core
{
    /// <summary>
    /// iPhone-only page settings; on other platforms pages are left as they are.
    /// </summary>
    public static class IPhoneManager
    {
        /// <summary>
        /// Keeps the page's content inside the safe area (clear of the notch and home bar).
        /// </summary>
        public static void SetSafeZoneArea(Microsoft.Maui.Controls.Page page)
        {
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                page.On<iOS>().SetUseSafeArea(true);
            }
        }
    }
}
