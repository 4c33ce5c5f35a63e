/*
 * Reads and updates cycle counts in the inventory database and maps them to the REST model.
 * GetCycleCounts converts each local row through ConvertOfflineCycleCountToRest. The location
 * helpers report which inventory locations a count covers and whether a location belongs to any
 * count. Every database call holds the shared locker.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using System.Linq;
using Microsoft.Maui.ApplicationModel.Communication;

namespace Core.Data
{
    public class CycleCountDataAccess : InventoryDataAccess
    {
        public static List<Core.Rest.CycleCount> GetCycleCounts()
        {
            List<Core.Rest.CycleCount> ccRestList = new List<Core.Rest.CycleCount>();

            lock (locker)
            {
                List<CycleCount> ccList = InventoryConn.Query<CycleCount>("select * from cyclecount");

                // Conversion runs inside the lock because it sits in the loop, though it touches
                // no database.
                foreach (CycleCount cc in ccList)
                {
                    ccRestList.Add(ConvertOfflineCycleCountToRest(cc));
                }

                return ccRestList;
            }
        }

        public static HashSet<int> GetCycleCountLocations(int ccid)
        {
            lock (locker)
            {
                // Only invlocid is selected, so the other fields of these objects keep their
                // defaults; the set drops duplicate location ids.
                List<CycleCountLocation> ccLocs = InventoryConn.Query<CycleCountLocation>("select invlocid from cyclecountlocation where ccid = ?", ccid);

                HashSet<int> objectLocations = new HashSet<int>();
                foreach (CycleCountLocation loc in ccLocs)
                {
                    objectLocations.Add(loc.invlocid);
                }

                return objectLocations;
            }
        }

        /// <summary>
        /// Any cyclecountlocation row for the location counts as active; no state of the count
        /// itself is checked.
        /// </summary>
        public static bool CheckIfLocationIsInActiveCycleCount(int locid)
        {
            lock (locker)
            {
                List<CycleCountLocation> cclocs = InventoryConn.Query<CycleCountLocation>("select * from cyclecountlocation where invlocid = ?", locid);
                if (cclocs != null && cclocs.Count > 0)
                {
                    return true;
                }

                return false;
            }
        }

        public static CycleCount GetCycleCountById(int ccid)
        {
            lock (locker)
            {
                // Get looks up by primary key and throws when no row matches, unlike the
                // FirstOrDefault lookups elsewhere.
                return InventoryConn.Get<CycleCount>(ccid);
            }
        }

        public static void UpdateCycleCount(CycleCount cc)
        {
            lock (locker)
            {
                InventoryConn.Update(cc);
            }
        }

        /// <summary>
        /// Copies only id, user, claimer and start date. Claimed is true when claimerid is
        /// positive, so a claimerid of 0 gives false.
        /// </summary>
        public static Core.Rest.CycleCount ConvertOfflineCycleCountToRest(CycleCount cycleCount)
        {
            Core.Rest.CycleCount restCC = new Core.Rest.CycleCount();
            restCC.CycleCountId = cycleCount.ccid;
            restCC.User = new Core.Rest.UserMini { UserId = cycleCount.userid };
            restCC.Claimer = new Core.Rest.UserMini { UserId = cycleCount.claimerid };
            restCC.DateStarted = cycleCount.datestarted;
            restCC.Claimed = restCC.Claimer.UserId > 0 ? true : false;

            return restCC;
        }
        public static List<CycleCount> GetCycleCountsForWarehouse(int whid)
        {
            lock (locker)
            {
                return InventoryConn.Query<CycleCount>("select * from cyclecount where whid = ?", whid);
            }
        }
    }
}
