/*
 * Holds the start and end positions used to page through the inventory list. The end begins at one
 * page's size, and the list view moves the start forward as it adds rows.
 */
namespace Core.Elements
{
    public class InvListElementsIndex
    {
        private int start;
        public int Start
        {
            get
            {
                return start;
            }
            set
            {
                start = value;
            }
        }

        public int End
        {
            get
            {
                return end;
            }
            set
            {
                end = value;
            }
        }

        private int end = InventoryDataListLoadable.maxPartialListAmount;

        public InvListElementsIndex()
        {
        }
    }
}
