namespace Core.Data
{
    /// <summary>
    /// The stock and serials per location downloaded into zen_base (InvItemsRestObject,
    /// SimpleSerialObject), scoped to App.Settings.lastcompanyid.
    /// </summary>
    public class StockInvItemsDataAccess : BaseDataAccess
    {
        public static void DeleteStockItems(int invLocationId)
        {
            lock (locker)
            {
                BaseConn.Execute("delete from InvItemsRestObject where companyid = ? and invLocationId = ?", App.Settings.lastcompanyid, invLocationId);
            }
        }

        /// <summary>
        /// Removes the company's stock rows of every location.
        /// </summary>
        public static void DeleteStockItemsBeta()
        {
            lock (locker)
            {
                BaseConn.Execute("delete from InvItemsRestObject where companyid = ?", App.Settings.lastcompanyid);
            }
        }

        public static void DeleteStockItemSerials(int invLocationId)
        {
            lock (locker)
            {
                BaseConn.Execute("delete from SimpleSerialObject where companyid = ? and invlocationid = ?", App.Settings.lastcompanyid, invLocationId);
            }
        }

        public static void InsertStockItems(List<InvItemsRestObject> items)
        {
            lock (locker)
            {
                BaseConn.InsertAll(items);
            }
        }

        public static void InsertStockItemSerials(List<SimpleSerialObject> serials)
        {
            lock (locker)
            {
                BaseConn.InsertAll(serials);
            }
        }
    }
}
