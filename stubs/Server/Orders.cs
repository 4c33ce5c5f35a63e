using Newtonsoft.Json.Linq;

namespace Server
{
    public static partial class ServerStandIn
    {
        /// <summary>
        /// Old-API orders to pick, customer orders under customerorders and transfer orders under
        /// transferorders. status "pick" lists the orders not yet shipped (customer orders of their
        /// warehouse, transfer orders from their origin), fully picked ones too, in the user's
        /// warehouse unless includeAllWarehouses; with includeItems or includeAllocation each carries
        /// its allocation lines and the serials free to pick there. An order is claimed for picking
        /// by one user at a time; a pick takes its quantity and serials out of the allocation and
        /// the location's stock.
        /// </summary>
        static void MapOrders(WebApplication app, Store s)
        {
            foreach (bool transfer in new[] { false, true })
            {
                string path = "/services/rest/" + (transfer ? "transferorders" : "customerorders");

                app.MapGet(path, (HttpContext c, string status, bool includeAllocation = false, bool includeItems = false, bool includeAllWarehouses = false) =>
                    Answer(s, c, me => Json(Listed(s, transfer, me, status, includeAllWarehouses).Select(o => OrderJson(s, o, includeItems || includeAllocation)).ToList())));

                app.MapGet(path + "/count", (HttpContext c, string status, bool partiallyAllocated = false) =>
                    Answer(s, c, me => Json(new { count = Listed(s, transfer, me, status, false).Count(o => !partiallyAllocated || PartiallyAllocated(Allocations(s, o), Lines(s, o).Sum(l => l.ordered))) })));

                app.MapGet(path + "/{id:int}", (HttpContext c, int id) => ForOrder(s, c, transfer, id, (me, o) => Json(OrderJson(s, o, true))));

                app.MapGet(path + "/{id:int}/claim", (HttpContext c, int id) => ForOrder(s, c, transfer, id, (me, o) => Json(UserMini(s, o.claimer))));

                // Claiming an order another user holds answers that user and changes nothing; so
                // does releasing it.
                app.MapPut(path + "/{id:int}/claim", (HttpContext c, int id) => ForOrder(s, c, transfer, id, (me, o) =>
                {
                    if (o.claimer == 0)
                    {
                        o.setClaimer(me.userid);
                    }
                    return Json(UserMini(s, o.claimer));
                }));

                app.MapDelete(path + "/{id:int}/claim", (HttpContext c, int id) => ForOrder(s, c, transfer, id, (me, o) =>
                {
                    if (o.claimer == me.userid)
                    {
                        o.setClaimer(0);
                    }
                    return Json(UserMini(s, o.claimer));
                }));

                app.MapGet(path + "/{id:int}/counts", (HttpContext c, int id) => ForOrder(s, c, transfer, id, (me, o) =>
                {
                    var lines = Lines(s, o);
                    return Json(new
                    {
                        allocatedcount = Allocations(s, o).Sum(a => a.quantity),
                        dropshipcount = lines.Where(l => l.dropship).Sum(l => l.ordered),
                        nonmaterialcount = lines.Where(l => l.nonmaterial).Sum(l => l.ordered),
                        orderedcount = lines.Sum(l => l.ordered),
                        pickedcount = lines.Where(l => !l.dropship && !l.nonmaterial).Sum(l => l.picked),
                        shippedcount = lines.Sum(l => l.shipped),
                    });
                }));

                app.MapGet(path + "/{id:int}/items", (HttpContext c, int id) => ForOrder(s, c, transfer, id, (me, o) =>
                {
                    var allocs = Allocations(s, o);
                    return Json(Lines(s, o).Select(l =>
                    {
                        var item = s.items.First(i => i.imasterid == l.imasterid);
                        var mine = allocs.Where(a => LineId(a) == l.id).ToList();
                        return new Dictionary<string, object>
                        {
                            [transfer ? "transferorderitemid" : "customerorderitemid"] = l.id,
                            ["itemmaster"] = new { item.imasterid, sku = item.imastersku, description = item.imasterdesc, uom = item.imasteruom },
                            ["orderedquantity"] = l.ordered,
                            ["allocatedquantity"] = mine.Sum(a => a.quantity - a.pickedquantity),
                            ["pickedquantity"] = l.picked,
                        };
                    }).ToList());
                }));

                app.MapGet(path + "/{id:int}/items/pick", (HttpContext c, int id) => ForOrder(s, c, transfer, id, (me, o) => Json(AllocationLines(s, o))));

                app.MapPut(path + "/{id:int}/items/pick", async (HttpContext c, int id) =>
                {
                    JToken body = await Body(c);
                    return ForOrder(s, c, transfer, id, (me, o) => Pick(s, me, o, body as JArray ?? new JArray()));
                });
            }

            app.MapGet("/services/rest/serials", (HttpContext c, int customer_order = 0, int transfer_order = 0) =>
                ForOrder(s, c, customer_order <= 0, customer_order > 0 ? customer_order : transfer_order, (me, o) => Json(AvailableSerials(s, Allocations(s, o)))));
        }

        /// <summary>An order of either kind as picking sees it: its ids, warehouse and claimer.</summary>
        sealed class PickOrder
        {
            public int coid, toid, whid;
            public object row;
            public Func<int> getClaimer;
            public Action<int> setClaimer;
            public int claimer => getClaimer();
        }

        /// <summary>An order line of either kind.</summary>
        sealed record OrderLine(int id, int imasterid, double ordered, double picked, double shipped, bool dropship, bool nonmaterial);

        static PickOrder FindOrder(Store s, bool transfer, int id)
        {
            if (transfer)
            {
                var t = s.transferorders.FirstOrDefault(o => o.transferorderid == id);
                return t == null ? null : new PickOrder { toid = id, whid = t.originwhid, row = t, getClaimer = () => t.pickclaimerid, setClaimer = v => t.pickclaimerid = v };
            }
            var co = s.customerorders.FirstOrDefault(o => o.customerorderid == id);
            return co == null ? null : new PickOrder { coid = id, whid = co.whid, row = co, getClaimer = () => co.pickclaimerid, setClaimer = v => co.pickclaimerid = v };
        }

        static List<OrderLine> Lines(Store s, PickOrder o)
            => o.coid > 0
                ? s.customerorderitems.Where(l => l.customerorderid == o.coid).Select(l => new OrderLine(l.customerorderitemid, l.imasterid, l.orderedquantity, l.pickedquantity, l.shippedquantity, l.dropship, l.nonmaterial)).ToList()
                : s.transferorderitems.Where(l => l.transferorderid == o.toid).Select(l => new OrderLine(l.transferorderitemid, l.imasterid, l.quantity, l.pickedquantity, l.shippedquantity, false, false)).ToList();

        static int LineId(Allocation a) => a.customerorderitemid > 0 ? a.customerorderitemid : a.transferorderitemid;

        static List<Allocation> Allocations(Store s, PickOrder o)
        {
            var ids = Lines(s, o).Select(l => l.id).ToHashSet();
            return s.allocations.Where(a => (o.coid > 0 ? a.customerorderitemid : a.transferorderitemid) is int id && id > 0 && ids.Contains(id)).ToList();
        }

        static IResult Answer(Store s, HttpContext c, Func<User, IResult> answer)
        {
            lock (s)
            {
                var me = OldApiUser(s, c);
                return me == null ? Unauthorized() : answer(me);
            }
        }

        static IResult ForOrder(Store s, HttpContext c, bool transfer, int id, Func<User, PickOrder, IResult> answer)
            => Answer(s, c, me => FindOrder(s, transfer, id) is PickOrder o ? answer(me, o) : Error(404, "not_found", "Order not found"));

        /// <summary>The orders of a status that are not shipped: customer orders with a material line not fully shipped, open transfer orders with a line not shipped.</summary>
        static List<PickOrder> Listed(Store s, bool transfer, User me, string status, bool allWarehouses)
            => (transfer
                    ? s.transferorders.Where(t => !t.shipped && !t.completed && !t.cancelled).Select(t => FindOrder(s, true, t.transferorderid))
                    : s.customerorders.Select(o => FindOrder(s, false, o.customerorderid)))
                .Where(o => status == "pick" && (allWarehouses || o.whid == me.whid)
                    && Lines(s, o).Any(l => !l.dropship && !l.nonmaterial && l.shipped < l.ordered))
                .ToList();

        static object OrderJson(Store s, PickOrder o, bool items)
        {
            var all = Lines(s, o);
            var lines = all.Where(l => !l.dropship && !l.nonmaterial).ToList();
            var allocs = Allocations(s, o);
            var common = new Dictionary<string, object>
            {
                ["partiallyallocated"] = PartiallyAllocated(allocs, lines.Sum(l => l.ordered)),
                ["pickclaimerid"] = o.claimer,
                ["orderedcount"] = all.Sum(l => l.ordered),
                ["pickedcount"] = lines.Sum(l => l.picked),
                ["dropshipcount"] = all.Where(l => l.dropship).Sum(l => l.ordered),
                ["items"] = items ? AllocationLines(s, o) : null,
                ["availableserials"] = items ? AvailableSerials(s, allocs) : null,
            };
            if (o.row is CustomerOrder co)
            {
                common["customerorderid"] = co.customerorderid;
                common["ordernumber"] = co.ordernumber;
                common["ordereddate"] = co.ordereddate;
                common["customerfullname"] = co.customerfullname;
                common["warehouse"] = WarehouseMini(s, co.whid);
            }
            else
            {
                var t = (TransferOrder)o.row;
                common["transferorderid"] = t.transferorderid;
                common["createddate"] = t.createddate;
                common["originwarehouse"] = WarehouseMini(s, t.originwhid);
                common["destinationwarehouse"] = WarehouseMini(s, t.destinationwhid);
            }
            return common;
        }

        static List<object> AllocationLines(Store s, PickOrder o)
            => Allocations(s, o).Select(a => AllocationLine(s, a, o.coid, o.toid)).ToList();

        /// <summary>
        /// Takes picks [{customer|transferorderitemid, locationid, lotnumber, quantity, serials}]:
        /// each from the order line's allocations at that location and lot, no more than is left
        /// to pick there, serialized items with one free serial of those stock lines per unit. All
        /// or nothing; the answer is the order's allocation lines.
        /// </summary>
        static IResult Pick(Store s, User me, PickOrder o, JArray picks)
        {
            if (o.claimer != 0 && o.claimer != me.userid)
            {
                return Error(403, "claimed", "The order is claimed by another user");
            }
            var allocs = Allocations(s, o);
            var left = allocs.ToDictionary(a => a, a => a.quantity - a.pickedquantity);
            var plan = new List<(Allocation a, double qty, Serial serial)>();
            foreach (JToken pick in picks)
            {
                int lineId = (int?)Get(pick, o.coid > 0 ? "customerorderitemid" : "transferorderitemid") ?? 0;
                int locationId = (int?)Get(pick, "locationid") ?? 0;
                string lot = (string)Get(pick, "lotnumber") ?? "";
                double qty = (double?)Get(pick, "quantity") ?? 0;
                var serials = (Get(pick, "serials") as JArray)?.Select(x => ((string)x ?? "").ToUpperInvariant()).ToList() ?? new List<string>();
                var from = allocs.Where(a => LineId(a) == lineId && s.stock.First(i => i.invitemid == a.invitemid) is var line
                    && line.invlocationid == locationId && (line.lotnumber ?? "") == lot).ToList();
                if (from.Count == 0 || qty <= 0 || qty > from.Sum(a => left[a]))
                {
                    return Error(400, "bad_quantity", "Nothing to pick there in that quantity", lineId.ToString());
                }
                var item = s.items.First(i => i.imasterid == s.stock.First(l => l.invitemid == from[0].invitemid).imasterid);
                if (item.serialized == 1)
                {
                    if (serials.Count != qty || serials.Distinct().Count() != serials.Count)
                    {
                        return Error(400, "bad_serials", "A serialized line needs one serial per unit", lineId.ToString());
                    }
                    foreach (string number in serials)
                    {
                        var serial = s.serials.FirstOrDefault(x => x.serialno.ToUpperInvariant() == number && x.reservefororderid == 0 && x.reservefortransferid == 0);
                        var a = serial == null ? null : from.FirstOrDefault(x => x.invitemid == serial.invitemid && left[x] >= 1);
                        if (a == null || plan.Any(p => p.serial == serial))
                        {
                            return Error(400, "bad_serials", "Serial " + number + " is not free to pick there", lineId.ToString());
                        }
                        left[a] -= 1;
                        plan.Add((a, 1, serial));
                    }
                }
                else
                {
                    foreach (var a in from)
                    {
                        double take = Math.Min(qty, left[a]);
                        if (take > 0)
                        {
                            left[a] -= take;
                            qty -= take;
                            plan.Add((a, take, null));
                        }
                    }
                }
            }
            foreach (var (a, qty, serial) in plan)
            {
                a.pickedquantity += qty;
                s.stock.First(i => i.invitemid == a.invitemid).stockquantity -= qty;
                if (o.coid > 0)
                {
                    s.customerorderitems.First(l => l.customerorderitemid == a.customerorderitemid).pickedquantity += qty;
                }
                else
                {
                    s.transferorderitems.First(l => l.transferorderitemid == a.transferorderitemid).pickedquantity += qty;
                }
                if (serial != null)
                {
                    serial.reservefororderid = o.coid;
                    serial.reservefortransferid = o.toid;
                }
            }
            return Json(AllocationLines(s, o));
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
