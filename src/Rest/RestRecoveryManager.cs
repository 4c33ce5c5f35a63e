using System.Diagnostics;
using Core.Data;
using Core.Views;
using Core.ZenLocalization;

namespace Core.Rest
{
    /// <summary>
    /// Sends the work saved while the server could not be reached. A saved request is deleted once
    /// the server took it, or refused it with an ApiException (the refusals are shown in one alert
    /// at the end). OfflineException stops the replay and keeps the rest for the next time; any
    /// other error keeps that request.
    /// </summary>
    public static class RestRecoveryManager
    {
        static readonly object replayLock = new object();

        /// <summary>
        /// Replays stock adjustments, the notify e-mails, removed and completed locations of
        /// cycle counts, picks, and transfer order requests, edits and cancels; returns when done.
        /// </summary>
        public static void ProcessSavedRequests()
        {
            lock (replayLock)
            {
                // Run off the calling thread, which may be the UI thread the requests' awaits need.
                Task.Run(ProcessSavedRequestsAsync).GetAwaiter().GetResult();
            }
        }

        static async Task ProcessSavedRequestsAsync()
        {
            List<ApiException> refused = new List<ApiException>();
            try
            {
                foreach (StockAdjustment sa in OfflineManager.GetStockAdjustments())
                {
                    await Send(() => RestManager.UpdateStockLevelsAsync(sa), () => OfflineManager.DeleteStockAdjustmentById(sa.StockAdjustmentId), refused);
                }

                foreach (CycleCount cc in CycleCountLocationCountDataAccess.GetOfflineCycleCounts(false).FindAll(c => c.CycleCountId > 0))
                {
                    OfflineCycleCount offline = CycleCountLocationCountDataAccess.GetOfflineCycleCount(cc.CycleCountId, cc.OfflineCycleCountId);
                    if (!string.IsNullOrEmpty(offline?.NotifyEmail))
                    {
                        await Send(() => RestManager.UpdateNotifyEmailAsync(cc.CycleCountId, offline.NotifyEmail), () => CycleCountLocationCountDataAccess.UpdateNotifyEmail(null, offline.offlinecyclecountid), refused);
                    }
                }

                foreach (OfflineRemovedCycleCountLocation removed in CycleCountLocationCountDataAccess.GetRemovedCycleCountLocations().FindAll(r => r.CycleCountId > 0))
                {
                    await Send(() => RestManager.RemoveCycleCountLocationAsync(removed.CycleCountId, removed.CycleCountLocationId), () => CycleCountLocationCountDataAccess.DeleteRemovedCycleCountLocation(removed.OfflineRemovedCycleCountLocationId), refused);
                }

                foreach (CycleCountLocationCount completed in CycleCountLocationCountDataAccess.GetCompletedCycleCountLocations().FindAll(c => c.cyclecountid > 0))
                {
                    await Send(() => RestManager.ProcessCycleCountLocationAsync(completed.cyclecountid, completed.cyclecountlocationid, CycleCountLocationCountDataAccess.GetCycleCountItemCounts(completed.cyclecountlocationcountid)),
                        () => CycleCountLocationCountDataAccess.DeleteCompletedCycleCountLocation(completed.cyclecountlocationcountid), refused);
                }

                foreach (KeyValuePair<int, List<CustomerOrderItemPick>> picks in CustomerOrderPickDataAccess.GetOfflineCustomerOrderPicks())
                {
                    await Send(() => RestManager.PickCustomerOrderByIdAsync(picks.Key, picks.Value), () => CustomerOrderPickDataAccess.DeleteOfflineCustomerOrderPicks(picks.Key), refused);
                }

                foreach (KeyValuePair<int, List<TransferOrderItemPick>> picks in TransferOrderPickDataAccess.GetOfflineTransferOrderPicks())
                {
                    await Send(() => RestManager.PickTransferOrderByIdAsync(picks.Key, picks.Value), () => TransferOrderPickDataAccess.DeleteOfflineTransferOrderPicks(picks.Key), refused);
                }

                foreach (TransferOrderRequest request in TransferOrderRequestDataAccess.GetTransferOrderRequests())
                {
                    await Send(() => RestManager.CreateTransferOrderRequest(request), () => TransferOrderRequestDataAccess.DeleteTransferOrderRequestById(request.OfflineRequestId), refused);
                }

                foreach (EditedOfflineTransferOrderRequest edit in TransferOrderRequestDataAccess.GetEditedTransferOrderRequests())
                {
                    await Send(() => SendEdit(edit), () => TransferOrderRequestDataAccess.DeleteEditedTransferOrderRequestById(edit.editedId), refused);
                }
            }
            catch (OfflineException)
            {
            }

            if (refused.Count > 0)
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await new ZenAlert(refused[0].Code, string.Join("\n", refused.Select(e => e.Message)), ZenStrings.Ok, "", true).DisplayZenAlert();
                });
            }
        }

        /// <summary>
        /// Cancels the transfer order, or sends its saved lines (id 0 for a new line). An order
        /// edited and then cancelled offline keeps only its first marker, so the saved order's
        /// cancel flag decides. An edit whose saved order is gone has nothing left to send.
        /// </summary>
        static async Task SendEdit(EditedOfflineTransferOrderRequest edit)
        {
            TransferOrderReceiveOffline order = TransferOrderReceiveDataAccess.GetOfflineTransferOrderReceive(0, edit.companyId, edit.offlineTransferOrderId);
            if (order == null)
            {
                return;
            }

            if (edit.isCancelEdit || order.Cancelled)
            {
                await RestManager.CancelTransferOrders(order.TransferOrderId, new EditedOfflineTransferOrderRequest { userId = order.CancelledByUserId, userName = order.CancelledByUserName });
            }
            else
            {
                List<TransferOrderRequestItem> items = TransferOrderReceiveDataAccess.GetExtendedTransferOrderItemReceives(order.CompanyId, order.OfflineTransferOrderReceiveId)
                    .Select(item => new TransferOrderRequestItem { itemId = item.ItemId, sku = item.Sku, quantity = item.Quantity, id = item.TransferOrderItemId }).ToList();
                await RestManager.EditTransferOrderRequest(order, items);
            }
        }

        static async Task Send(Func<Task> request, Action delete, List<ApiException> refused)
        {
            try
            {
                await request();
                delete();
            }
            catch (ApiException ex)
            {
                refused.Add(ex);
                delete();
            }
            catch (Exception ex) when (ex is not OfflineException)
            {
                Debug.WriteLine(ex);
            }
        }

        /// <summary>
        /// Creates on the server each cycle count made offline, from its open and completed
        /// locations and with its claimer. The created count replaces the offline one; the counts
        /// of locations completed offline and the notify e-mail are kept under the new ids, so
        /// ProcessSavedRequests sends them.
        /// </summary>
        public static async Task ProcessNewCycleCountsRequestAsync()
        {
            try
            {
                foreach (CycleCount cc in CycleCountLocationCountDataAccess.GetOfflineCycleCounts(true))
                {
                    int offlineId = cc.OfflineCycleCountId;
                    List<CycleCountLocationCount> completed = CycleCountLocationCountDataAccess.GetCompletedCycleCountLocations().FindAll(c => c.cyclecountid == 0 && c.offlinecyclecountid == offlineId);
                    List<int> locationIds = cc.CycleCountLocations.Select(l => l.Location.Id).Union(completed.Select(c => c.locationid)).ToList();

                    if (locationIds.Count > 0)
                    {
                        CycleCount created = await RestManager.CreateCycleCount(locationIds, cc.Claimer.UserId);
                        string notifyEmail = CycleCountLocationCountDataAccess.GetOfflineCycleCount(0, offlineId)?.NotifyEmail;
                        CycleCount saved = OfflineManager.SaveCycleCountOffline(created);

                        foreach (CycleCountLocationCount done in completed)
                        {
                            CycleCountLocation location = created.CycleCountLocations.Find(l => l.Location.Id == done.locationid);
                            if (location != null)
                            {
                                location.CycleCountId = created.CycleCountId;
                                CycleCountLocationCountDataAccess.SaveCycleCountLocationCountFromRest(location, CycleCountLocationCountDataAccess.GetCycleCountItemCounts(done.cyclecountlocationcountid));
                                CycleCountLocationCountDataAccess.DeleteClaimedCycleCountLocationOfflineById(created.CycleCountId, location.CycleCountLocationId, 0, 0);
                            }
                            CycleCountLocationCountDataAccess.DeleteCompletedCycleCountLocation(done.cyclecountlocationcountid);
                        }

                        if (!string.IsNullOrEmpty(notifyEmail))
                        {
                            CycleCountLocationCountDataAccess.UpdateNotifyEmail(notifyEmail, saved.OfflineCycleCountId);
                        }
                    }

                    foreach (OfflineRemovedCycleCountLocation removed in CycleCountLocationCountDataAccess.GetRemovedCycleCountLocations().FindAll(r => r.CycleCountId == 0 && r.OfflineCycleCountId == offlineId))
                    {
                        CycleCountLocationCountDataAccess.DeleteRemovedCycleCountLocation(removed.OfflineRemovedCycleCountLocationId);
                    }
                    CycleCountLocationCountDataAccess.DeleteClaimedCycleCountOfflineById(0, offlineId);
                }
            }
            catch (OfflineException)
            {
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
        }
    }
}
