namespace Core.Data
{
    public class ItemMasterWarehouseDataAccess : ReferenceDataAccess
    {
        /// <summary>
        /// The items' settings (par level, reorder level) at the warehouse.
        /// </summary>
        public static List<ItemMasterWh> GetItemMasterWhByWarehouseId(int whid)
        {
            lock (locker)
            {
                return ReferenceConn.Query<ItemMasterWh>("select * from itemmasterwh where warehouseid = ?", whid);
            }
        }
    }
}
