using Core.Data;

namespace Core.Templates.MoveInventory
{
    /// <summary>
    /// One page of the move-inventory carousel: Type names the template that shows it, and every
    /// page shares the same Model.
    /// </summary>
    public class MoveInventoryCarouselObject
    {
        public Type Type { get; set; }
        public MoveInventoryModel Model { get; set; }
    }
}
