/*
 * Keeps one SQLite connection to the offline store, shared through static fields by every
 * data-access class derived from this one and guarded by one shared lock. The database file sits
 * in an offlinestorage folder under the app data directory. CreateTables brings the schema up to
 * date table by table: it first adds any column the current code expects, then reads row 1, and if
 * a step throws it lets sqlite-net create the table. checkForColumns and ImprovedColumnCheck make
 * the column additions, and ResetConnection swaps in a fresh connection that every caller then
 * shares.
 */
using SQLite;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace Core.Data
{
    public class BaseDataAccess
    {
        /// <summary>
        /// Every derived class locks this same object around its use of BaseConn, so all reads and
        /// writes on the shared connection run one at a time. Monitor locks are re-entrant, so a
        /// locked method may call another method that locks again.
        /// </summary>
        protected static object locker = new object();

        /// <summary>
        /// One connection for the whole process. It is set by the first constructor call, or by
        /// CreateTables when still null, and is replaced by ResetConnection.
        /// </summary>
        protected static SQLiteConnection BaseConn;

        public BaseDataAccess()
        {
            // Only the first instance opens the connection. Later instances, including subclasses
            // such as ClaimDataAccess, reuse it.
            if (BaseConn == null)
            {
                BaseConn = new SQLiteConnection(GetDatabasePath(), true);
            }

        }

        /// <summary>
        /// Directory.CreateDirectory does nothing when the folder already exists, so this can run
        /// on every open and the folder is always there before SQLite creates the file.
        /// </summary>
        public static string GetDatabasePath()
        {
            var DATABASE_NAME = "zen_base.sqlite";


            var appDataDirectory = FileSystem.AppDataDirectory;

            Directory.CreateDirectory(Path.Combine(appDataDirectory, "offlinestorage"));
            return Path.Combine(appDataDirectory, "offlinestorage", DATABASE_NAME);
        }

        public static void checkForColumns(string tableName, string[] stringColumns, string[] columnsToFind)
        {
            lock (locker)
            {
                List<SQLiteConnection.ColumnInfo> theCols = BaseConn.GetTableInfo(tableName);
                foreach (string column in columnsToFind)
                {
                    if (theCols.Find(col => col.Name.Equals(column)) == null)
                    {
                        // Example: for offlinecyclecountitemcount, LocationName is in both arrays
                        // and is added as VARCHAR, while LocationId is added as INT.
                        if (Enumerable.Contains(stringColumns, column))
                        {
                            BaseConn.Execute($"ALTER TABLE {tableName} ADD COLUMN {column} VARCHAR NOT NULL DEFAULT ''");
                        }
                        else
                        {
                            BaseConn.Execute($"ALTER TABLE {tableName} ADD COLUMN {column} INT NOT NULL DEFAULT 0");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like checkForColumns, but each tuple gives the column name, its SQL type and its
        /// constraint text, and these are joined into the ALTER statement. For example
        /// ("ShippedCount", "REAL", "NOT NULL DEFAULT 0") adds ShippedCount REAL NOT NULL DEFAULT
        /// 0. A missing table makes the statement throw, as in checkForColumns.
        /// </summary>
        public static void ImprovedColumnCheck(string tableName, List<Tuple<string, string, string>> values)
        {
            lock (locker)
            {
                List<SQLiteConnection.ColumnInfo> theCols = BaseConn.GetTableInfo(tableName);

                foreach (Tuple<string, string, string> value in values)
                {
                    if (theCols.Find(col => col.Name.Equals(value.Item1)) == null)
                    {
                        BaseConn.Execute(
                            $"ALTER TABLE {tableName} ADD COLUMN {value.Item1} {value.Item2} {value.Item3}");
                    }
                }
            }
        }

        /// <summary>
        /// Each block below follows one pattern: add the expected columns, then call
        /// Get&lt;T&gt;(1). Get throws when the table or its row 1 is missing, so the catch also
        /// runs for a table that exists but is empty. sqlite-net's CreateTable then keeps the table
        /// and its rows and only adds missing mapped columns. An exception in one try stops only
        /// that block, and the later blocks still run.
        /// </summary>
        public static void CreateTables()
        {
            // The constructor may never have run, so the connection is opened here before anything
            // uses it.
            if (BaseConn == null)
            {
                ResetConnection();
            }

            lock (locker)
            {
                try
                {
                    // This fails when the table or its row 1 is missing, or when the table lacks a
                    // column the class has gained. The catch then creates the table or adds the
                    // column, and inserts row 1 with the defaults when there is none.
                    BaseConn.Update(BaseConn.Get<DeviceSettings>(1));
                    BaseConn.Get<DeviceSettings>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<DeviceSettings>();

                    //Insert default device settings row
                    Console.WriteLine("Created Table Device Settings");


                    var ds = new DeviceSettings();
                    ds.devicesettinsid = 1;
                    ds.enablebarcodeapplication = 1;
                    ds.enableonetoonescanning = 0;
                    ds.enablepartialorders = 0;
                    ds.enabledarkmode = 0;
                    // Find returns null instead of throwing, so the default row is inserted only
                    // when row 1 is missing. An existing row 1 whose update failed keeps its
                    // values.
                    if (BaseConn.Find<DeviceSettings>(1) == null)
                    {
                        BaseConn.Insert(ds);
                    }
                }

                //Offline Claim
                try
                {
                    // offlinecyclecountid is added as INT NOT NULL DEFAULT 0.
                    // GetOfflineCycleCountClaims in ClaimDataAccess filters on this column.
                    checkForColumns("offlineclaims", new string[] { }, new string[]
                    {
                        "offlinecyclecountid"
                    });

                    BaseConn.Get<OfflineClaims>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<OfflineClaims>();
                }

                try
                {
                    // The same companyid and whid pair is added to the two customer-order pick
                    // tables and the two transfer-order pick tables, all as INT columns.
                    checkForColumns("customerorderpick", new string[] { },
                        new string[] { "companyid", "whid" });
                    BaseConn.Get<CustomerOrderPick>(1);
                }
                catch (Exception e)
                {
                    BaseConn.CreateTable<CustomerOrderPick>();
                }

                try
                {
                    checkForColumns("customerorderpickserial", new string[] { },
                        new string[] { "companyid", "whid" });
                    BaseConn.Get<CustomerOrderPickSerial>(1);
                }
                catch (Exception e)
                {
                    BaseConn.CreateTable<CustomerOrderPickSerial>();
                }

                try
                {
                    checkForColumns("transferorderpick", new string[] { },
                        new string[] { "companyid", "whid" });

                    BaseConn.Get<TransferOrderPick>(1);
                }
                catch (Exception e)
                {
                    BaseConn.CreateTable<TransferOrderPick>();
                }

                try
                {
                    checkForColumns("transferorderpickserial", new string[] { },
                        new string[] { "companyid", "whid" });

                    BaseConn.Get<TransferOrderPickSerial>(1);
                }
                catch (Exception e)
                {
                    BaseConn.CreateTable<TransferOrderPickSerial>();
                }

                try
                {
                    checkForColumns("cyclecountlocationcomplete", new string[] { },
                        new string[]
                            { "companyid", "offlinecyclecountid", "offlinecyclecountlocationid", "locationid" });
                    BaseConn.Get<CycleCountLocationCount>(1);
                }
                catch (Exception e)
                {
                    BaseConn.CreateTable<CycleCountLocationCount>();
                }

                try
                {
                    // These names are mixed case, and checkForColumns compares them exactly with
                    // the stored column names.
                    checkForColumns("offlineorder", new string[] { },
                        new string[] { "CompanyId", "PickedCount", "DropShipCount", "OrderedCount", "WhId" });
                    BaseConn.Get<CycleCountLocationCount>(1);

                    // PartiallyAllocated is a nullable BOOL, a type checkForColumns cannot
                    // produce, so it gets its own ALTER.
                    if (BaseConn.GetTableInfo("offlineorder").Find(o => o.Name.Equals("PartiallyAllocated")) == null)
                    {
                        BaseConn.Execute("ALTER TABLE offlineorder ADD COLUMN PartiallyAllocated BOOL NULL");
                    }

                    BaseConn.Get<OfflineOrder>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<OfflineOrder>();
                }

                //Offline Order
                try
                {
                    // Tables with no added columns need only the Get probe, and the catch creates
                    // them when they are missing or empty.
                    BaseConn.Get<OfflineCustomerOrderItem>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<OfflineCustomerOrderItem>();
                }

                try
                {
                    BaseConn.Get<OfflineTransferOrderItem>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<OfflineTransferOrderItem>();
                }

                //Offline Serial
                try
                {
                    BaseConn.Get<OfflineSerial>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<OfflineSerial>();
                }

                try
                {
                    // Both checks use one read of the column list, which is enough because they
                    // add different columns. MadeOffline gets NOT NULL DEFAULT 0, so existing rows
                    // hold false, while NotifyEmail is left nullable.
                    List<SQLiteConnection.ColumnInfo> theCols = BaseConn.GetTableInfo("offlinecyclecount");


                    if (theCols.Find(cc => cc.Name.Equals("MadeOffline")) == null)
                    {
                        BaseConn.Execute("ALTER TABLE offlinecyclecount ADD COLUMN MadeOffline BOOLEAN NOT NULL DEFAULT 0");
                    }

                    if (theCols.Find(cc => cc.Name.Equals("NotifyEmail")) == null)
                    {
                        BaseConn.Execute("ALTER TABLE offlinecyclecount ADD COLUMN NotifyEmail VARCHAR(80)");
                    }


                    BaseConn.Get<OfflineCycleCount>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<OfflineCycleCount>();
                }

                //Offline Cycle Count Location
                try
                {
                    // Same inline pattern, here for two INT columns that each default to 0 in
                    // existing rows.
                    List<SQLiteConnection.ColumnInfo> theCols = BaseConn.GetTableInfo("offlinecyclecountlocation");

                    SQLiteConnection.ColumnInfo addColumnCompanyId = theCols.Find(cc => cc.Name.Equals("CompanyId"));

                    SQLiteConnection.ColumnInfo addColumnOffCCId =
                        theCols.Find(cc => cc.Name.Equals("OfflineCycleCountId"));

                    if (addColumnCompanyId == null)
                    {
                        BaseConn.Execute("ALTER TABLE offlinecyclecountlocation ADD COLUMN CompanyId INT NOT NULL DEFAULT 0");
                    }

                    if (addColumnOffCCId == null)
                    {
                        BaseConn.Execute(
                            "ALTER TABLE offlinecyclecountlocation ADD COLUMN OfflineCycleCountId INT NOT NULL DEFAULT 0");
                    }


                    BaseConn.Get<OfflineCycleCountLocation>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<OfflineCycleCountLocation>();
                }

                try
                {
                    checkForColumns("offlinestockadjustment", new string[] { },
                        new string[] { "CompanyId", "OfflineInvItemId" });
                    BaseConn.Get<OfflineStockAdjustment>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<OfflineStockAdjustment>();
                }

                try
                {
                    checkForColumns("offlinecyclecountitemcount", new string[] { "LocationName" },
                        new string[]
                        {
                            "OfflineStockAdjustementId", "LocationId", "LocationName",
                            "CompanyId"
                        });
                    BaseConn.Get<OfflineCycleCountItemCount>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<OfflineCycleCountItemCount>();
                }

                try
                {
                    checkForColumns("offlineitemmaster", new string[] { },
                        new string[]
                        {
                            "CompanyId", "OfflineCycleCountLocationId", "OfflineCycleCountId"
                        });
                    BaseConn.Get<OfflineItemMaster>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<OfflineItemMaster>();
                }

                //Transfer Order
                try
                {
                    checkForColumns("transferorderreceiveoffline", new string[] { }, new string[] { "Shipped" });
                    BaseConn.Get<TransferOrderReceiveOffline>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<TransferOrderReceiveOffline>();
                }

                try
                {
                    BaseConn.Get<TagOffline>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<TagOffline>();
                }

                try
                {
                    List<Tuple<string, string, string>> tuples = new List<Tuple<string, string, string>>();
                    tuples.Add(new Tuple<string, string, string>("ShippedCount", "REAL", "NOT NULL DEFAULT 0"));

                    ImprovedColumnCheck("transferorderitemreceiveoffline", tuples);
                    BaseConn.Get<TransferOrderItemReceiveOffline>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<TransferOrderItemReceiveOffline>();
                }

                try
                {
                    BaseConn.Get<OfflineTransferOrderRequest>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<OfflineTransferOrderRequest>();
                }

                try
                {
                    BaseConn.Get<OfflineTransferOrderRequestItems>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<OfflineTransferOrderRequestItems>();
                }


                try
                {
                    BaseConn.Get<EditedOfflineTransferOrderRequest>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<EditedOfflineTransferOrderRequest>();
                }

                try
                {
                    BaseConn.Get<InvItemsRestObject>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<InvItemsRestObject>();
                }

                try
                {
                    BaseConn.Get<SimpleSerialObject>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<SimpleSerialObject>();
                }

                try
                {
                    BaseConn.Get<OfflineRemovedCycleCountLocation>(1);
                }
                catch (Exception)
                {
                    BaseConn.CreateTable<OfflineRemovedCycleCountLocation>();
                }
            }
        }


        /// <summary>
        /// Replaces the shared connection under the lock, so no other locked call is in the middle
        /// of a query when it changes. Because the field is static, every subclass uses the new
        /// connection from then on.
        /// </summary>
        public static void ResetConnection()
        {
            lock (locker)
            {
                BaseConn = new SQLiteConnection(GetDatabasePath(), true);
                return;
            }
        }
    }
}
