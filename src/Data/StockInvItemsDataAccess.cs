/*
 * Reads, writes and clears the stock lines and serials downloaded per location, using the zen_base
 * connection inherited from BaseDataAccess. Each query is filtered by the current company
 * (App.Settings.lastcompanyid), so rows of other companies in the same tables are left alone. Each
 * method holds the shared locker for its single statement. Inserts always add new rows and never
 * replace existing ones, so reloading a location without first calling the matching Delete method
 * leaves both copies.
 */
namespace Core.Data
{
    /// <summary>
    /// The stock and serials per location downloaded into zen_base (InvItemsRestObject,
    /// SimpleSerialObject), scoped to App.Settings.lastcompanyid.
    /// </summary>
    public class StockInvItemsDataAccess : BaseDataAccess
    {
        /// <summary>
        /// Clears one location's stock for the current company only; the location's serials are
        /// removed separately by DeleteStockItemSerials.
        /// </summary>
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

        /// <summary>
        /// The stock last downloaded for the location.
        /// </summary>
        public static List<InvItemsRestObject> GetStockItems(int invLocationId)
        {
            lock (locker)
            {
                // Ordered by sku so the location's lines come back in a stable order.
                return BaseConn.Query<InvItemsRestObject>("select * from InvItemsRestObject where companyid = ? and invLocationId = ? order by sku", App.Settings.lastcompanyid, invLocationId);
            }
        }

        /// <summary>
        /// The item's serials last downloaded for the location.
        /// </summary>
        public static List<SimpleSerialObject> GetStockItemSerials(int imasterid, int invLocationId)
        {
            lock (locker)
            {
                return BaseConn.Query<SimpleSerialObject>("select * from SimpleSerialObject where companyid = ? and imasterid = ? and invlocationid = ?", App.Settings.lastcompanyid, imasterid, invLocationId);
            }
        }

        /// <summary>
        /// Rows are written exactly as given, so the caller must set companyid and invLocationId;
        /// the reads filter on both, and a row without them is never returned.
        /// </summary>
        public static void InsertStockItems(List<InvItemsRestObject> items)
        {
            lock (locker)
            {
                BaseConn.InsertAll(items);
            }
        }

        /// <summary>
        /// Each serial needs companyid, imasterid and invlocationid set, since GetStockItemSerials
        /// finds serials only by all three.
        /// </summary>
        public static void InsertStockItemSerials(List<SimpleSerialObject> serials)
        {
            lock (locker)
            {
                BaseConn.InsertAll(serials);
            }
        }
    }
}
