/*
 * Mirrors server data into local offline storage and reads it back, for order picking, cycle
 * counts, stock adjustments, inventory and transfer-order receiving. The refresh methods fetch a
 * list through RestManager, clear the matching local tables only after that fetch returns, and
 * then save each record again; SaveOfflineTableData chains them and combines their results. Claims
 * made while offline are written both to the stored record and to a claim queue, which
 * ProcessClaims later replays against the server, removing entries one by one. AttemptRestServices
 * is the reconnect sequence, and most other members pass straight through to data-access classes
 * keyed by App.Settings.lastcompanyid and the logged-in user's warehouse.
 */
using Core.Data;
using Core.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using CommunityToolkit.Mvvm.Messaging;

using System.Collections.Concurrent;
using ItemMaster = Core.Data.ItemMaster;

namespace Core
{
    public static class OfflineManager
    {
        /// <summary>
        /// The flag is passed through unchanged; GetOrdersCount sets it to true only when partial
        /// orders are turned off.
        /// </summary>
        public static List<Order> GetOfflineOrders(bool fullyAllocated = true)
        {   
            return CustomerOrderPickDataAccess.GetOfflineOrders(fullyAllocated);
        }

        /// <summary>
        /// Inserts or updates one customer order. If the order is already stored, the header is
        /// updated and each incoming item and serial is matched by id against the stored ones: it
        /// is added when absent and updated when present. If the order is not stored, the order,
        /// items and serials are saved together in one call. Stored items or serials missing from
        /// the incoming lists stay in place, because nothing here deletes.
        /// </summary>
        private static void CheckCustomerOrderOrderAndItemsExist(Order order, List<CustomerOrderItemAllocation> items,
            List<Serial> serials)
            {
                if (CustomerOrderPickDataAccess.IsCustomerOrderSavedOffline(order.CustomerOrderId))//if the SO is saved already, update it
                    {
                        //update this order
                        CustomerOrderPickDataAccess.UpdateOfflineOrder(order);
                        //update each item, or insert if new
                        List<CustomerOrderItemAllocation> offlineItems =
                            CustomerOrderPickDataAccess.GetOfflineCustomerOrderItems(order.CustomerOrderId);
                        // Each item is matched by CustomerOrderItemId with a linear Find, so the
                        // cost grows with incoming items times stored items.
                        foreach (CustomerOrderItemAllocation item in items)
                        {
                            CustomerOrderItemAllocation itemFound =
                                offlineItems.Find(offlineItem =>
                                    offlineItem.CustomerOrderItemId == item.CustomerOrderItemId);
                            if (itemFound == null) //not found, so add it
                            {
                                CustomerOrderPickDataAccess.AddOfflineCustomerOrderItem(item);
                            }
                            else //found, so update it
                            {
                                CustomerOrderPickDataAccess.UpdateOfflineCustomerOrderItem(item);
                            }
                        }

                        //update each serial, or insert if new
                        List<Serial> serialsForOrder = CustomerOrderPickDataAccess
                            .GetAvailableOfflineCustomerOrderSerials(order.CustomerOrderId)
                            .SelectMany(x => x.Value).ToList();
                        // The stored serials arrive grouped; SelectMany flattens every group, so
                        // an incoming serial matches by SerialId whatever group it sits in.
                        foreach (Serial serial in serials)
                        {
                            Serial serialFound =
                                serialsForOrder.Find(offlineSerial => offlineSerial.SerialId == serial.SerialId);
                            if (serialFound == null) //not found, so add it
                            {
                                CustomerOrderPickDataAccess.AddOfflineCustomerOrderSerial(serial, order.CustomerOrderId);
                            }
                            else //found, so update it
                            {
                                CustomerOrderPickDataAccess.UpdateOfflineOrderSerial(serial, order.CustomerOrderId);
                            }
                        }
                    }
                    else //if the SO isnt saved already, save it.
                    {
                        CustomerOrderPickDataAccess.SaveClaimedCustomerOrderOffline(order, items, serials);
                    }
            }

        /// <summary>
        /// The same insert-or-update as the customer-order version, keyed by TransferOrderId and
        /// TransferOrderItemId instead.
        /// </summary>
        private static void CheckTansferOrderOrderAndItemsExist(Order order, List<TransferOrderItemAllocation> items,
            List<Serial> serials)
            {
                if (CustomerOrderPickDataAccess.IsTransferOrderSavedOffline(order.TransferOrderId))//if the SO is saved already, update it
                    {
                        //update this order
                        CustomerOrderPickDataAccess.UpdateOfflineOrder(order);
                        //update each item, or insert if new
                        List<TransferOrderItemAllocation> offlineItems =
                            CustomerOrderPickDataAccess.GetOfflineTransferOrderItems(order.TransferOrderId);
                        foreach (TransferOrderItemAllocation item in items)
                        {
                            TransferOrderItemAllocation itemFound =
                                offlineItems.Find(offlineItem =>
                                    offlineItem.TransferOrderItemId == item.TransferOrderItemId);
                            if (itemFound == null)
                            {
                                CustomerOrderPickDataAccess.AddOfflineTransferOrderItem(item);
                            }
                            else
                            {
                                CustomerOrderPickDataAccess.UpdateOfflineTransferOrderItem(item);
                            }
                        }

                        //update each serial, or insert if new
                        List<Serial> serialsForOrder = CustomerOrderPickDataAccess
                            .GetAvailableOfflineTransferOrderSerials(order.TransferOrderId)
                            .SelectMany(x => x.Value).ToList();
                        foreach (Serial serial in serials)
                        {
                            Serial serialFound =
                                serialsForOrder.Find(offlineSerial => offlineSerial.SerialId == serial.SerialId);
                            if (serialFound == null) //not found, so add it
                            {
                                CustomerOrderPickDataAccess.AddOfflineTransferOrderSerial(serial, order.TransferOrderId);
                            }
                            else //found, so update it
                            {
                                // This passes 0 where the customer-order version passes its order
                                // id, and adds the transfer order id as an extra argument, so one
                                // update routine serves both order kinds.
                                CustomerOrderPickDataAccess.UpdateOfflineOrderSerial(serial, 0, order.TransferOrderId);
                            }
                        }
                    }
                    else //if the SO isnt saved already, save it.
                    {
                        CustomerOrderPickDataAccess.SaveClaimedTransferOrderOffline(order, items, serials);
                    }
            }

        /// <summary>
        /// Rebuilds the offline order tables from the server. If the fetch throws, it returns false
        /// and leaves the stored orders untouched: OfflineException silently, other errors after
        /// reporting them. Once the old data is deleted, each order is enriched and saved again; an
        /// order whose enrichment throws is skipped and is not stored, yet the method still returns
        /// true.
        /// </summary>
        private static async Task<bool> SaveOrdersOffline()
        {
            List<Order> ordersOfflineList = new();
            // With enablepartialorders equal to 1, the list comes from PartialOrderManagement; any
            // other value fetches the whole pick list through RestManager.
            if(App.Settings.enablepartialorders == 1)
            {
                Task<List<Order>> getListTask = PartialOrderManagement.RemoveUnallocatedOrders(true, true);

                try
                {
                    ordersOfflineList = await getListTask;
                    // The delete sits after the await in the same try, so a failed fetch never
                    // wipes the previous offline orders.
                    CustomerOrderPickDataAccess.DeleteAllOfflineOrders();
                }
                catch (OfflineException)
                {
                    return false;
                }
                catch (Exception e)
                {
                    App.ReportException(e);
                    //If some error happened trying to delete the saved offline stuff, we want to stop actually saving or it will get out of sync.
                    return false;
                }
            }
            else
            {
                //full orders only, just get all of it
                Task<List<Order>> getListTask = RestManager.GetOrdersAysnc("pick", false, true, true);

                try
                {
                    ordersOfflineList = await getListTask;
                    CustomerOrderPickDataAccess.DeleteAllOfflineOrders();
                }
                catch (OfflineException)
                {
                    return false;
                }
                catch (Exception e)
                {
                    App.ReportException(e);
                    //If some error happened trying to delete the saved offline stuff, we want to stop actually saving or it will get out of sync.
                    return false;
                }
            }

            // Orders with a positive CustomerOrderId take the customer branch; every other order,
            // including an id of 0 or less, is saved as a transfer order.
            foreach (Order item in ordersOfflineList)
            {
                if (item.CustomerOrderId > 0)
                {
                    // Serials are grouped by (ItemMasterId, LocationId). Two AvailableSerials
                    // entries for item 5 at location 2, holding 3 and 4 serials, end up as one key
                    // with 7.
                    Dictionary<Tuple<int, int>, List<Serial>> serialMap =
                        new Dictionary<Tuple<int, int>, List<Serial>>();
                    try
                    {
                        // The local item masters are read again for each order, inside the loop.
                        List<ItemMaster> itemMastersOfflineList = ItemMasterDataAccess.GetItemMasters();
                        foreach (CustomerOrderItemAllocation itemAllocation in item.COItems)
                        {
                            // Matching is by imasterid; an allocation with no local item master
                            // keeps the userfields it already had.
                            ItemMaster itemMasterFound =
                                itemMastersOfflineList.Find(iMaster =>
                                    iMaster.imasterid == itemAllocation.ItemMaster.IMasterId);
                            if (itemMasterFound != null)
                            {
                                itemAllocation.Userfield1 = itemMasterFound.userfield1;
                                itemAllocation.Userfield2 = itemMasterFound.userfield2;
                                itemAllocation.Userfield3 = itemMasterFound.userfield3;
                                itemAllocation.Userfield4 = itemMasterFound.userfield4;
                                itemAllocation.Userfield5 = itemMasterFound.userfield5;
                            }
                        }

                        foreach (AvailableSerials serialObj in item.AvailableSerials)
                        {
                            Tuple<int, int> key = new Tuple<int, int>(serialObj.ItemMasterId, serialObj.LocationId);
                            if (serialMap.ContainsKey(key))
                            {
                                serialMap[key].AddRange(serialObj.Serials);
                            }
                            else
                            {
                                // The first entry's Serials list is stored by reference, so the
                                // AddRange above extends that same list object.
                                serialMap.Add(key, serialObj.Serials);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in enrichment or grouping skips this order, so it is
                        // missing from the offline store.
                        continue;
                    }

                    // The grouped serials are flattened back into one list so they can be saved
                    // together with the order.
                    List<Serial> serials =
                        serialMap.SelectMany(x => x.Value).ToList();
                    // The header, items and serials are saved in a single call.
                    CustomerOrderPickDataAccess.SaveClaimedCustomerOrderOffline(item, item.COItems, serials);
                }
                else
                {
                    // The transfer branch follows the same steps as the customer branch, using
                    // TOItems and the transfer save.
                    Dictionary<Tuple<int, int>, List<Serial>> serialMap =
                        new Dictionary<Tuple<int, int>, List<Serial>>();
                    try
                    {
                        List<ItemMaster> itemMastersOfflineList = ItemMasterDataAccess.GetItemMasters();
                        foreach (TransferOrderItemAllocation itemAllocation in item.TOItems)
                        {
                            ItemMaster itemMasterFound =
                                itemMastersOfflineList.Find(iMaster =>
                                    iMaster.imasterid == itemAllocation.ItemMaster.IMasterId);
                            if (itemMasterFound != null)
                            {
                                itemAllocation.Userfield1 = itemMasterFound.userfield1;
                                itemAllocation.Userfield2 = itemMasterFound.userfield2;
                                itemAllocation.Userfield3 = itemMasterFound.userfield3;
                                itemAllocation.Userfield4 = itemMasterFound.userfield4;
                                itemAllocation.Userfield5 = itemMasterFound.userfield5;
                            }
                        }

                        foreach (AvailableSerials serialObj in item.AvailableSerials)
                        {
                            Tuple<int, int> key = new Tuple<int, int>(serialObj.ItemMasterId, serialObj.LocationId);
                            if (serialMap.ContainsKey(key))
                            {
                                serialMap[key].AddRange(serialObj.Serials);
                            }
                            else
                            {
                                serialMap.Add(key, serialObj.Serials);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // As in the customer branch, a failure here skips only this transfer
                        // order.
                        continue;
                    }

                    List<Serial> serials =
                        serialMap.SelectMany(x => x.Value).ToList();
                    CustomerOrderPickDataAccess.SaveClaimedTransferOrderOffline(item, item.TOItems, serials);
                }
            }

            // This reports that the fetch and delete succeeded, not that every order was saved.
            return true;
        }

        /// <summary>
        /// Updates the claim on the stored order and queues it for ProcessClaims. A claimerId of 0
        /// (the default) is replayed as an unclaim, because ProcessClaims claims only for a userid
        /// above 0. The result is read back through GetClaimer, so it is null when the order is not
        /// stored offline.
        /// </summary>
        public static UserMini UpdateClaimOnOfflineOrder(Order order, int claimerId = 0)
        {
            CustomerOrderPickDataAccess.UpdateClaimOnOrder(order, claimerId);
            // The customer and transfer ids are both passed as they are, and the cycle-count id
            // and the last argument are 0.
            ClaimDataAccess.SaveClaimOffline(claimerId, order.CustomerOrderId,order.TransferOrderId,0,0);
            return GetClaimer(order);
        }

        //EITHER order.CustomerOrderId OR order.TransferOrderId must be > 0, and the other == 0 
        //This method checks that, depending on which is set, the offline data has a customer order or transfer order that is saved offline.
        public static bool CheckOfflineOrderExists(Order order)
        {
            // An order with both ids at 0 falls into the transfer check with id 0.
            if (order.CustomerOrderId <= 0)
            {
                return CustomerOrderPickDataAccess.IsTransferOrderSavedOffline(order.TransferOrderId);
            }
            else
            {
                return CustomerOrderPickDataAccess.IsCustomerOrderSavedOffline(order.CustomerOrderId);
            }
        }

        public static List<CustomerOrderItemAllocation> GetCustomerOrderItemsAllocationById(int customerOrderId)
        {
            return CustomerOrderPickDataAccess.GetOfflineCustomerOrderItems(customerOrderId);
        }

        public static List<TransferOrderItemAllocation> GetTransferOrderItemsAllocationById(int transferOrderId)
        {
            return CustomerOrderPickDataAccess.GetOfflineTransferOrderItems(transferOrderId);
        }

        /// <summary>
        /// Returns null when the order is not stored offline; otherwise it returns a UserMini
        /// carrying only the stored PickClaimerId.
        /// </summary>
        public static UserMini GetClaimer(Order order)
        {
            if (CheckOfflineOrderExists(order))
            {
                OfflineOrder offlineOrder = CustomerOrderPickDataAccess.GetOfflineOrder(order);
                return new UserMini
                {
                    UserId = offlineOrder.PickClaimerId
                };
            }
            return null;
        }

        public static int GetOrdersCount()
        {
            // fullyAllocated is true only when enablepartialorders is 0, so the count follows the
            // same setting that SaveOrdersOffline uses to pick its source.
            return GetOfflineOrders(App.Settings.enablepartialorders == 0).Count;
        }

        #region CycleCount

        public static int GetCycleCountsCount()
        {
            return GetCycleCounts().Count();
        }

        public static List<CycleCount> GetCycleCounts()
        {
            return CycleCountLocationCountDataAccess.GetOfflineCycleCounts(false);
        }

        public static List<CycleCountLocation> GetCycleCountLocationsById(int cycleCountId, int offlineCycleCountId = 0)
        {
            return CycleCountLocationCountDataAccess.GetOfflineCycleCountLocations(cycleCountId,offlineCycleCountId, false);
        }

        public static List<CycleCountLocation> GetAllCycleCountLocations()
        {
            // Unlike GetCycleCountLocationsById, this passes 0 for both ids.
            return CycleCountLocationCountDataAccess.GetOfflineCycleCountLocations(0,0, false);
        }

        /// <summary>
        /// Loads the stored cycle count by server id or offline id, queues the claim, sets
        /// ClaimerUserId and Claimed, and saves it. Claimed becomes true even when claimerId is 0.
        /// The queued claim records only ccId; offCcId is used only to find the stored record.
        /// </summary>
        public static UserMini UpdateCycleCountClaim(int ccId, int claimerId, int offCcId = 0)
        {
            // If no stored cycle count is found and null comes back, the assignments below throw a
            // NullReferenceException.
            OfflineCycleCount cc = CycleCountLocationCountDataAccess.GetOfflineCycleCount(ccId, offCcId);
            ClaimDataAccess.SaveClaimOffline(claimerId, 0, 0, ccId,0);
            cc.ClaimerUserId = claimerId;
            cc.Claimed = true;
            UpdateCycleCount(cc);
            return new UserMini{UserId = claimerId};
        }

        public static void UpdateCycleCount(OfflineCycleCount cc)
        {
            CycleCountLocationCountDataAccess.UpdateOfflineCycleCount(cc);
        }

        /// <summary>
        /// The header is saved first because its new offlinecyclecountid has to be stamped on each
        /// location before that location is saved; that stamp is what links the locations to the
        /// header. The result is converted from the stored record, not taken from the input.
        /// </summary>
        public static CycleCount SaveCycleCountOffline(CycleCount cc)
        {
            OfflineCycleCount offCycleCount = CycleCountLocationCountDataAccess.SaveClaimedCycleCountOffline(cc);
            foreach (CycleCountLocation loc in cc.CycleCountLocations)
            {
                loc.OfflineCycleCountId = offCycleCount.offlinecyclecountid;
                CycleCountLocationCountDataAccess.SaveClaimedCycleCountLocation(loc);
            }
            return CycleCountLocationCountDataAccess.ConvertOfflineToCycleCount(offCycleCount);
        }

        /// <summary>
        /// Same fetch-then-delete pattern as the order refresh: a fetch failure returns false and
        /// keeps the existing cycle counts.
        /// </summary>
        public static async Task<bool> SaveCycleCountsOffline()
        {
            Task<List<CycleCount>> getListTask = RestManager.GetCycleCountsAsync(false, true);
            List<CycleCount> cycleCountsOfflineList;

            try
            {
                cycleCountsOfflineList = await getListTask;
                CycleCountLocationCountDataAccess.DeleteAllOfflineCycleCounts();
            }
            catch (OfflineException)
            {
                return false;
            }
            catch (Exception e)
            {
                App.ReportException(e);
                //If some error happened trying to delete the saved offline stuff, we want to stop actually saving or it will get out of sync.
                return false;
            }
            
            // These saves are outside the try, so an exception here reaches the caller after the
            // old data has already been deleted.
            foreach (CycleCount item in cycleCountsOfflineList)
            {
                SaveCycleCountOffline(item);
            }

            return true;
        }
        public static void SaveStockAdjustmentOffline(StockAdjustment sa)
        {
            CycleCountLocationCountDataAccess.SaveStockAdjustmentOffline(sa);
        }

        public static List<InventoryItemLocation> GetInvetoryItemLocations(int imasterid)
        {
            return InventoryDataAccess.GetInventoryItemLocations(imasterid);
        }

        public static List<InventoryItem> GetInvetoryItems()
        {
            return InventoryDataAccess.GetInventoryItems();
        }

        public static List<InventoryStockAdjustItem> GetSplitInventoryStockAdjustItems(int imasterid)
        {
            return InventoryDataAccess.GetSplitLocationInvItems(imasterid);
        }

        public static List<StockAdjustment> GetStockAdjustments()
        {
            return CycleCountLocationCountDataAccess.GetStockAdjustments();
        }

        public static void DeleteStockAdjustmentById(int stockAdjustmentId)
        {
            CycleCountLocationCountDataAccess.DeleteStockAdjustmentById(stockAdjustmentId);
        }

        #endregion

        /// <summary>
        /// Resets four data-access connections before the lookup. The password is hashed with SHA-1
        /// over its UTF-8 bytes and written as lowercase hex, two characters per byte (0x0A becomes
        /// "0a"), which gives a 40-character string compared with the stored credential. Any
        /// exception comes back as null.
        /// </summary>
        public static User GetUserByLoginCredentials(string username, string password)
        {
            CoreDataAccess.ResetConnection();
            InventoryDataAccess.ResetConnection();
            ReferenceDataAccess.ResetConnection();
            BaseDataAccess.ResetConnection();
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            byte[] shaResult = sha1.ComputeHash(Encoding.UTF8.GetBytes(password));
            String newPass = String.Concat(shaResult.Select(h => h.ToString("x2")));

            try
            {
                return UserDataAccess.GetUserByLoginCredentials(username, newPass);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the stored receive header, converts it to the REST shape, and attaches tags and
        /// items. These children are looked up by the header's OfflineTransferOrderReceiveId, not
        /// by transferOrderId.
        /// </summary>
        public static TransferOrderReceive GetTransferOrderReceive(int transferOrderId, int companyId, int offlineId = 0)
        {
            TransferOrderReceiveOffline offTransferOrderReceive = TransferOrderReceiveDataAccess.GetOfflineTransferOrderReceive(transferOrderId, companyId, offlineId);
            TransferOrderReceive transferOrderReceive = TransferOrderReceiveDataAccess.ConvertOfflineTransferOrderReceiveToRest(offTransferOrderReceive);

            transferOrderReceive.Tags = TransferOrderReceiveDataAccess.GetTagsForTransferOrderReceive(companyId, offTransferOrderReceive.OfflineTransferOrderReceiveId);

            transferOrderReceive.Items = TransferOrderReceiveDataAccess.GetTransferOrderItemReceives(companyId, offTransferOrderReceive.OfflineTransferOrderReceiveId);

            return transferOrderReceive;
        }

        /// <summary>
        /// Lists the stored receives for the current company and the logged-in user's warehouse.
        /// For each one, it fetches the offline header again by TransferOrderId, with offline id 0,
        /// to find the id that links its tags and items.
        /// </summary>
        public static List<TransferOrderReceive> GetTransferOrderReceives()
        {
            int companyId = App.Settings.lastcompanyid;
            List<TransferOrderReceive> transferOrderReceives = TransferOrderReceiveDataAccess.GetTransferOrderReceives(companyId, App.LoggedInUser.whid);
            foreach(TransferOrderReceive rec in transferOrderReceives)
            {
                TransferOrderReceiveOffline tor = TransferOrderReceiveDataAccess.GetOfflineTransferOrderReceive(rec.TransferOrderId,companyId,0);

                rec.Tags = TransferOrderReceiveDataAccess.GetTagsForTransferOrderReceive(companyId, tor.OfflineTransferOrderReceiveId);

                rec.Items = TransferOrderReceiveDataAccess.GetTransferOrderItemReceives(companyId, tor.OfflineTransferOrderReceiveId);
            }
            // Cancelled and completed receives are dropped only after their children are loaded,
            // so the returned list holds only open receives.
            transferOrderReceives.RemoveAll(tor => tor.Cancelled || tor.Completed);
            return transferOrderReceives;
        }

        public static Tag GetTag(int tagId, int companyId, int offlineTransferOrderReceiveId)
        {
            return TransferOrderReceiveDataAccess.ConvertOfflineTagToRest(TransferOrderReceiveDataAccess.GetOfflineTag(tagId, companyId, offlineTransferOrderReceiveId));
        }

        public static TransferOrderItemReceiveExtra GetTransferOrderItemReceive(int transferOrderId, int companyId, int offlineTransferOrderReceiveId, int offlineTransferOrderItemId = 0)
        {
            return TransferOrderReceiveDataAccess.ConvertOfflineTransferOrderItemReceiveToRest(TransferOrderReceiveDataAccess.GetTransferOrderItemReceive(transferOrderId, companyId, offlineTransferOrderReceiveId, offlineTransferOrderItemId));
        }


        /// <summary>
        /// Replaces the stored transfer-order receive data. On any exception it sets the result to
        /// false but keeps going; when the fetch itself fails, the list stays empty and nothing is
        /// saved.
        /// </summary>
        public static async Task<bool> SaveTransferOrderReceivesOffline()
        {
            List<TransferOrderReceive> transferOrdersForReceiving = new List<TransferOrderReceive>();
            bool ret = true;
            try
            {
                // The page count is fetched first, and the receivable list is then requested with
                // 0 and that count.
                int totalPages = await RestManager.GetTotalPagesForTransferOrderCount();
                transferOrdersForReceiving = await RestManager.GetReceivableTransferOrders(0, totalPages, true);
                TransferOrderReceiveDataAccess.DeleteAllTransferOrderReceiveData();
            }
            catch (Exception e)
            {
                //We want to continue though in the case we get an error and offline is empty, we can still receive online
                //We can get an offlineexception if the warehouse is incorrect in which case an error message is displayed
                ret = false;
            }
            foreach (TransferOrderReceive rec in transferOrdersForReceiving)
            {
                int receiveId = 0;
                // Completed receives are not stored. For the rest, the header is saved first so
                // that its returned receiveId can be attached to each tag and item.
                if (!rec.Completed)
                {
                    receiveId = TransferOrderReceiveDataAccess.SaveTransferOrderReceive(rec);
                    foreach (Tag tag in rec.Tags)
                    {
                        TransferOrderReceiveDataAccess.SaveTagOffline(tag, receiveId);
                    }
                    foreach (TransferOrderItemReceive item in rec.Items)
                    {
                        // Each item is wrapped in TransferOrderItemReceiveExtra, which is the
                        // shape the offline item save takes.
                        TransferOrderReceiveDataAccess.SaveTransferOrderItemReceive(new TransferOrderItemReceiveExtra(item), receiveId);
                    }
                }                
            }
            return ret;
        }

        /// <summary>
        /// Replays queued claims in a fixed order: customer orders, then transfer orders, then
        /// cycle counts. A userid above 0 becomes a claim call, and anything else an unclaim.
        /// </summary>
        public static async Task ProcessClaims()
        {
            try
            {
                List<OfflineClaims> customerOrderClaims = ClaimDataAccess.GetOfflineCustomerOrderClaims();
                foreach(OfflineClaims customerOrderClaimed in customerOrderClaims)
                {
                    if (customerOrderClaimed.userid > 0)
                    {
                        await RestManager.ClaimCustomerOrderByIdAsync(customerOrderClaimed.customerorderid);
                    }
                    else
                    {
                        await RestManager.UnClaimCustomerOrderByIdAysnc(customerOrderClaimed.customerorderid);
                    }
                    // A claim is removed from the queue only after its server call returns, so a
                    // claim whose call throws stays queued.
                    ClaimDataAccess.DeleteOfflineClaim(customerOrderClaimed);
                    
                }

                List<OfflineClaims> transferOrderClaims = ClaimDataAccess.GetOfflineTansferOrderClaims();
                foreach (OfflineClaims transferOrderClaimed in transferOrderClaims)
                {
                    if (transferOrderClaimed.userid > 0)
                    {
                        await RestManager.ClaimTransferOrderByIdAsync(transferOrderClaimed.transferorderid);
                    }
                    else
                    {
                        await RestManager.UnClaimTransferorderByIdAsync(transferOrderClaimed.transferorderid);
                    }
                    ClaimDataAccess.DeleteOfflineClaim(transferOrderClaimed);
                    
                }

                List<OfflineClaims> cycleCountClaims = ClaimDataAccess.GetOfflineCycleCountClaims();
                foreach(OfflineClaims cycleCountClaimed in cycleCountClaims)
                {
                    if (cycleCountClaimed.userid > 0)
                    {
                        await RestManager.ClaimCycleCountAsync(cycleCountClaimed.cyclecountid);
                    }
                    else
                    {
                        await RestManager.UnClaimCycleCountAsync(cycleCountClaimed.cyclecountid);
                    }
                    ClaimDataAccess.DeleteOfflineClaim(cycleCountClaimed);
                }
            }
            catch(Exception ex)
            {
            }
        }
        /// <summary>
        /// Orders are always refreshed, and cycle counts and receives are refreshed unless
        /// ordersOnly is set. The &amp;= evaluates every step even after an earlier false, so all
        /// refreshes run; for example, false from orders with true from the other two still returns
        /// false.
        /// </summary>
        public static async Task<bool> SaveOfflineTableData(bool ordersOnly = false)
        {
            bool ret = await SaveOrdersOffline();
            if (!ordersOnly)
            {
                ret &= await SaveCycleCountsOffline();
                ret &= await SaveTransferOrderReceivesOffline();
            }

            return ret;
        }
        /// <summary>
        /// These wrappers await each refresh and discard its bool result.
        /// </summary>
        private static async Task SaveOrdersOfflineSynchronous()
        {
            await SaveOrdersOffline();
        }

        private static async Task SaveCycleCountsOfflineSynchronous()
        {
            await SaveCycleCountsOffline();
        }

        private static async Task SaveTransferOrderReceivesOfflineSynchronous()
        {
            await SaveTransferOrderReceivesOffline();
        }

        /// <summary>
        /// Runs the same refreshes one after another, ignores their results, and also calls
        /// RestManager.GetInventoryAsync when ordersOnly is false.
        /// </summary>
        public static async Task SaveOfflineTableDataSynchronously(bool ordersOnly = false)
        {
            await SaveOrdersOfflineSynchronous();
            if (!ordersOnly)
            {
                await SaveCycleCountsOfflineSynchronous();
                await SaveTransferOrderReceivesOfflineSynchronous();
                await RestManager.GetInventoryAsync();
            }
        }

        /// <summary>
        /// A failed warehouse change is reported but does not stop the rest of the sequence. The
        /// three later steps each run on Task.Run and are awaited in turn, so they never overlap.
        /// An exception from the first or third of them ends the sequence; ProcessClaims catches
        /// its own.
        /// </summary>
        public static async Task AttemptRestServices()
        {
            try
            {
                // The warehouse change runs first, before any queued work is sent.
                await Task.Run(() => RestManager.ChangeWarehouse(App.LoggedInUser.userid, App.LoggedInUser.whid));
            }
            catch (Exception e)
            {
                App.ReportException(e);
            }
            await Task.Run(() => RestRecoveryManager.ProcessNewCycleCountsRequestAsync());
            await Task.Run(() => ProcessClaims());
            await Task.Run(() => RestRecoveryManager.ProcessSavedRequests());
        }

        /// <summary>
        /// Does nothing when stock is null. Otherwise it deletes the stored serials for the
        /// location, then gives each serial the company, item master, location and warehouse before
        /// inserting each item's serials. Items with null serials get their imasterid copied but
        /// insert nothing.
        /// </summary>
        public static void SaveInvItemSerialsOffline(List<InvItemsRestObject> stock, int invLocationId,int whid)
        {
            if (stock != null)
            {
                StockInvItemsDataAccess.DeleteStockItemSerials(invLocationId);
                foreach (InvItemsRestObject item in stock)
                {
                    item.imasterid = item.item.id;
                    if (item.serials != null)
                    {
                        foreach (SimpleSerialObject serial in item.serials)
                        {
                            serial.companyid = App.Settings.lastcompanyid;
                            serial.imasterid = item.imasterid;
                            serial.invlocationid = invLocationId;
                            serial.warehouseId = whid;
                        }
                        StockInvItemsDataAccess.InsertStockItemSerials(item.serials);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing when stock is null. It clears the stored items for the location, copies the
        /// nested item fields onto each row with company, location and warehouse, and inserts all
        /// rows in one call. Exceptions from both the delete and the insert are swallowed, so the
        /// caller cannot tell whether either worked.
        /// </summary>
        public static void SaveStockInvItemsOffline(List<InvItemsRestObject> stock, int invLocationId, int whid)
        {
            if (stock != null)
            {
                try
                {
                    StockInvItemsDataAccess.DeleteStockItems(invLocationId);
                }
                catch(Exception e) { }
                foreach (InvItemsRestObject item in stock)
                {
                    item.imasterid = item.item.id;
                    item.sku = item.item.sku;
                    item.upc = item.item.upc;
                    item.description = item.item.description;
                    item.category = item.item.category;
                    item.companyid = App.Settings.lastcompanyid;
                    item.invLocationId = invLocationId;
                    item.warehouseId = whid;
                }
                try
                {
                    StockInvItemsDataAccess.InsertStockItems(stock);
                }
                catch (Exception e)
                {

                }
            }
        }

        /// <summary>
        /// Builds rows from InventoryItem values, taking each row's location from the item itself.
        /// Nothing is deleted first, so the rows are added to whatever is already stored. Insert
        /// exceptions are swallowed.
        /// </summary>
        public static void SaveStockInvItemsOfflineBeta(List<InventoryItem> stock, int whid)
        {
            if (stock != null)
            {
                List<InvItemsRestObject> invItems = new();
                foreach (InventoryItem item in stock)
                {
                    InvItemsRestObject invItem = new InvItemsRestObject();

                    invItem.imasterid = item.Item.IMasterId;
                    // The explicit casts to int drop any fractional part of the stock and
                    // allocated quantities.
                    invItem.inStock = (int)item.InStock;
                    invItem.allocated = (int)item.Allocated;
                    invItem.invLocationId = item.Location.Id;
                    invItem.companyid = App.Settings.lastcompanyid;
                    invItem.sku = item.Item.SKU;
                    invItem.upc = item.UPC;
                    invItem.description = item.Item.Description;
                    invItem.category = item.Item.Category.Name;
                    invItem.lotNumber = item.LotNumber;
                    invItem.warehouseId = whid;
                    invItems.Add(invItem);
                }
                try
                {
                    StockInvItemsDataAccess.InsertStockItems(invItems);
                }
                catch (Exception e)
                {

                }
            }

        }
    }
}
