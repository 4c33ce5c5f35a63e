/*
 * Holds one shared connection to the company's inventory database, opened from the folder named by
 * the last company id. It reads stock lines and serials for the offline inventory, par-level and
 * stock-adjust lists. Receipts made without a purchase order are written to change tables; these
 * are counted, copied into a separate slim file for upload, and emptied once sent, in that order.
 * Queries run under locker, while matching rows to item masters and location names happens on the
 * copied rows after the lock is released.
 */
using Core.Rest;
using SQLite;
using System.Linq;

namespace Core.Data
{
    /// <summary>
    /// The zen_inventory connection: stock lines, serials and cycle counts of the company. All
    /// subclasses share the static connection and lock; take locker around every use of
    /// InventoryConn.
    /// </summary>
    public class InventoryDataAccess
    {
        #region nested tables

        /// <summary>
        /// Maps only the listed columns of the downloaded cyclecount table.
        /// </summary>
        [Table("cyclecount")]
        public class CycleCount
        {
            [PrimaryKey]
            public int ccid { get; set; }

            public int whid { get; set; }

            public int userid { get; set; }

            public int claimerid { get; set; }

            public DateTime datestarted { get; set; }
        }

        [Table("cyclecountlocation")]
        public class CycleCountLocation
        {
            public int ccid { get; set; }

            public int invlocid { get; set; }
        }

        /// <summary>
        /// A serial number of a stock line (invitemid); reserved once picked for an order.
        /// </summary>
        [Table("serials")]
        public class Serial
        {
            [PrimaryKey]
            public int serialid { get; set; }

            public int invitemid { get; set; }

            public string serialno { get; set; }

            public int reservefororderid { get; set; }

            public int reservefortransferid { get; set; }
        }

        #endregion

        #region instance variables

        protected static object locker = new object();

        /// <summary>
        /// Null until ResetConnection runs, and null again after CloseConnection. Most methods use
        /// it without a null check, so the constructor, GetVersion or ResetConnection must have
        /// opened it first.
        /// </summary>
        protected static SQLiteConnection InventoryConn;

        /// <summary>
        /// Tables holding local changes; CreateSlimDatabase copies them for upload.
        /// </summary>
        static readonly string[] ChangeTables = { "receivednopoitem", "receivednoposerial", "receivedserial" };

        #endregion

        /// <summary>
        /// Creating any instance opens the shared connection when none is open; an open one is
        /// kept.
        /// </summary>
        public InventoryDataAccess()
        {
            if (InventoryConn == null)
            {
                ResetConnection();
            }
        }

        #region connection

        /// <summary>
        /// zen_inventory.sqlite in the company folder, or with slim the file of local changes
        /// that SyncManager uploads.
        /// </summary>
        public static string GetDatabasePath(bool slim)
        {
            // The main file and the slim file sit side by side: with lastcompanyid 42 they are
            // AppDataDirectory/42/zen_inventory.sqlite and
            // AppDataDirectory/42/zen_inventory_slim.sqlite.
            string filename = slim ? "zen_inventory_slim.sqlite" : "zen_inventory.sqlite";

            var dir = FileSystem.AppDataDirectory;

            var path = App.Settings.lastcompanyid.ToString();

            // Creates the company folder when it is missing, so the connection and the slim file
            // have a folder to live in; an existing folder is left as is.
            Directory.CreateDirectory(Path.Combine(dir, path));

            return Path.Combine(dir, path, filename);
        }

        /// <summary>
        /// Reads the user_version number from the database header; any failure, such as a file that
        /// cannot be opened, yields 0.
        /// </summary>
        public static int GetVersion()
        {
            try
            {
                if (InventoryConn == null)
                {
                    ResetConnection();
                }
                lock (locker)
                {
                    return InventoryConn.ExecuteScalar<int>("PRAGMA user_version");
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Opens the file afresh. The change tables are the app's own, so they are created when
        /// a downloaded file lacks them.
        /// </summary>
        public static void ResetConnection()
        {
            lock (locker)
            {
                // Replaces the static connection with a new one on the current company's path, so
                // a change of lastcompanyid takes effect only after a reset.
                InventoryConn = new SQLiteConnection(GetDatabasePath(false));
                InventoryConn.CreateTable<ReceivedNoPoItem>();
                InventoryConn.CreateTable<ReceivedNoPoSerial>();
                InventoryConn.CreateTable<ReceivedSerial>();
            }
        }

        public static void CloseConnection()
        {
            if (InventoryConn != null)
            {
                lock (locker)
                {
                    InventoryConn.Close();
                    InventoryConn = null;
                }
            }
        }

        #endregion

        #region local changes

        public static int GetChangesCount()
        {
            lock (locker)
            {
                // Total rows over the three change tables; 0 means nothing is waiting to be
                // uploaded.
                return ChangeTables.Sum(table => InventoryConn.ExecuteScalar<int>($"select count(*) from {table}"));
            }
        }

        /// <summary>
        /// Writes a new slim database holding a copy of each change table.
        /// </summary>
        public static void CreateSlimDatabase()
        {
            string slimPath = GetDatabasePath(true);
            // The old slim file is removed first, because create table fails when the table
            // already exists in the attached file.
            File.Delete(slimPath);

            lock (locker)
            {
                // The slim file is attached to the open connection so each table can be copied
                // with one statement; create table as select copies rows and columns but not keys
                // or constraints.
                InventoryConn.Execute("attach database ? as slim", slimPath);
                foreach (string table in ChangeTables)
                {
                    InventoryConn.Execute($"create table slim.{table} as select * from {table}");
                }
                // Detached so that the next call can attach the name slim again.
                InventoryConn.Execute("detach database slim");
            }
        }

        /// <summary>
        /// Stores a receipt without a purchase order as local changes, to be uploaded.
        /// </summary>
        public static void InsertReceivedNoPo(List<ReceivedNoPoItem> items, List<ReceivedNoPoSerial> serials)
        {
            lock (locker)
            {
                // Both lists are inserted under one lock, so no other method of this class sees
                // the items without their serials.
                InventoryConn.InsertAll(items);
                InventoryConn.InsertAll(serials);
            }
        }

        /// <summary>
        /// Empties the change tables once they are uploaded.
        /// </summary>
        public static void PurgeChanges()
        {
            lock (locker)
            {
                foreach (string table in ChangeTables)
                {
                    // Removes every row of each table, so changes not yet copied by
                    // CreateSlimDatabase and uploaded are gone.
                    InventoryConn.Execute($"delete from {table}");
                }
            }
        }

        #endregion

        #region stock

        public static InvItem GetInvItemByInvItemId(int invItemId)
        {
            lock (locker)
            {
                // First match, or null when no line has this id.
                return InventoryConn.Query<InvItem>("select * from invitem where invitemid = ?", invItemId).FirstOrDefault();
            }
        }

        public static InvItem GetInvItemByOfflineInvItemId(int offlineInvItemId)
        {
            lock (locker)
            {
                // Lines made on the device are found by offlineinvitemid, the id InsertNewInvItem
                // returns.
                return InventoryConn.Query<InvItem>("select * from invitem where offlineinvitemid = ?", offlineInvItemId).FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns the new line's offlineinvitemid.
        /// </summary>
        public static int InsertNewInvItem(InvItem invItem)
        {
            lock (locker)
            {
                InventoryConn.Insert(invItem);
                // Read from the object after Insert, so it is the value the row was stored with.
                return invItem.offlineinvitemid;
            }
        }

        public static double GetInventoryFromWarehouse(int whid, int imasterid)
        {
            lock (locker)
            {
                // Sums the stock over all locations and lots of the item in the warehouse.
                return InventoryConn.ExecuteScalar<double>("select sum(stockquantity) from invitem where whid = ? and imasterid = ?", whid, imasterid);
            }
        }

        /// <summary>
        /// One line per item whose stock at its warehouse is below its par level, with the
        /// quantity that would bring it back up.
        /// </summary>
        public static List<InvItem> GetInventoryBelowParLevelForWarhouse(List<ItemMasterWh> itemMasterWhs)
        {
            List<InvItem> belowPar = new List<InvItem>();

            // Items without a par level above 0 are skipped, and each remaining item costs one sum
            // query. Par 10 with stock 4 gives requestCount 6; stock of 10 or more gives no line.
            foreach (ItemMasterWh imwh in itemMasterWhs.Where(imwh => imwh.parlevel > 0))
            {
                double stock = GetInventoryFromWarehouse(imwh.warehouseid, imwh.imasterid);

                if (stock < imwh.parlevel)
                {
                    belowPar.Add(new InvItem
                    {
                        imasterid = imwh.imasterid,
                        whid = imwh.warehouseid,
                        stockquantity = stock,
                        parlevel = imwh.parlevel,
                        requestCount = imwh.parlevel - stock
                    });
                }
            }

            return belowPar;
        }

        /// <summary>
        /// The offline inventory list: one row per item in stock at the user's warehouse, by SKU as
        /// the server lists them.
        /// </summary>
        public static List<InventoryItem> GetInventoryItems()
        {
            List<InvItem> stock;
            lock (locker)
            {
                // One row per item with its total in the warehouse; items whose total is 0 or less
                // are dropped by the having clause.
                stock = InventoryConn.Query<InvItem>("select imasterid, sum(stockquantity) as stockquantity from invitem where whid = ? group by imasterid having sum(stockquantity) > 0", App.LoggedInUser.whid);
            }

            Dictionary<int, ItemMaster> itemMasters = ItemMasterDataAccess.GetItemMasters().ToDictionary(im => im.imasterid);
            List<InventoryItem> items = new List<InventoryItem>();

            // Stock of items with no item master is left out, and missing text fields become empty
            // strings.
            foreach (InvItem line in stock.Where(line => itemMasters.ContainsKey(line.imasterid)))
            {
                ItemMaster im = itemMasters[line.imasterid];
                items.Add(new InventoryItem
                {
                    IMasterId = im.imasterid,
                    SKU = im.imastersku ?? "",
                    Description = im.imasterdesc ?? "",
                    Category = "",
                    UPC = im.imasterupc ?? "",
                    LotNumber = "",
                    InStock = line.stockquantity,
                    Userfield1 = im.userfield1 ?? "",
                    Userfield2 = im.userfield2 ?? "",
                    Userfield3 = im.userfield3 ?? "",
                    Userfield4 = im.userfield4 ?? "",
                    Userfield5 = im.userfield5 ?? ""
                });
            }

            // Ordinal order compares character codes, so SKUs starting with capital letters come
            // before lowercase ones, e.g. Z9 before a1.
            return items.OrderBy(i => i.SKU, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// The locations of the user's warehouse that hold the item.
        /// </summary>
        public static List<InventoryItemLocation> GetInventoryItemLocations(int imasterid)
        {
            List<InvItem> stock;
            lock (locker)
            {
                // Totals per location of the item; a location id missing from the warehouse's
                // locations gets an empty name.
                stock = InventoryConn.Query<InvItem>("select invlocationid, sum(stockquantity) as stockquantity from invitem where whid = ? and imasterid = ? group by invlocationid having sum(stockquantity) > 0", App.LoggedInUser.whid, imasterid);
            }

            Dictionary<int, string> locationNames = LocationDataAccess.GetLocationsForWarehouse(App.LoggedInUser.whid).ToDictionary(l => l.ilid, l => l.ilname);

            return stock.Select(line => new InventoryItemLocation
            {
                LocationId = line.invlocationid.ToString(),
                Location = locationNames.GetValueOrDefault(line.invlocationid, ""),
                Quantity = line.stockquantity
            }).ToList();
        }

        /// <summary>
        /// The stock lines of the item (0: of every item) at the user's warehouse, split so that
        /// each serial is a line of its own.
        /// </summary>
        public static List<InventoryStockAdjustItem> GetSplitLocationInvItems(int imasterid)
        {
            int whid = App.LoggedInUser.whid;
            List<InvItem> lines;
            List<Serial> serials;
            lock (locker)
            {
                // imasterid is bound twice: 0 makes the first test true and keeps every item,
                // while any other value keeps only that item. Only lines with stock above 0 are
                // read, while serials are read for all lines of the warehouse and matched per line
                // below.
                lines = InventoryConn.Query<InvItem>("select * from invitem where whid = ? and stockquantity > 0 and (? = 0 or imasterid = ?)", whid, imasterid, imasterid);
                serials = InventoryConn.Query<Serial>("select s.* from serials s inner join invitem i on i.invitemid = s.invitemid where i.whid = ? and (? = 0 or i.imasterid = ?)", whid, imasterid, imasterid);
            }

            Dictionary<int, ItemMaster> itemMasters = ItemMasterDataAccess.GetItemMasters().ToDictionary(im => im.imasterid);
            Dictionary<int, string> locationNames = LocationDataAccess.GetLocationsForWarehouse(whid).ToDictionary(l => l.ilid, l => l.ilname);
            List<InventoryStockAdjustItem> items = new List<InventoryStockAdjustItem>();

            foreach (InvItem line in lines)
            {
                // An item with no item master leaves im null, so Serialized is false and ClientId
                // is empty.
                itemMasters.TryGetValue(line.imasterid, out ItemMaster im);
                List<string> serialNos = serials.Where(s => s.invitemid == line.invitemid).Select(s => s.serialno).ToList();

                // A line with serials gives one row per serial with Expected 1; a line without
                // serials gives one row with an empty serial and Expected equal to its stock. So a
                // line of 3 with serials A, B and C gives three rows of 1.
                foreach (string serialNo in serialNos.Count > 0 ? serialNos : new List<string> { "" })
                {
                    items.Add(new InventoryStockAdjustItem
                    {
                        InvItemId = line.invitemid,
                        OfflineInvItemId = line.offlineinvitemid,
                        IMasterId = line.imasterid,
                        LocationId = line.invlocationid.ToString(),
                        TargetLocationId = line.targetlocationid.ToString(),
                        Location = locationNames.GetValueOrDefault(line.invlocationid, ""),
                        LotNumber = line.lotnumber ?? "",
                        SerialNo = serialNo,
                        Serialized = im != null && im.serialized == 1,
                        ExpiryDate = line.expirydate,
                        Expected = serialNos.Count > 0 ? 1 : line.stockquantity,
                        ClientId = im != null ? im.clientid.ToString() : "",
                        ClientName = ""
                    });
                }
            }

            return items;
        }

        #endregion
    }
}
