/*
 * Reads and writes row 1 of the device settings table through the base connection, opening that
 * connection first whenever it is null.
 */
namespace Core.Data
{
    public class DeviceSettingsDataAccess : BaseDataAccess
    {
        /// <summary>
        /// Row 1 of the settings table, or null when there is none.
        /// </summary>
        public static DeviceSettings GetDeviceSettings()
        {
            // Checked before the lock is taken, so the connection exists by the time it is used
            // inside.
            if (BaseConn == null)
            {
                ResetConnection();
            }

            lock (locker)
            {
                return BaseConn.Find<DeviceSettings>(1);
            }
        }

        public static void UpdateSettings(DeviceSettings settings)
        {
            if (BaseConn == null)
            {
                ResetConnection();
            }

            lock (locker)
            {
                BaseConn.Update(settings);
            }
        }
    }
}
