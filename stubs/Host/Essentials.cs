/*
 * MAUI's device services for a desktop host: the network is switched by the driver, preferences
 * live only in memory, app and device values are fixed rather than read from a device, and the
 * page handler has no platform view.
 */
using Microsoft.Maui.Controls.Internals;
using System.Collections.Concurrent;

namespace HostStandIn
{
    /// <summary>The network: Internet or None, switched by the driver; changes are raised on the UI thread.</summary>
    public sealed class HostConnectivity(UiThread ui) : IConnectivity
    {
        public NetworkAccess NetworkAccess { get; private set; } = NetworkAccess.Internet;
        public IEnumerable<ConnectionProfile> ConnectionProfiles =>
            NetworkAccess == NetworkAccess.Internet ? [ConnectionProfile.WiFi] : [];
        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        public void Set(bool online) => ui.Invoke(() =>
        {
            var access = online ? NetworkAccess.Internet : NetworkAccess.None;
            if (access == NetworkAccess) return;
            NetworkAccess = access;
            ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(access, ConnectionProfiles));
        });
    }

    /// <summary>App data in the host's data folder, the cache beside it; package files from the output folder.</summary>
    public sealed class HostFileSystem(string dataDir) : IFileSystem
    {
        public string AppDataDirectory => dataDir;
        public string CacheDirectory { get; } = Directory.CreateDirectory(dataDir.TrimEnd('/', '\\') + "-cache").FullName;
        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) =>
            Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    public sealed class HostAppInfo : IAppInfo
    {
        public string PackageName => "com.pelviria.pelviriadroid";
        public string Name => "Pelviria";
        public string VersionString => "1.0.0";
        public Version Version => new(1, 0, 0);
        public string BuildString => "1";
        /// <summary>
        /// Empty here; on a device, MAUI's AppInfo.ShowSettingsUI opens the app's page in the
        /// system settings.
        /// </summary>
        public void ShowSettingsUI() { }
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    }

    public sealed class HostDeviceInfo : IDeviceInfo
    {
        public string Model => "Host";
        public string Manufacturer => "Host";
        public string Name => "host";
        public string VersionString => "14";
        public Version Version => new(14, 0);
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    /// <summary>Preferences kept in memory for the life of the process.</summary>
    public sealed class HostPreferences : IPreferences
    {
        readonly ConcurrentDictionary<string, object> values = new();
        static string K(string key, string sharedName) => sharedName + "|" + key;
        public bool ContainsKey(string key, string sharedName = null) => values.ContainsKey(K(key, sharedName));
        public void Remove(string key, string sharedName = null) => values.TryRemove(K(key, sharedName), out _);
        public void Clear(string sharedName = null)
        {
            foreach (var k in values.Keys.Where(k => k.StartsWith(sharedName + "|"))) values.TryRemove(k, out _);
        }
        /// <summary>
        /// Stores a value of any type, unlike MAUI's Preferences, which throws
        /// NotSupportedException for types it cannot persist.
        /// </summary>
        public void Set<T>(string key, T value, string sharedName = null) => values[K(key, sharedName)] = value;
        public T Get<T>(string key, T defaultValue, string sharedName = null) =>
            values.TryGetValue(K(key, sharedName), out var v) && v is T t ? t : defaultValue;
    }

    /// <summary>Named font sizes (Android's values), which MAUI asks the platform for.</summary>
    public sealed class HostFontSizes : IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
            NamedSize.Body => 16, NamedSize.Header => 14, NamedSize.Title => 24, NamedSize.Subtitle => 16,
            NamedSize.Caption => 12, _ => 14,
        };
    }

    /// <summary>
    /// The handler a platform would attach to the application, the window and each page: it has no platform
    /// view and completes navigation requests, so navigation events and dialogs work as on a device.
    /// </summary>
    public sealed class StubHandler(IMauiContext context, UiThread ui) : IViewHandler
    {
        public IMauiContext MauiContext { get; private set; } = context;
        public IElement VirtualView { get; private set; }
        IView IViewHandler.VirtualView => VirtualView as IView;
        public object PlatformView => null;
        public object ContainerView => null;
        public bool HasContainer { get; set; }
        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void DisconnectHandler() { }
        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
        public void PlatformArrange(Rect frame) { }

        public void Invoke(string command, object args = null)
        {
            if (command == nameof(IStackNavigation.RequestNavigation) && args is NavigationRequest request
                && VirtualView is IStackNavigation navigation)
                ui.Dispatch(() => navigation.NavigationFinished(request.NavigationStack));
        }
    }
}
