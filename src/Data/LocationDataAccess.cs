/*
 * Answers inventory-location lookups from the core database by warehouse, name, id, default flag
 * and subtree. Locations form a nested-set tree in which each row's lft and rgt enclose those of
 * its descendants within the same warehouse. GetTreeListForIdList relies on this to expand chosen
 * ids into whole branches. All queries hold the shared locker.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using System.Linq;

namespace Core.Data
{
    public class LocationDataAccess : CoreDataAccess
    {
        public static List<InvLocation> GetGoodsInLocationsForWarehouse(int whid)
        {
            lock (locker)
            {
                return CoreConn.Query<InvLocation>("select * from invlocations where warehouseid = ? and ilgoodsin = 1", whid);
            }
        }

        public static List<InvLocation> GetLocationsForWarehouse(int whid)
        {
            lock (locker)
            {
                return CoreConn.Query<InvLocation>("select * from invlocations where warehouseid = ? ", whid);
            }
        }

        public static InvLocation GetLocationForWarehouseByName(int whid, string name)
        {
            lock (locker)
            {
                // Returns null when no location in the warehouse has that exact name.
                return CoreConn.Query<InvLocation>("select * from invlocations where warehouseid = ? and ilname = ?", whid, name).FirstOrDefault();
            }
        }

        public static InvLocation GetInvLocation(int locationId)
        {
            lock (locker)
            {
                // Get throws when the id has no row rather than returning null.
                return CoreConn.Get<InvLocation>(locationId);
            }
        }

        public static InvLocation GetDefaultLocation(int whid)
        {
            lock (locker)
            {
                try
                {
                    // Indexing an empty array throws, and the catch turns that into null; with
                    // several default rows, whichever SQLite returns first wins.
                    return CoreConn.Query<InvLocation>("select * from invlocations where ildefault = 1 and warehouseid = ?", whid).ToArray()[0];
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public static int TotalLocations()
        {
            lock (locker)
            {
                List<InvLocation> list = CoreConn.Query<InvLocation>("select * from invlocations");

                return list != null ? list.Count : 0;
            }
        }

        /// <summary>
        /// Returns the listed locations plus all their descendants, ordered by lft so parents come
        /// before children. Example: ids 3 and 8 build "3, 8" for the IN clause; if location 3 has
        /// lft 2 and rgt 9, every row in its warehouse with lft from 2 to 9 is returned.
        /// </summary>
        public static List<InvLocation> GetTreeListForIdList(List<int> locations)
        {
            //make a string of the locations
            String id_string = "";
            for (int i = 0; i < locations.Count; i++)
            {
                if (i == 0)
                {
                    id_string += locations[i].ToString();
                }
                else
                {
                    id_string = id_string + ", " + locations[i].ToString();
                }
            }

            List<InvLocation> objectLocations = new List<InvLocation>();
            string get_loc_query = "" +
                "select i2.* " +
                    "from invlocations i " +
                    "inner join invlocations i2 " +
                        "on i2.ilid = i.ilid or (i2.lft between i.lft and i.rgt and i2.warehouseid = i.warehouseid) " +
                    "where i.ilid in (" + id_string + ") " +
                    "order by i2.lft asc";
            // The lock covers only the query, because building the string touches no shared state.
            lock (locker)
            {
                objectLocations = CoreConn.Query<InvLocation>(get_loc_query);
            }

            return objectLocations;
        } 

    }
}
