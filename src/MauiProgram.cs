namespace Core
{
    public static class MauiProgram
    {
        /// <summary>
        /// The start a MAUI host calls. A host adds its own services through configure before Build().
        /// </summary>
        public static MauiApp CreateMauiApp(Action<MauiAppBuilder> configure = null)
        {
            var builder = MauiApp.CreateBuilder();
            builder.UseMauiApp<App>();
            configure?.Invoke(builder);
            return builder.Build();
        }
    }
}
