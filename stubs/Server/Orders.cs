namespace Server
{
    public static partial class ServerStandIn
    {
        /// <summary>
        /// Old-API order lists. status "pick": orders with something left to pick (allocated or
        /// not; customer orders of their warehouse, transfer orders from their origin, not shipped),
        /// in the user's warehouse unless includeAllWarehouses. With includeItems or
        /// includeAllocation each carries its allocation lines and the serials free to pick there.
        /// </summary>
        static void MapOrders(WebApplication app, Store s)
        {
            app.MapGet("/services/rest/customerorders", (HttpContext c, string status, bool includeAllocation = false, bool includeItems = false, bool includeAllWarehouses = false) =>
            {
                lock (s)
                {
                    var me = OldApiUser(s, c);
                    if (me == null)
                    {
                        return Unauthorized();
                    }
                    return Json(s.customerorders
                        .Where(o => includeAllWarehouses || o.whid == me.whid)
                        .Select(o => (o, all: s.customerorderitems.Where(l => l.customerorderid == o.customerorderid).ToList()))
                        .Select(x => (x.o, x.all, lines: x.all.Where(l => !l.dropship && !l.nonmaterial).ToList()))
                        .Where(x => status == "pick" && x.lines.Any(l => l.pickedquantity < l.orderedquantity))
                        .Select(x =>
                        {
                            var allocs = s.allocations.Where(a => a.customerorderitemid > 0 && x.lines.Any(l => l.customerorderitemid == a.customerorderitemid)).ToList();
                            bool items = includeItems || includeAllocation;
                            return new
                            {
                                x.o.customerorderid,
                                x.o.ordernumber,
                                x.o.ordereddate,
                                x.o.customerfullname,
                                warehouse = WarehouseMini(s, x.o.whid),
                                partiallyallocated = PartiallyAllocated(allocs, x.lines.Sum(l => l.orderedquantity)),
                                x.o.pickclaimerid,
                                orderedcount = x.all.Sum(l => l.orderedquantity),
                                pickedcount = x.lines.Sum(l => l.pickedquantity),
                                dropshipcount = x.all.Where(l => l.dropship).Sum(l => l.orderedquantity),
                                items = items ? allocs.Select(a => AllocationLine(s, a, x.o.customerorderid, 0)).ToList() : null,
                                availableserials = items ? AvailableSerials(s, allocs) : null,
                            };
                        }).ToList());
                }
            });

            app.MapGet("/services/rest/transferorders", (HttpContext c, string status, bool includeAllocation = false, bool includeItems = false, bool includeAllWarehouses = false) =>
            {
                lock (s)
                {
                    var me = OldApiUser(s, c);
                    if (me == null)
                    {
                        return Unauthorized();
                    }
                    return Json(s.transferorders
                        .Where(o => (includeAllWarehouses || o.originwhid == me.whid) && !o.shipped && !o.completed && !o.cancelled)
                        .Select(o => (o, lines: s.transferorderitems.Where(l => l.transferorderid == o.transferorderid).ToList()))
                        .Where(x => status == "pick" && x.lines.Any(l => l.pickedquantity < l.quantity))
                        .Select(x =>
                        {
                            var allocs = s.allocations.Where(a => a.transferorderitemid > 0 && x.lines.Any(l => l.transferorderitemid == a.transferorderitemid)).ToList();
                            bool items = includeItems || includeAllocation;
                            return new
                            {
                                x.o.transferorderid,
                                x.o.createddate,
                                originwarehouse = WarehouseMini(s, x.o.originwhid),
                                destinationwarehouse = WarehouseMini(s, x.o.destinationwhid),
                                partiallyallocated = PartiallyAllocated(allocs, x.lines.Sum(l => l.quantity)),
                                x.o.pickclaimerid,
                                orderedcount = x.lines.Sum(l => l.quantity),
                                pickedcount = x.lines.Sum(l => l.pickedquantity),
                                dropshipcount = 0,
                                items = items ? allocs.Select(a => AllocationLine(s, a, 0, x.o.transferorderid)).ToList() : null,
                                availableserials = items ? AvailableSerials(s, allocs) : null,
                            };
                        }).ToList());
                }
            });
        }

        /// <summary>Some, but not all, of the ordered quantity is allocated.</summary>
        static bool PartiallyAllocated(List<Allocation> allocs, double ordered)
        {
            double allocated = allocs.Sum(a => a.quantity);
            return allocated > 0 && allocated < ordered;
        }

        /// <summary>
        /// An allocation as Customer/TransferOrderItemAllocation: allocatedquantity is what is
        /// still to pick of it (allocated less picked).
        /// </summary>
        static object AllocationLine(Store s, Allocation a, int customerOrderId, int transferOrderId)
        {
            var line = s.stock.First(i => i.invitemid == a.invitemid);
            var item = s.items.First(i => i.imasterid == line.imasterid);
            var location = s.locations.First(l => l.ilid == line.invlocationid);
            return new
            {
                customerorderid = customerOrderId,
                a.customerorderitemid,
                transferorderid = transferOrderId,
                a.transferorderitemid,
                itemmaster = new { item.imasterid, sku = item.imastersku, description = item.imasterdesc, uom = item.imasteruom },
                location = new { id = location.ilid, name = location.ilname },
                lotnumber = line.lotnumber ?? "",
                expirationdate = Expiry(line),
                allocatedquantity = a.quantity - a.pickedquantity,
                a.pickedquantity,
            };
        }

        /// <summary>The serials not yet reserved by a pick on the allocated stock lines, by item and location.</summary>
        static List<object> AvailableSerials(Store s, List<Allocation> allocs)
            => allocs.Select(a => a.invitemid).Distinct()
                .Select(id => s.stock.First(i => i.invitemid == id))
                .Select(line => new
                {
                    itemmasterid = line.imasterid,
                    locationid = line.invlocationid,
                    serials = s.serials.Where(x => x.invitemid == line.invitemid && x.reservefororderid == 0 && x.reservefortransferid == 0)
                        .Select(x => new { x.serialid, serialnumber = x.serialno }).ToList(),
                })
                .Where(x => x.serials.Count > 0).ToList<object>();
    }
}
