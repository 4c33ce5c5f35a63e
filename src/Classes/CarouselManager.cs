/*
 * Chooses a page template for each item in a carousel. The constructor builds three DataTemplates
 * for one carousel kind. OnSelectTemplate then casts each item to that kind's carousel object and
 * maps its Type to the first, second or third template.
 */
using Core.Templates.MoveInventory;
using Core.Templates.ReceiveWOPO;
using Core.Views;

namespace Core.Classes
{
    public class CarouselManager : DataTemplateSelector
    {
        /// <summary>
        /// Slots one to three hold the first, middle and last page for the chosen kind. For a kind
        /// not handled in the constructor switch they stay null.
        /// </summary>
        private DataTemplate template1, template2, template3;
        private CarouselContentType contentType;

        public CarouselManager(CarouselContentType contentType)
        {
            this.contentType = contentType;

            switch (contentType)
            {
                case CarouselContentType.ReceiveWOPO:
                    template1 = new DataTemplate(typeof(GeneralTemplate));
                    template2 = new DataTemplate(typeof(ItemTemplate));
                    template3 = new DataTemplate(typeof(Templates.ReceiveWOPO.ConfirmTemplate));
                    break;
                case CarouselContentType.EasyLocationMove:
                    template1 = new DataTemplate(typeof(OriginTemplate));
                    template2 = new DataTemplate(typeof(StockTemplate));
                    template3 = new DataTemplate(typeof(Templates.MoveInventory.ConfirmTemplate));
                    break;
            }
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            switch (contentType)
            {
                case CarouselContentType.ReceiveWOPO:
                    {
                        // The item must be a ReceiveWOPOCarouselObject here, or the cast throws
                        // InvalidCastException. Any Type other than the first two falls through to
                        // template3.
                        Type templateType = ((ReceiveWOPOCarouselObject)item).Type;

                        if (templateType == typeof(GeneralTemplate))
                            return template1;
                        else if (templateType == typeof(ItemTemplate))
                            return template2;
                        else
                            return template3;
                    }
                case CarouselContentType.EasyLocationMove:
                    {
                        // The same rule applies with MoveInventoryCarouselObject. OriginTemplate
                        // maps to slot one, StockTemplate to slot two, and anything else to slot
                        // three.
                        Type templateType = ((MoveInventoryCarouselObject)item).Type;

                        if (templateType == typeof(OriginTemplate))
                            return template1;
                        else if (templateType == typeof(StockTemplate))
                            return template2;
                        else
                            return template3;
                    }
            }

            // Reached only for a contentType that neither case matches. It returns an empty
            // template.
            return new DataTemplate();
        }
    }
}
