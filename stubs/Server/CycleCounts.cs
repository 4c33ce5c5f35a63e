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
                    return Json(s.cyclecounts.Where(cc => !cc.completed && cc.whid == me.whid).Select(cc =>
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
                    }).ToList());
                }
            });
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
