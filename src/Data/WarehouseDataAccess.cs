/*
 * Looks up warehouses in the core database and saves the logged-in user's warehouse choice.
 * Lookups by id or name return the first matching row, or null. setWarehouse writes
 * App.LoggedInUser.whid to that user's row, reopens the shared connection and refreshes the
 * current page, all while holding the locker.
 */
using Core.Classes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using System.Linq;

namespace Core.Data
{
    public class WarehouseDataAccess : CoreDataAccess
    {
        public static List<Warehouse> GetWarehouses()
        {
            lock (locker)
            {
                return CoreConn.Query<Warehouse>("select * from warehouse");
            }
        }

        public static Warehouse GetWarehouse(int id)
        {
            lock (locker)
            {
                List<Warehouse> whs = CoreConn.Query<Warehouse>("select * from warehouse where whid = ?", id);

                // When several rows match, the first returned is used; no match gives null.
                if (whs != null && whs.Count > 0)
                {
                    return whs.First();
                }

                return null;
            }
        }

        public static Warehouse GetWarehouse(string name)
        {
            lock (locker)
            {
                List<Warehouse> whs = CoreConn.Query<Warehouse>("select * from warehouse where whname = ?", name);

                if (whs != null && whs.Count > 0)
                {
                    return whs.First();
                }

                return null;
            }
        }

        public static void setWarehouse()
        {
            lock(locker)
            {
                // Query runs the update, and its result list is ignored.
                CoreConn.Query<User>("update users set whid = ? where userid = ?", App.LoggedInUser.whid, App.LoggedInUser.userid);

                // Reopening while holding the lock works because ResetConnection's own lock is
                // reentrant on this thread; the path is rebuilt from lastcompanyid.
                ResetConnection();

                // The refresh runs inside the lock, so database calls it makes on this thread
                // proceed while other threads wait.
                GenericPageRefresh.RefreshPage();
            }
        }
    }
}
