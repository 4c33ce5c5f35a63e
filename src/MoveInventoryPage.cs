using Core.Classes;
using Core.Data;
using Core.Templates.MoveInventory;
using Core.ZenLocalization;

namespace Core
{
    /// <summary>
    /// Moves stock from one location to another: a carousel of the origin, the stock to move and
    /// the confirmation, sharing one model. Online only (GenericPageRefresh sends the user home
    /// when the network goes).
    /// </summary>
    public class MoveInventoryPage : ContentPage
    {
        CarouselView carousel;

        public MoveInventoryPage()
        {
            Title = ZenStrings.MoveInventory;
            carousel = new CarouselView
            {
                ItemTemplate = new CarouselManager(CarouselContentType.EasyLocationMove),
                Loop = false
            };
            Reset();
            Content = carousel;
        }

        /// <summary>
        /// Starts a new move: fresh pages over a new model, the origin page showing.
        /// </summary>
        public void Reset()
        {
            var model = new MoveInventoryModel();
            carousel.ItemsSource = new List<MoveInventoryCarouselObject>
            {
                new MoveInventoryCarouselObject { Type = typeof(OriginTemplate), Model = model },
                new MoveInventoryCarouselObject { Type = typeof(StockTemplate), Model = model },
                new MoveInventoryCarouselObject { Type = typeof(Templates.MoveInventory.ConfirmTemplate), Model = model }
            };
            carousel.Position = 0;
        }
    }
}
