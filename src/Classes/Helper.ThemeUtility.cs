/*
 * Returns the light-mode color when the enabledarkmode setting is 0, and the dark-mode color for
 * any other value.
 */
using System.Security.Cryptography;

namespace Core.Classes
{
    public static class ThemeUtility
    {
        public static Color? ColorConverter(Color? lightModeColor, Color? darkModeColor)
        {
            Color? color = null;

            if (App.Settings.enabledarkmode == 0)
                color = lightModeColor;
            else
                color = darkModeColor;

            return color;
        }
    }
}
