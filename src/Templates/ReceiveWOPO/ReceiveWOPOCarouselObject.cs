namespace Core.Templates.ReceiveWOPO
{
    /// <summary>
    /// One page of the receive-without-PO carousel: Type names the template that shows it, and
    /// every page shares the same Model.
    /// </summary>
    public class ReceiveWOPOCarouselObject
    {
        public Type Type { get; set; }
        public ReceiveWOPOModel Model { get; set; }
    }
}
