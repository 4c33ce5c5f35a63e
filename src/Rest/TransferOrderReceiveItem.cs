/*
 * Builds one item's receive body from a TransferOrderItemReceiveExtra: the item id, the received
 * quantity, and serial numbers split on commas.
 */
using Newtonsoft.Json;

namespace Core.Rest
{
    public class TransferOrderReceiveItem
    {
        public int id { get; set; }
        public float quantity { get; set; }
        public string[] serialNumbers { get; set; }
        public TransferOrderReceiveItem(TransferOrderItemReceiveExtra item)
        {
            id = item.TransferOrderItemId;
            quantity = item.ReceivedQuantity;
            // The array is empty when there are no serials. Split keeps any spaces around the
            // commas.
            serialNumbers = new string[0];

            if (!string.IsNullOrEmpty(item.SerialNumbers))
            {
                serialNumbers = item.SerialNumbers.Split(',');
            }
        }


    }

}
