/*
 * Looks up suppliers in the core database under the shared lock, returning all of them or a single
 * one matched by id or by exact name.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using System.Linq;

namespace Core.Data
{
    public class SupplierDataAccess : CoreDataAccess
    {
        public static List<Supplier> GetSuppliers()
        {
            lock (locker)
            {
                return CoreConn.Query<Supplier>("select * from suppliers");
            }
        }

        public static Supplier GetSupplier(int id)
        {
            lock (locker)
            {
                List<Supplier> sups = CoreConn.Query<Supplier>("select * from suppliers where supplierid = ?", id);

                // When several rows match, the first returned is used; no match gives null rather
                // than an exception.
                if (sups != null && sups.Count > 0)
                {
                    return sups.First();
                }

                return null;
            }
        }

        /// <summary>
        /// Works like the id overload, matching suppliername by equality.
        /// </summary>
        public static Supplier GetSupplier(string name)
        {
            lock (locker)
            {
                List<Supplier> sups = CoreConn.Query<Supplier>("select * from suppliers where suppliername = ?", name);

                if (sups != null && sups.Count > 0)
                {
                    return sups.First();
                }

                return null;
            }
        }

    }
}
