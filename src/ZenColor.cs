/*
 * Holds the app's fixed palette as static, get-only properties, so each property is created once
 * and then returns the same instance. Light and dark partners are passed together to
 * SetAppThemeColor, as ZenAlert does with PageBackground and LabelText, and the platform picks one
 * by theme. Colours without a Dark partner look the same in both themes.
 */
namespace Core
{
    /// <summary>
    /// App colours. Names ending in Dark are the dark-theme partner of the same name without it.
    /// Each is one fixed instance, so callers may compare them.
    /// </summary>
    public static class ZenColor
    {
        /// <summary>
        /// Colors.White is one shared object, so ButtonText, GridCellBackground,
        /// ListCellBackgroundEven, MenuBackground, NavBarText and PageBackground all return that
        /// same instance and compare equal even by reference.
        /// </summary>
        public static Color ButtonText { get; } = Colors.White;
        /// <summary>
        /// Six-digit strings have no alpha part, so every colour parsed here is fully opaque.
        /// ZenAlert sets this directly as the cancel button's background, with white text.
        /// </summary>
        public static Color CancelButtonBackground { get; } = Color.FromArgb("#757575");
        public static Color EntryBackground { get; } = Color.FromArgb("#F5F5F5");
        public static Color EntryBackgroundDark { get; } = Color.FromArgb("#2C2C2C");
        public static Color GridCellBackground { get; } = Colors.White;
        public static Color GridCellBackgroundDark { get; } = Color.FromArgb("#1E1E1E");
        public static Color LabelText { get; } = Color.FromArgb("#212121");
        public static Color LabelTextDark { get; } = Color.FromArgb("#F5F5F5");
        public static Color ListCellBackgroundEven { get; } = Colors.White;
        public static Color ListCellBackgroundEvenDark { get; } = Color.FromArgb("#1E1E1E");
        public static Color ListCellBackgroundOddDark { get; } = Color.FromArgb("#262626");
        public static Color ListHeaderBackground { get; } = Color.FromArgb("#E0E0E0");
        public static Color ListHeaderBackgroundDark { get; } = Color.FromArgb("#333333");
        public static Color ListHeaderText { get; } = Color.FromArgb("#212121");
        public static Color ListHeaderTextDark { get; } = Colors.White;
        public static Color ListProgressBar { get; } = Color.FromArgb("#43A047");
        public static Color ListSeperator { get; } = Color.FromArgb("#D0D0D0");
        public static Color ListSeperatorDark { get; } = Color.FromArgb("#444444");
        public static Color MenuBackground { get; } = Colors.White;
        public static Color MenuText { get; } = Color.FromArgb("#212121");
        public static Color NavBarBackground { get; } = Color.FromArgb("#1976D2");
        public static Color NavBarText { get; } = Colors.White;
        /// <summary>
        /// ZenAlert pairs this with PageBackgroundDark below for its page.
        /// </summary>
        public static Color PageBackground { get; } = Colors.White;
        public static Color PageBackgroundDark { get; } = Color.FromArgb("#121212");
        public static Color PickerLabelBackground { get; } = Color.FromArgb("#607D8B");
        public static Color PopupCancelBackground { get; } = Color.FromArgb("#E0E0E0");
        public static Color PopupCancelBackgroundDark { get; } = Color.FromArgb("#424242");
        public static Color PopupLineSeperator { get; } = Color.FromArgb("#BDBDBD");
        public static Color PopupSaveBackground { get; } = Color.FromArgb("#1976D2");
        public static Color QuaralixBlue { get; } = Color.FromArgb("#0D47A1");
        /// <summary>
        /// ZenAlert sets this directly as the accept button's background; it has no dark partner.
        /// </summary>
        public static Color SaveButtonBackground { get; } = Color.FromArgb("#1976D2");
        public static Color SearchBarPlaceholder { get; } = Color.FromArgb("#9E9E9E");
        public static Color SearchBarPlaceholderDark { get; } = Color.FromArgb("#8A8A8A");
        public static Color SearchBarText { get; } = Color.FromArgb("#212121");
        public static Color SearchBarTextDark { get; } = Color.FromArgb("#F5F5F5");
        public static Color ZenBlueGray { get; } = Color.FromArgb("#607D8B");
        public static Color ZenCharcoalGray { get; } = Color.FromArgb("#36454F");
    }
}
