using CommunityToolkit.Mvvm.Messaging;
using Core.Classes;
using Core.Helpers;
using Core.Templates.ReceiveWOPO;
using Core.Views;
using Core.ZenLocalization;

namespace Core
{
    /// <summary>
    /// A receipt without a purchase order: the carousel of the supplier and location
    /// (GeneralTemplate), the items (ItemTemplate) and the confirmation (ConfirmTemplate), which
    /// share one ReceiveWOPOModel. Enter in the item search ("stayOnPage") keeps the items page.
    /// </summary>
    public class ReceiveWOPOGeneralPage : ContentPage
    {
        CarouselView carousel;

        public ReceiveWOPOGeneralPage()
        {
            Title = ZenStrings.ReceiveWithoutPO;
            new SettingsToolBarMenu().AddSettingsToolBar(this);
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            var model = new ReceiveWOPOModel();
            carousel = new CarouselView
            {
                Loop = false,
                ItemTemplate = new CarouselManager(CarouselContentType.ReceiveWOPO),
                ItemsSource = new List<ReceiveWOPOCarouselObject>
                {
                    new ReceiveWOPOCarouselObject { Type = typeof(GeneralTemplate), Model = model },
                    new ReceiveWOPOCarouselObject { Type = typeof(ItemTemplate), Model = model },
                    new ReceiveWOPOCarouselObject { Type = typeof(ConfirmTemplate), Model = model }
                }
            };
            Content = carousel;

            WeakReferenceMessenger.Default.Register<MessageHelper<SimpleMessage>>(this, (r, m) =>
            {
                if (m.Value.Message == "stayOnPage")
                {
                    carousel.Position = 1;
                }
            });
        }
    }
}
