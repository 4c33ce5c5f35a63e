/*
 * Wraps the "transferOrders" JSON array and starts with an empty list, so a missing key leaves no
 * null.
 */
using Newtonsoft.Json;

namespace Core.Rest
{
    public class TransferOrderReceiveList
    {
        [JsonProperty("transferOrders")]
        public List<TransferOrderReceive> TransferOrderReceives { get; set; }

        public TransferOrderReceiveList()
        {
            TransferOrderReceives = new List<TransferOrderReceive>();
        }
    }

}
