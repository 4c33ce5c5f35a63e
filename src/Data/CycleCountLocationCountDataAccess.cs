/*
 * Keeps cycle counts, their locations and expected item lines in the base database so they can be
 * worked on without a connection. The work done on them offline (removed locations, completed
 * location counts, stock adjustments) is queued in tables of its own; each queue is read back with
 * a Get method and emptied one row at a time with a Delete method. Convert methods turn saved rows
 * into the objects the pages use, and turn locations back into rows before an update. Every read
 * and write runs under the shared locker; methods that call each other take it again on the same
 * thread, which a C# lock allows.
 */
using Core.Rest;
using System.Linq;

namespace Core.Data
{
    /// <summary>
    /// Cycle counts kept in zen_base for offline use, and the work done on them offline
    /// (completed and removed locations, notify e-mails, stock adjustments) until it is sent.
    /// A count or location is found by its server id, or by its offline id when it has none.
    /// Every query is scoped to App.Settings.lastcompanyid.
    /// </summary>
    public class CycleCountLocationCountDataAccess : BaseDataAccess
    {
        #region cycle counts

        /// <summary>
        /// The saved counts; with madeOfflineOnly, only those created offline and not yet sent.
        /// </summary>
        public static List<CycleCount> GetOfflineCycleCounts(bool madeOfflineOnly)
        {
            // Rows are read under the lock and converted after it is released; each conversion
            // runs its own locked location query.
            List<OfflineCycleCount> counts;
            lock (locker)
            {
                // madeOfflineOnly is bound as 0 or 1. With false the first test holds and every
                // saved count of the company is returned; with true only rows with MadeOffline = 1
                // are returned.
                counts = BaseConn.Query<OfflineCycleCount>("select * from offlinecyclecount where CompanyId = ? and (? = 0 or MadeOffline = 1)",
                    App.Settings.lastcompanyid, madeOfflineOnly);
            }

            return counts.Select(ConvertOfflineToCycleCount).ToList();
        }

        public static OfflineCycleCount GetOfflineCycleCount(int cycleCountId, int offlineCycleCountId)
        {
            lock (locker)
            {
                // AND binds tighter than OR, so exactly one branch applies. cycleCountId 57
                // matches CycleCountId = 57 whatever the offline id; cycleCountId 0 with offline
                // id 3 matches offlinecyclecountid = 3. Returns null when no row matches.
                return BaseConn.Query<OfflineCycleCount>("select * from offlinecyclecount where CompanyId = ? and (CycleCountId = ? and ? > 0 or offlinecyclecountid = ? and ? = 0)",
                    App.Settings.lastcompanyid, cycleCountId, cycleCountId, offlineCycleCountId, cycleCountId).FirstOrDefault();
            }
        }

        public static void UpdateOfflineCycleCount(OfflineCycleCount cc)
        {
            lock (locker)
            {
                // Writes every column of the row by its primary key, so cc should be a row read
                // from the table (for example by GetOfflineCycleCount) and not a freshly built
                // object.
                BaseConn.Update(cc);
            }
        }

        /// <summary>
        /// Inserts the count (without its locations) and returns the saved row.
        /// </summary>
        public static OfflineCycleCount SaveClaimedCycleCountOffline(CycleCount cc)
        {
            // A missing warehouse, user or claimer is stored as id 0 with a null name.
            OfflineCycleCount offline = new OfflineCycleCount
            {
                CycleCountId = cc.CycleCountId,
                CompanyId = App.Settings.lastcompanyid,
                WarehouseId = cc.Warehouse?.WarehouseId ?? 0,
                WarehouseName = cc.Warehouse?.WarehouseName,
                UserId = cc.User?.UserId ?? 0,
                UserName = cc.User?.UserName,
                Claimed = cc.Claimed,
                ClaimerUserId = cc.Claimer?.UserId ?? 0,
                ClaimerUserName = cc.Claimer?.UserName,
                DateStarted = cc.DateStarted,
                InProgress = cc.InProgress,
                Completed = cc.Completed,
                Approved = cc.Approved,
                MadeOffline = cc.MadeOffline,
                LocationCount = cc.LocationCount,
                CompletedLocationCount = cc.CompletedLocationCount
            };

            lock (locker)
            {
                BaseConn.Insert(offline);
            }

            return offline;
        }

        /// <summary>
        /// The count as the pages use it, with its saved locations.
        /// </summary>
        public static CycleCount ConvertOfflineToCycleCount(OfflineCycleCount cc)
        {
            // Warehouse, User and Claimer are always new objects, never null, so an unclaimed
            // count gives a Claimer with UserId 0. The locations come from
            // GetOfflineCycleCountLocations with completed ones included, matched by the same
            // server-or-offline id rule.
            return new CycleCount
            {
                CycleCountId = cc.CycleCountId,
                OfflineCycleCountId = cc.offlinecyclecountid,
                Company = new CompanyMini { CompanyId = cc.CompanyId },
                Warehouse = new WarehouseMini { WarehouseId = cc.WarehouseId, WarehouseName = cc.WarehouseName },
                User = new UserMini { UserId = cc.UserId, UserName = cc.UserName },
                Claimer = new UserMini { UserId = cc.ClaimerUserId, UserName = cc.ClaimerUserName },
                Claimed = cc.Claimed,
                DateStarted = cc.DateStarted,
                InProgress = cc.InProgress,
                Completed = cc.Completed,
                Approved = cc.Approved,
                MadeOffline = cc.MadeOffline,
                LocationCount = cc.LocationCount,
                CompletedLocationCount = cc.CompletedLocationCount,
                CycleCountLocations = GetOfflineCycleCountLocations(cc.CycleCountId, cc.offlinecyclecountid, true)
            };
        }

        /// <summary>
        /// Removes the saved counts with their locations, except counts created offline that
        /// are not sent yet. Work queued offline stays.
        /// </summary>
        public static void DeleteAllOfflineCycleCounts()
        {
            // The three deletes run in this order because the first two find their rows through
            // subqueries on offlinecyclecountlocation and offlinecyclecount. Deleting locations or
            // counts first would leave their item lines with nothing to match, and those lines
            // would stay behind.
            lock (locker)
            {
                int companyId = App.Settings.lastcompanyid;
                BaseConn.Execute("delete from offlineitemmaster where CompanyId = ? and OfflineCycleCountLocationId in (select OfflineCycleCountLocationId from offlinecyclecountlocation where CompanyId = ? and OfflineCycleCountId not in (select offlinecyclecountid from offlinecyclecount where MadeOffline = 1))", companyId, companyId);
                BaseConn.Execute("delete from offlinecyclecountlocation where CompanyId = ? and OfflineCycleCountId not in (select offlinecyclecountid from offlinecyclecount where MadeOffline = 1)", companyId);
                // Counts with MadeOffline = 1 are kept, matching the exclusions of the two deletes
                // above.
                BaseConn.Execute("delete from offlinecyclecount where CompanyId = ? and MadeOffline = 0", companyId);
            }
        }

        public static void DeleteClaimedCycleCountOfflineById(int cycleCountId, int offlineCycleCountId)
        {
            // Looked up before the locations are deleted. It may be null, in which case only the
            // locations are removed.
            OfflineCycleCount cc = GetOfflineCycleCount(cycleCountId, offlineCycleCountId);

            lock (locker)
            {
                // Completed locations are included so none is left behind; each removal deletes
                // the location's item lines and then the location.
                foreach (CycleCountLocation location in GetOfflineCycleCountLocations(cycleCountId, offlineCycleCountId, true))
                {
                    DeleteClaimedCycleCountLocationOfflineById(cycleCountId, location.CycleCountLocationId, offlineCycleCountId, location.OfflineCycleCountLocationId);
                }

                if (cc != null)
                {
                    BaseConn.Delete(cc);
                }
            }
        }

        /// <summary>
        /// True when at most one location of the count is still to be counted.
        /// </summary>
        public static bool LastLocationInCycleCount(int cycleCountId, int offlineCycleCountId)
        {
            lock (locker)
            {
                // Counts the rows still open (Completed = 0) for the count. With 2 open the result
                // is false; with 1 (the location being finished) or 0 it is true.
                return BaseConn.ExecuteScalar<int>("select count(*) from offlinecyclecountlocation where CompanyId = ? and Completed = 0 and (CycleCountId = ? and ? > 0 or OfflineCycleCountId = ? and ? = 0)",
                    App.Settings.lastcompanyid, cycleCountId, cycleCountId, offlineCycleCountId, cycleCountId) <= 1;
            }
        }

        public static void UpdateNotifyEmail(string email, int offlineCycleCountId)
        {
            lock (locker)
            {
                // Matches only by offline id, so a count that has a server id is reached through
                // its offlinecyclecountid as well; when no row matches, nothing changes.
                BaseConn.Execute("update offlinecyclecount set NotifyEmail = ? where CompanyId = ? and offlinecyclecountid = ?",
                    email, App.Settings.lastcompanyid, offlineCycleCountId);
            }
        }

        #endregion

        #region locations

        /// <summary>
        /// The count's saved locations with their expected lines (0, 0: of every count);
        /// completed ones only with includeCompleted.
        /// </summary>
        public static List<CycleCountLocation> GetOfflineCycleCountLocations(int cycleCountId, int offlineCycleCountId, bool includeCompleted)
        {
            lock (locker)
            {
                // The id test has three branches: cycleCountId above 0 matches by server id;
                // cycleCountId 0 with an offline id above 0 matches by offline id; both 0 match
                // every location of the company. includeCompleted is bound as 0 or 1, so false
                // keeps only rows with Completed = 0.
                List<OfflineCycleCountLocation> locations = BaseConn.Query<OfflineCycleCountLocation>(
                    "select * from offlinecyclecountlocation where CompanyId = ? and (? = 1 or Completed = 0) and (CycleCountId = ? and ? > 0 or OfflineCycleCountId = ? and ? = 0 and ? > 0 or ? = 0 and ? = 0)",
                    App.Settings.lastcompanyid, includeCompleted, cycleCountId, cycleCountId, offlineCycleCountId, cycleCountId, offlineCycleCountId, cycleCountId, offlineCycleCountId);

                // Each location's expected lines are read with a query of their own, inside the
                // same lock, by the location's offline id.
                return locations.Select(l => new CycleCountLocation
                {
                    CycleCountLocationId = l.CycleCountLocationId,
                    CycleCountId = l.CycleCountId,
                    OfflineCycleCountId = l.OfflineCycleCountId,
                    OfflineCycleCountLocationId = l.OfflineCycleCountLocationId,
                    Completed = l.Completed,
                    Location = new LocationMini { Id = l.LocationId, Name = l.LocationName },
                    Items = BaseConn.Query<OfflineItemMaster>("select * from offlineitemmaster where OfflineCycleCountLocationId = ?", l.OfflineCycleCountLocationId)
                        .Select(i => new Rest.ItemMaster
                        {
                            IMasterId = i.IMasterId,
                            SKU = i.SKU,
                            Description = i.Description,
                            UOM = i.UOM,
                            LotNumber = i.LotNumber,
                            Serial = i.Serial,
                            ExpirationDate = i.ExpirationDate,
                            Expected = i.Expected,
                            Found = i.Found,
                            Damaged = i.Damaged,
                            Anomaly = i.Anomaly
                        }).ToList()
                }).ToList();
            }
        }

        /// <summary>
        /// The saved location: by its offline id when given, else by its server id.
        /// </summary>
        public static OfflineCycleCountLocation GetOfflineCycleCountLocation(int cycleCountLocationId, int cycleCountId, int offlineCycleCountId, int offlineCycleCountLocationId)
        {
            lock (locker)
            {
                // The offline location id wins when it is above 0. Offline id 9 matches
                // OfflineCycleCountLocationId = 9; offline id 0 with server id 120 matches
                // CycleCountLocationId = 120. The two count ids are not part of the query.
                return BaseConn.Query<OfflineCycleCountLocation>("select * from offlinecyclecountlocation where CompanyId = ? and (OfflineCycleCountLocationId = ? and ? > 0 or CycleCountLocationId = ? and ? = 0)",
                    App.Settings.lastcompanyid, offlineCycleCountLocationId, offlineCycleCountLocationId, cycleCountLocationId, offlineCycleCountLocationId).FirstOrDefault();
            }
        }

        /// <summary>
        /// Copies the location's fields into offline (a new row when it is null).
        /// </summary>
        public static OfflineCycleCountLocation ConvertCycleCountLocationToOffline(CycleCountLocation ccLocation, OfflineCycleCountLocation offline)
        {
            // A given row keeps its own primary key and CompanyId; only the six fields below are
            // overwritten, so the result can be passed to UpdateOfflineCycleCountLocation to
            // change the same row. A missing Location gives LocationId 0 and a null name.
            offline ??= new OfflineCycleCountLocation { CompanyId = App.Settings.lastcompanyid };
            offline.CycleCountLocationId = ccLocation.CycleCountLocationId;
            offline.CycleCountId = ccLocation.CycleCountId;
            offline.OfflineCycleCountId = ccLocation.OfflineCycleCountId;
            offline.Completed = ccLocation.Completed;
            offline.LocationId = ccLocation.Location?.Id ?? 0;
            offline.LocationName = ccLocation.Location?.Name;
            return offline;
        }

        /// <summary>
        /// Stores the location and replaces its expected lines with items.
        /// </summary>
        public static void UpdateOfflineCycleCountLocation(OfflineCycleCountLocation offline, List<Rest.ItemMaster> items)
        {
            lock (locker)
            {
                // Lines are deleted and written anew rather than matched, so lines missing from
                // items are dropped; with null or empty items the location keeps no lines.
                BaseConn.Update(offline);
                BaseConn.Execute("delete from offlineitemmaster where OfflineCycleCountLocationId = ?", offline.OfflineCycleCountLocationId);
                SaveItems(offline, items);
            }
        }

        public static void SaveClaimedCycleCountLocation(CycleCountLocation ccLocation)
        {
            lock (locker)
            {
                // Converted into a new row for the current company; its item lines are written
                // only after the insert so they can carry the row's id.
                OfflineCycleCountLocation offline = ConvertCycleCountLocationToOffline(ccLocation, null);
                BaseConn.Insert(offline);
                // Passes the stored row's id back to the caller's location, so later lookups by
                // offline location id find this row.
                ccLocation.OfflineCycleCountLocationId = offline.OfflineCycleCountLocationId;
                SaveItems(offline, ccLocation.Items);
            }
        }

        static void SaveItems(OfflineCycleCountLocation offline, List<Rest.ItemMaster> items)
        {
            // A null list is treated as empty and nothing is inserted. Each line is tied to its
            // location by the offline location id and to its count by the offline count id.
            foreach (Rest.ItemMaster item in items ?? new List<Rest.ItemMaster>())
            {
                BaseConn.Insert(new OfflineItemMaster
                {
                    CompanyId = offline.CompanyId,
                    OfflineCycleCountLocationId = offline.OfflineCycleCountLocationId,
                    OfflineCycleCountId = offline.OfflineCycleCountId,
                    IMasterId = item.IMasterId,
                    SKU = item.SKU,
                    Description = item.Description,
                    UOM = item.UOM,
                    LotNumber = item.LotNumber,
                    Serial = item.Serial,
                    ExpirationDate = item.ExpirationDate,
                    Expected = item.Expected,
                    Found = item.Found,
                    Damaged = item.Damaged,
                    Anomaly = item.Anomaly
                });
            }
        }

        public static bool IsCycleCountLocationSavedOffline(int cycleCountLocationId, int offlineCycleCountLocationId)
        {
            // The lookup matches only on the location ids, so zeros stand in for the count ids.
            // The result is true when a row is found by offline id (above 0), or else by server
            // id.
            return GetOfflineCycleCountLocation(cycleCountLocationId, 0, 0, offlineCycleCountLocationId) != null;
        }

        public static void DeleteClaimedCycleCountLocationOfflineById(int cycleCountId, int cycleCountLocationId, int offlineCycleCountId, int offlineCycleCountLocationId)
        {
            lock (locker)
            {
                // Found by offline location id when it is above 0, else by server id; nothing
                // happens when there is no such row.
                OfflineCycleCountLocation location = GetOfflineCycleCountLocation(cycleCountLocationId, cycleCountId, offlineCycleCountId, offlineCycleCountLocationId);
                if (location != null)
                {
                    // Item lines go first, keyed by the row's own offline id, so they are not left
                    // without their location.
                    BaseConn.Execute("delete from offlineitemmaster where OfflineCycleCountLocationId = ?", location.OfflineCycleCountLocationId);
                    BaseConn.Delete(location);
                }
            }
        }

        /// <summary>
        /// Queues the removal of a location from its count; the saved count has one location less.
        /// </summary>
        public static void AddRemoveCycleCountLocation(int cycleCountId, int cycleCountLocationId, int offlineCycleCountId, int offlineCycleCountLocationId)
        {
            lock (locker)
            {
                // Uses the same server-or-offline id rule as GetOfflineCycleCount; the saved
                // location row itself is not deleted here.
                BaseConn.Execute("update offlinecyclecount set LocationCount = LocationCount - 1 where CompanyId = ? and (CycleCountId = ? and ? > 0 or offlinecyclecountid = ? and ? = 0)",
                    App.Settings.lastcompanyid, cycleCountId, cycleCountId, offlineCycleCountId, cycleCountId);
                // The removal keeps all four ids, so it can be matched whether the count and
                // location have server ids or only offline ones. These rows are listed by
                // GetRemovedCycleCountLocations and dropped one at a time by
                // DeleteRemovedCycleCountLocation.
                BaseConn.Insert(new OfflineRemovedCycleCountLocation
                {
                    CompanyId = App.Settings.lastcompanyid,
                    CycleCountId = cycleCountId,
                    CycleCountLocationId = cycleCountLocationId,
                    OfflineCycleCountId = offlineCycleCountId,
                    OfflineCycleCountLocationId = offlineCycleCountLocationId
                });
            }
        }

        public static List<OfflineRemovedCycleCountLocation> GetRemovedCycleCountLocations()
        {
            lock (locker)
            {
                return BaseConn.Query<OfflineRemovedCycleCountLocation>("select * from OfflineRemovedCycleCountLocation where CompanyId = ?", App.Settings.lastcompanyid);
            }
        }

        public static void DeleteRemovedCycleCountLocation(int offlineRemovedCycleCountLocationId)
        {
            lock (locker)
            {
                // Deletes by primary key; an id with no row deletes nothing.
                BaseConn.Delete<OfflineRemovedCycleCountLocation>(offlineRemovedCycleCountLocationId);
            }
        }

        #endregion

        #region completed locations

        /// <summary>
        /// Queues the counts of a location completed offline.
        /// </summary>
        public static void SaveCycleCountLocationCountFromRest(CycleCountLocation ccLocation, List<CycleCountItemCount> items)
        {
            lock (locker)
            {
                // The header is inserted before the item counts, because each count row is tied to
                // it by cyclecountlocationcountid, read back after the insert. A missing Location
                // gives locationid 0.
                CycleCountLocationCount complete = new CycleCountLocationCount
                {
                    companyid = App.Settings.lastcompanyid,
                    cyclecountid = ccLocation.CycleCountId,
                    cyclecountlocationid = ccLocation.CycleCountLocationId,
                    offlinecyclecountid = ccLocation.OfflineCycleCountId,
                    offlinecyclecountlocationid = ccLocation.OfflineCycleCountLocationId,
                    locationid = ccLocation.Location?.Id ?? 0
                };
                BaseConn.Insert(complete);

                // items must not be null here, since a foreach over null throws, unlike SaveItems
                // which treats null as empty.
                foreach (CycleCountItemCount item in items)
                {
                    BaseConn.Insert(new OfflineCycleCountItemCount
                    {
                        CompanyId = complete.companyid,
                        CycleCountLocationCountId = complete.cyclecountlocationcountid,
                        LocationId = complete.locationid,
                        LocationName = ccLocation.Location?.Name ?? "",
                        IMasterId = item.IMasterId,
                        LotNumber = item.LotNumber,
                        Serial = item.Serial,
                        ExpirationDate = item.ExpirationDate,
                        Expected = item.Expected,
                        Found = item.Found,
                        Damaged = item.Damaged
                    });
                }
            }
        }

        public static List<CycleCountLocationCount> GetCompletedCycleCountLocations()
        {
            lock (locker)
            {
                // Returns headers only; the counted lines are read per header with
                // GetCycleCountItemCounts.
                return BaseConn.Query<CycleCountLocationCount>("select * from cyclecountlocationcomplete where companyid = ?", App.Settings.lastcompanyid);
            }
        }

        /// <summary>
        /// The counted lines of a location completed offline.
        /// </summary>
        public static List<CycleCountItemCount> GetCycleCountItemCounts(int cycleCountLocationCountId)
        {
            lock (locker)
            {
                // Matched only by header id, without a company test.
                return BaseConn.Query<OfflineCycleCountItemCount>("select * from offlinecyclecountitemcount where CycleCountLocationCountId = ?", cycleCountLocationCountId)
                    .Select(i => new CycleCountItemCount
                    {
                        IMasterId = i.IMasterId,
                        LotNumber = i.LotNumber,
                        Serial = i.Serial,
                        ExpirationDate = i.ExpirationDate,
                        Expected = i.Expected,
                        Found = i.Found,
                        Damaged = i.Damaged
                    }).ToList();
            }
        }

        public static void DeleteCompletedCycleCountLocation(int cycleCountLocationCountId)
        {
            lock (locker)
            {
                // Counted lines are deleted first, then the header by primary key, so no line
                // outlives its header.
                BaseConn.Execute("delete from offlinecyclecountitemcount where CycleCountLocationCountId = ?", cycleCountLocationCountId);
                BaseConn.Delete<CycleCountLocationCount>(cycleCountLocationCountId);
            }
        }

        #endregion

        #region stock adjustments

        /// <summary>
        /// Queues a stock adjustment: its keys in offlinestockadjustment, its counted line in
        /// offlinecyclecountitemcount.
        /// </summary>
        public static void SaveStockAdjustmentOffline(StockAdjustment sa)
        {
            lock (locker)
            {
                // The adjustment is split over two tables. Keys and flags go here; quantities,
                // lot, serial and expiry go in a line of offlinecyclecountitemcount tied to this
                // row by OfflineStockAdjustementId.
                OfflineStockAdjustment offline = new OfflineStockAdjustment
                {
                    CompanyId = App.Settings.lastcompanyid,
                    InvItemId = sa.InvItemId,
                    OfflineInvItemId = sa.OfflineInvItemId,
                    Unexpected = sa.Unexpected,
                    ClientId = sa.ClientId
                };
                BaseConn.Insert(offline);
                // The new id is written back into sa and then used to tie the line to this row.
                sa.StockAdjustmentId = offline.StockAdjustmentId;

                // No location name is stored for adjustments, and no header id of a completed
                // location is set.
                BaseConn.Insert(new OfflineCycleCountItemCount
                {
                    CompanyId = offline.CompanyId,
                    OfflineStockAdjustementId = offline.StockAdjustmentId,
                    LocationId = sa.LocationId,
                    LocationName = "",
                    IMasterId = sa.ItemId,
                    LotNumber = sa.LotNumber,
                    Serial = sa.SerialNumber,
                    ExpirationDate = sa.ExpirationDate,
                    Expected = sa.Expected,
                    Found = sa.Found,
                    Damaged = sa.Damaged
                });
            }
        }

        public static List<StockAdjustment> GetStockAdjustments()
        {
            lock (locker)
            {
                // OfflineStockAdjustementId above 0 sets adjustment lines apart from the counted
                // lines of completed locations, which share this table.
                List<OfflineCycleCountItemCount> counts = BaseConn.Query<OfflineCycleCountItemCount>("select * from offlinecyclecountitemcount where CompanyId = ? and OfflineStockAdjustementId > 0", App.Settings.lastcompanyid);

                // Inner join on the adjustment id: an adjustment with no line is left out, and one
                // with two lines would give two results.
                return BaseConn.Query<OfflineStockAdjustment>("select * from offlinestockadjustment where CompanyId = ?", App.Settings.lastcompanyid)
                    .Join(counts, sa => sa.StockAdjustmentId, c => c.OfflineStockAdjustementId, (sa, c) => new StockAdjustment
                    {
                        StockAdjustmentId = sa.StockAdjustmentId,
                        InvItemId = sa.InvItemId,
                        OfflineInvItemId = sa.OfflineInvItemId,
                        ItemId = c.IMasterId,
                        LocationId = c.LocationId,
                        LotNumber = c.LotNumber,
                        ExpirationDate = c.ExpirationDate,
                        SerialNumber = c.Serial,
                        Expected = c.Expected,
                        Found = c.Found,
                        Damaged = c.Damaged,
                        Unexpected = sa.Unexpected,
                        ClientId = sa.ClientId
                    }).ToList();
            }
        }

        public static void DeleteStockAdjustmentById(int stockAdjustmentId)
        {
            lock (locker)
            {
                // The line goes before its adjustment row, which is then deleted by primary key.
                BaseConn.Execute("delete from offlinecyclecountitemcount where OfflineStockAdjustementId = ?", stockAdjustmentId);
                BaseConn.Delete<OfflineStockAdjustment>(stockAdjustmentId);
            }
        }

        #endregion
    }
}
