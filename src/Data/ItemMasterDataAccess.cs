namespace Core.Data
{
    public class ItemMasterDataAccess : ReferenceDataAccess
    {
        public static List<ItemMaster> GetItemMasters()
        {
            lock (locker)
            {
                return ReferenceConn.Query<ItemMaster>("select * from itemmaster");
            }
        }

        /// <summary>
        /// The item, or null when there is none with this id.
        /// </summary>
        public static ItemMaster GetItemMasterById(int imasterid)
        {
            lock (locker)
            {
                return ReferenceConn.Find<ItemMaster>(imasterid);
            }
        }

        /// <summary>
        /// Items whose SKU equals sku, ignoring case.
        /// </summary>
        public static List<ItemMaster> GetItemMasterBySKU(string sku)
        {
            lock (locker)
            {
                return ReferenceConn.Query<ItemMaster>("select * from itemmaster where imastersku = ? collate nocase", sku);
            }
        }

        /// <summary>
        /// Items whose UPC equals upc, ignoring case.
        /// </summary>
        public static List<ItemMaster> GetItemMasterByUPC(string upc)
        {
            lock (locker)
            {
                return ReferenceConn.Query<ItemMaster>("select * from itemmaster where imasterupc = ? collate nocase", upc);
            }
        }

        /// <summary>
        /// The item's image file name.
        /// </summary>
        public static string GetItemImageById(int imasterid)
        {
            lock (locker)
            {
                return ReferenceConn.ExecuteScalar<string>("select imasterimage from itemmaster where imasterid = ?", imasterid);
            }
        }
    }
}
