/*
 * Fetches one unit of measurement from the core database by name or id under the shared lock,
 * returning null when none matches and the first row when several do.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using System.Linq;

namespace Core.Data
{
    public class UnitOfMeasurementDataAccess : CoreDataAccess
    {
        public static UnitOfMeasurement GetByName(string uomName)
        {
            lock (locker)
            {
                // The name must equal uomname exactly for a row to match.
                return CoreConn
                    .Query<UnitOfMeasurement>("select * from unitofmeasurement where uomname = ?", uomName)
                    .FirstOrDefault();
            }
        }

        public static UnitOfMeasurement GetById(int uomId)
        {
            lock (locker)
            {
                return CoreConn
                    .Query<UnitOfMeasurement>("select * from unitofmeasurement where uomid = ?", uomId)
                    .FirstOrDefault();
            }
        }

        
    }
}
