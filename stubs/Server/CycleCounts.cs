using Newtonsoft.Json.Linq;

namespace Server
{
    public static partial class ServerStandIn
    {
        /// <summary>
        /// Old-API cycle counts: the open counts of the user's warehouse; with includeLocations
        /// each carries its locations with their expected lines (the stock there now).
        /// </summary>
        static void MapCycleCounts(WebApplication app, Store s)
        {
            app.MapGet("/services/rest/cyclecounts", (HttpContext c, bool includeLocations = false) =>
            {
                lock (s)
                {
                    var me = OldApiUser(s, c);
                    if (me == null)
                    {
                        return Unauthorized();
                    }
                    return Json(s.cyclecounts.Where(cc => !cc.completed && cc.whid == me.whid).Select(cc => CycleCountJson(s, cc, includeLocations)).ToList());
                }
            });

            // The open counts of the user's warehouse.
            app.MapGet("/services/rest/cyclecounts/count", (HttpContext c) => WithUser(s, c, me =>
                Json(new { count = s.cyclecounts.Count(cc => !cc.completed && cc.whid == me.whid) })));

            // A new unclaimed count (or claimed by claimerId) of the given locations and the locations under
            // them, leaving out those in another open count; its lines are the stock there now.
            app.MapPost("/services/rest/cyclecounts", async (HttpContext c) =>
            {
                JToken body = await Body(c);
                return WithUser(s, c, me =>
                {
                    var ids = (Get(body, "locationIds") as JArray)?.Select(t => (int)t).ToList() ?? new List<int>();
                    var chosen = s.locations.Where(l => ids.Contains(l.ilid) && l.warehouseid == me.whid).ToList();
                    var counted = s.cyclecountlocations.Where(l => !l.completed && s.cyclecounts.Any(cc => cc.ccid == l.ccid && !cc.completed)).Select(l => l.invlocid).ToHashSet();
                    var locations = s.locations.Where(l => chosen.Any(p => p.warehouseid == l.warehouseid && p.lft <= l.lft && l.rgt <= p.rgt) && !counted.Contains(l.ilid)).ToList();
                    if (locations.Count == 0)
                    {
                        return Error(400, "no_locations", "No location to count", "locationIds");
                    }
                    var cc = new CycleCount { ccid = Store.NextId(s.cyclecounts, x => x.ccid), userid = me.userid, claimerid = (int?)Get(body, "claimerId") ?? 0, datestarted = DateTime.UtcNow, whid = me.whid };
                    s.cyclecounts.Add(cc);
                    foreach (var l in locations)
                    {
                        s.cyclecountlocations.Add(new CycleCountLocation { cclid = Store.NextId(s.cyclecountlocations, x => x.cclid), ccid = cc.ccid, invlocid = l.ilid });
                    }
                    return Json(CycleCountJson(s, cc, true));
                });
            });

            app.MapGet("/services/rest/cyclecounts/{id:int}", (HttpContext c, int id) => WithCount(s, c, id, (me, cc) => Json(CycleCountJson(s, cc, true))));

            app.MapPut("/services/rest/cyclecounts/{id:int}/claim", (HttpContext c, int id) => WithCount(s, c, id, (me, cc) =>
            {
                if (cc.claimerid != 0 && cc.claimerid != me.userid)
                {
                    return Error(409, "claimed", "The count is claimed by another user");
                }
                cc.claimerid = me.userid;
                return Json(UserMini(s, cc.claimerid));
            }));

            app.MapDelete("/services/rest/cyclecounts/{id:int}/claim", (HttpContext c, int id) => WithCount(s, c, id, (me, cc) =>
            {
                if (cc.claimerid == me.userid)
                {
                    cc.claimerid = 0;
                }
                return Json(UserMini(s, cc.claimerid));
            }));

            app.MapGet("/services/rest/cyclecounts/{id:int}/locations", (HttpContext c, int id) => WithCount(s, c, id, (me, cc) =>
                Json(s.cyclecountlocations.Where(l => l.ccid == cc.ccid).Select(l => CycleCountLocationJson(s, l)).ToList())));

            app.MapGet("/services/rest/cyclecounts/{id:int}/locations/{cclid:int}", (HttpContext c, int id, int cclid) => WithCount(s, c, id, (me, cc) =>
            {
                var l = s.cyclecountlocations.FirstOrDefault(x => x.ccid == cc.ccid && x.cclid == cclid);
                return l == null ? Error(404, "not_found", "No such location in the count") : Json(CycleCountLocationJson(s, l));
            }));

            // Completes a location: the stock there takes the counted quantities less the damaged (written
            // off), unexpected lines and serials are added, serials not found leave.
            app.MapPut("/services/rest/cyclecounts/{id:int}/locations/{cclid:int}", async (HttpContext c, int id, int cclid) =>
            {
                JToken body = await Body(c);
                return WithCount(s, c, id, (me, cc) =>
                {
                    var l = s.cyclecountlocations.FirstOrDefault(x => x.ccid == cc.ccid && x.cclid == cclid && !x.completed);
                    if (l == null || body is not JArray lines)
                    {
                        return Error(404, "not_found", "No open location of the count with this id");
                    }
                    ApplyCounts(s, l.invlocid, lines);
                    l.completed = true;
                    CompleteWhenDone(s, cc);
                    return Json(CycleCountJson(s, cc, false));
                });
            });

            app.MapDelete("/services/rest/cyclecounts/{id:int}/locations/{cclid:int}", (HttpContext c, int id, int cclid) => WithCount(s, c, id, (me, cc) =>
            {
                var l = s.cyclecountlocations.FirstOrDefault(x => x.ccid == cc.ccid && x.cclid == cclid && !x.completed);
                if (l == null)
                {
                    return Error(404, "not_found", "No open location of the count with this id");
                }
                s.cyclecountlocations.Remove(l);
                CompleteWhenDone(s, cc);
                return Json(new { status = "success" });
            }));

            // The address told when the count is done; the last location's removal may complete the
            // count before it arrives.
            app.MapPut("/services/rest/cyclecounts/{id:int}/notifyemail", async (HttpContext c, int id) =>
            {
                JToken body = await Body(c);
                return WithCount(s, c, id, (me, cc) =>
                {
                    cc.notifyemail = (string)Get(body, "notifyEmail");
                    return Json(CycleCountJson(s, cc, false));
                }, open: false);
            });
        }

        static IResult WithUser(Store s, HttpContext c, Func<User, IResult> action)
        {
            lock (s)
            {
                var me = OldApiUser(s, c);
                return me == null ? Unauthorized() : action(me);
            }
        }

        /// <summary>Runs action on an open (or any) count of the user's warehouse, else answers 404.</summary>
        static IResult WithCount(Store s, HttpContext c, int id, Func<User, CycleCount, IResult> action, bool open = true) => WithUser(s, c, me =>
        {
            var cc = s.cyclecounts.FirstOrDefault(x => x.ccid == id && !(open && x.completed) && x.whid == me.whid);
            return cc == null ? Error(404, "not_found", "No open cycle count with this id") : action(me, cc);
        });

        /// <summary>A count is done when none of its locations is left to count.</summary>
        static void CompleteWhenDone(Store s, CycleCount cc)
        {
            cc.completed = s.cyclecountlocations.Where(l => l.ccid == cc.ccid).All(l => l.completed);
        }

        static object CycleCountJson(Store s, CycleCount cc, bool includeLocations)
        {
            var locations = s.cyclecountlocations.Where(l => l.ccid == cc.ccid).ToList();
            int done = locations.Count(l => l.completed);
            return new
            {
                cyclecountid = cc.ccid,
                company = new { s.company.companyid },
                warehouse = WarehouseMini(s, cc.whid),
                user = UserMini(s, cc.userid),
                claimer = UserMini(s, cc.claimerid),
                claimed = cc.claimerid > 0,
                cc.datestarted,
                inprogress = done > 0,
                cc.completed,
                approved = false,
                locationcount = locations.Count,
                completedlocationcount = done,
                cc.notifyemail,
                cyclecountlocations = includeLocations ? locations.Select(l => CycleCountLocationJson(s, l)).ToList() : new List<object>(),
            };
        }

        /// <summary>
        /// The counted lines of a location, summed by item, lot, serial and expiry: each counted stock line
        /// takes found less damaged; a serial stays (or is added) when found and not damaged, else it leaves.
        /// </summary>
        static void ApplyCounts(Store s, int ilid, JArray lines)
        {
            int whid = s.locations.First(x => x.ilid == ilid).warehouseid;
            var counts = lines.GroupBy(t => (imasterid: (int)Get(t, "imasterid"), lot: (string)Get(t, "lotnumber") ?? "", serial: (string)Get(t, "serial") ?? "",
                    expiry: (DateTime?)Get(t, "expirationdate") ?? DateTime.MinValue))
                .Select(g => (g.Key, quantity: g.Sum(t => (double)Get(t, "found") - (double)Get(t, "damaged"))));
            foreach (var (key, quantity) in counts)
            {
                var stockLine = s.stock.FirstOrDefault(i => i.invlocationid == ilid && i.imasterid == key.imasterid && (i.lotnumber ?? "") == key.lot && i.expirydate.Date == key.expiry.Date);
                if (stockLine == null && (quantity <= 0 || !s.items.Any(i => i.imasterid == key.imasterid)))
                {
                    continue;
                }
                if (stockLine == null)
                {
                    stockLine = new InvItem { invitemid = Store.NextId(s.stock, i => i.invitemid), whid = whid, imasterid = key.imasterid, invlocationid = ilid, datedelivered = DateTime.UtcNow,
                        expirydate = key.expiry, putaway = 1, accepted = 1, lotnumber = key.lot };
                    s.stock.Add(stockLine);
                }
                if (key.serial == "")
                {
                    stockLine.stockquantity = Math.Max(0, quantity);
                    continue;
                }
                var serial = s.serials.FirstOrDefault(x => x.imasterid == key.imasterid && x.serialno == key.serial);
                var held = serial == null ? null : s.stock.FirstOrDefault(i => i.invitemid == serial.invitemid);
                if (quantity > 0 && held?.invlocationid != ilid)
                {
                    if (serial == null)
                    {
                        s.serials.Add(serial = new Serial { serialid = Store.NextId(s.serials, x => x.serialid), serialno = key.serial, imasterid = key.imasterid });
                    }
                    if (held != null)
                    {
                        held.stockquantity--;
                    }
                    serial.invitemid = stockLine.invitemid;
                    stockLine.stockquantity++;
                }
                else if (quantity <= 0 && held?.invlocationid == ilid)
                {
                    s.serials.Remove(serial);
                    held.stockquantity--;
                }
            }
        }

        /// <summary>A count's location with its expected lines: one per stock line there, or per serial (expected 1).</summary>
        static object CycleCountLocationJson(Store s, CycleCountLocation l)
        {
            var location = s.locations.First(x => x.ilid == l.invlocid);
            return new
            {
                cyclecountlocationid = l.cclid,
                cyclecountid = l.ccid,
                l.completed,
                location = new { id = location.ilid, name = location.ilname },
                items = s.stock.Where(i => i.invlocationid == l.invlocid && i.stockquantity > 0).SelectMany(i =>
                {
                    var item = s.items.First(x => x.imasterid == i.imasterid);
                    var serials = s.serials.Where(x => x.invitemid == i.invitemid).Select(x => x.serialno).ToList();
                    return (serials.Count > 0 ? serials : new List<string> { "" }).Select(serial => new
                    {
                        item.imasterid,
                        sku = item.imastersku,
                        description = item.imasterdesc,
                        uom = item.imasteruom,
                        lotnumber = i.lotnumber ?? "",
                        serial,
                        expirationdate = Expiry(i),
                        expected = serials.Count > 0 ? 1 : i.stockquantity,
                        found = 0,
                        damaged = 0,
                        anomaly = 0,
                    });
                }).ToList(),
            };
        }
    }
}
