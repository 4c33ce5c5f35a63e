using Core.Elements;

namespace Core
{
    /// <summary>
    /// Open cycle counts of the warehouse.
    /// </summary>
    public class CycleCountPage : ContentPage
    {
        public static CycleDataListLoadable CycleCountList { get; set; }

        public CycleCountPage()
        {
        }
    }
}
