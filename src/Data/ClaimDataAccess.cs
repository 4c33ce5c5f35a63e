/*
 * Stores claims in the offlineclaims table, each linking a user to one customer order, transfer
 * order, cycle count or offline cycle count within the company in App.Settings.lastcompanyid. All
 * methods run under the shared lock on the shared connection from BaseDataAccess. SaveClaimOffline
 * is the write path: it looks up an existing claim for the given id with GetOfflineClaim, then
 * either updates its user or inserts a new row through SaveClaim. The three list methods return
 * the company's claims of one kind, and DeleteOfflineClaim removes one claim.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace Core.Data
{
    public class ClaimDataAccess : BaseDataAccess
    {

        public ClaimDataAccess()
        {

        }

        public static List<OfflineClaims> GetOfflineCustomerOrderClaims()
        {
            lock (locker)
            {
                return BaseConn.Query<OfflineClaims>(
                    "select * from offlineclaims where companyid = ? and customerorderid > 0",
                    App.Settings.lastcompanyid);
            }
        }

        public static List<OfflineClaims> GetOfflineTansferOrderClaims()
        {
            lock (locker)
            {
                return BaseConn.Query<OfflineClaims>(
                    "select * from offlineclaims where companyid = ? and transferorderid > 0",
                    App.Settings.lastcompanyid);
            }
        }

        public static List<OfflineClaims> GetOfflineCycleCountClaims()
        {
            lock (locker)
            {
                // A cycle-count claim may carry either the server id or the offline id, so a
                // positive value in either column counts.
                return BaseConn.Query<OfflineClaims>(
                    "select * from offlineclaims where companyid = ? and (cyclecountid > 0 or offlinecyclecountid > 0)",
                    App.Settings.lastcompanyid);
            }
        }

        /// <summary>
        /// Checks the ids in a fixed order: customer order, then transfer order, then cycle count,
        /// then offline cycle count. It queries only the first positive id. First throws on an
        /// empty result and the catch turns that into null, so a miss does not fall through to the
        /// next id. If coid, toid and ccid are all 0, the last branch runs with offccid as given,
        /// so a call with all zeros looks for a claim whose offlinecyclecountid is 0.
        /// </summary>
        private static OfflineClaims GetOfflineClaim(int coid = 0, int toid = 0, int ccid = 0, int offccid = 0)
        {
            lock (locker)
            {
                if (coid > 0)
                {
                    try
                    {
                        return BaseConn
                            .Query<OfflineClaims>(
                                "select * from offlineclaims where companyid = ? and customerorderid = ?",
                                App.Settings.lastcompanyid, coid)
                            .First();
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }

                if (toid > 0)
                {
                    try
                    {
                        return BaseConn
                            .Query<OfflineClaims>(
                                "select * from offlineclaims where companyid = ? and transferorderid = ?",
                                App.Settings.lastcompanyid, toid)
                            .First();
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }

                if (ccid > 0)
                {
                    try
                    {
                        return BaseConn
                            .Query<OfflineClaims>(
                                "select * from offlineclaims where companyid = ? and cyclecountid = ?",
                                App.Settings.lastcompanyid, ccid)
                            .First();
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
                else
                {
                    try
                    {
                        return BaseConn
                            .Query<OfflineClaims>(
                                "select * from offlineclaims where companyid = ? and offlinecyclecountid = ?",
                                App.Settings.lastcompanyid, offccid)
                            .First();
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a new claim tagged with the current company. An insert failure is reported
        /// through App.ReportException and not rethrown, so callers cannot tell that it failed.
        /// </summary>
        private static void SaveClaim(int userid, int coid = 0, int toid = 0, int ccid = 0, int offccid = 0)
        {
            lock (locker)
            {
                OfflineClaims offlineClaims = new OfflineClaims();
                offlineClaims.userid = userid;
                offlineClaims.transferorderid = toid;
                offlineClaims.customerorderid = coid;
                offlineClaims.cyclecountid = ccid;
                offlineClaims.offlinecyclecountid = offccid;
                offlineClaims.companyid = App.Settings.lastcompanyid;

                try
                {
                    BaseConn.Insert(offlineClaims);
                }
                catch (Exception e)
                {
                    App.ReportException(e);
                }
            }
        }

        public static void SaveClaimOffline(int userid, int coid = 0, int toid = 0, int ccid = 0, int offccId = 0)
        {
            lock (locker)
            {
                // The lock is held across both the lookup and the insert, so no other locked call
                // can add the same claim in between.
                OfflineClaims offlineClaim = GetOfflineClaim(coid, toid, ccid, offccId);

                if (offlineClaim == null)
                {
                    SaveClaim(userid, coid, toid, ccid, offccId);
                }
                else
                {
                    // An existing claim keeps its ids and company, and only its user changes.
                    offlineClaim.userid = userid;

                    try
                    {
                        BaseConn.Update(offlineClaim);
                    }
                    catch (Exception e)
                    {
                        App.ReportException(e);
                    }
                }
            }
        }

        /// <summary>Deletes a claim once the server has it.</summary>
        public static void DeleteOfflineClaim(OfflineClaims claim)
        {
            lock (locker)
            {
                // sqlite-net deletes by the claim's primary key, so the object only needs its key
                // set.
                BaseConn.Delete(claim);
            }
        }
    }
}
