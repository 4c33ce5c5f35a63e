namespace Core.Classes
{
    /// <summary>
    /// The set of carousel templates a CarouselManager serves.
    /// </summary>
    public enum CarouselContentType
    {
        ReceiveWOPO,
        EasyLocationMove
    }
}
