using SQLite;

namespace Core.Data
{
    /// <summary>
    /// The device's settings: row 1 of zen_base (App.Settings). Flags are stored as 0 or 1.
    /// </summary>
    public class DeviceSettings
    {
        /// <summary>
        /// Always 1; BaseDataAccess.CreateTables inserts the row.
        /// </summary>
        [PrimaryKey]
        public int devicesettinsid { get; set; }

        public int enablebarcodeapplication { get; set; }

        public int enableonetoonescanning { get; set; }

        public int enablepartialorders { get; set; }

        public int enabledarkmode { get; set; }

        /// <summary>
        /// The company whose databases are used: they live in the folder named by this id.
        /// </summary>
        public int lastcompanyid { get; set; }

        /// <summary>
        /// UTC time of the last database download.
        /// </summary>
        public DateTime lastsync { get; set; }

        /// <summary>
        /// Base address of the server, without a path, e.g. https://app.example.com.
        /// </summary>
        public string webserviceurl { get; set; }
    }
}
