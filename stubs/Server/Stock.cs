using Newtonsoft.Json.Linq;

namespace Server
{
    public static partial class ServerStandIn
    {
        /// <summary>
        /// Inventory of the user's warehouse: the item list (one row per item in stock, by SKU, paged),
        /// an item's stock by location and by stock line (a row per serial), and stock adjustments.
        /// </summary>
        static void MapStock(WebApplication app, Store s)
        {
            app.MapGet("/services/rest/items", (HttpContext c, int page = 0, int perpage = 50) =>
            {
                lock (s)
                {
                    var me = OldApiUser(s, c);
                    if (me == null)
                    {
                        return Unauthorized();
                    }
                    return Json(InStock(s, me.whid).GroupBy(i => i.imasterid)
                        .Select(g => (item: s.items.First(x => x.imasterid == g.Key), lines: g.ToList()))
                        .OrderBy(x => x.item.imastersku, StringComparer.Ordinal)
                        .Skip(page * perpage).Take(perpage)
                        .Select(x => new
                        {
                            x.item.imasterid,
                            sku = x.item.imastersku,
                            description = x.item.imasterdesc ?? "",
                            category = s.categories.FirstOrDefault(k => k.categoryid == x.item.categoryid)?.categoryname ?? "",
                            upc = x.item.imasterupc ?? "",
                            lotnumber = "",
                            locationid = x.lines[0].invlocationid,
                            instock = x.lines.Sum(i => i.stockquantity),
                            allocated = s.allocations.Where(a => x.lines.Any(i => i.invitemid == a.invitemid)).Sum(a => a.quantity - a.pickedquantity),
                            userfield1 = x.item.userfield1 ?? "",
                            userfield2 = x.item.userfield2 ?? "",
                            userfield3 = x.item.userfield3 ?? "",
                            userfield4 = x.item.userfield4 ?? "",
                            userfield5 = x.item.userfield5 ?? "",
                        }).ToList());
                }
            });

            app.MapGet("/services/rest/inventory/{id:int}/locations", (HttpContext c, int id) =>
            {
                lock (s)
                {
                    var me = OldApiUser(s, c);
                    if (me == null)
                    {
                        return Unauthorized();
                    }
                    return Json(InStock(s, me.whid).Where(i => i.imasterid == id).GroupBy(i => i.invlocationid).Select(g => new
                    {
                        locationid = g.Key.ToString(),
                        location = s.locations.First(l => l.ilid == g.Key).ilname,
                        quantity = g.Sum(i => i.stockquantity),
                    }).ToList());
                }
            });

            app.MapGet("/services/rest/inventory/{id:int}/locations/split", (HttpContext c, int id) =>
            {
                lock (s)
                {
                    var me = OldApiUser(s, c);
                    if (me == null)
                    {
                        return Unauthorized();
                    }
                    var item = s.items.FirstOrDefault(x => x.imasterid == id);
                    return Json(InStock(s, me.whid).Where(i => i.imasterid == id).SelectMany(i =>
                    {
                        var serials = s.serials.Where(x => x.invitemid == i.invitemid).Select(x => x.serialno).ToList();
                        return (serials.Count > 0 ? serials : new List<string> { "" }).Select(serial => new
                        {
                            i.invitemid,
                            i.imasterid,
                            locationid = i.invlocationid.ToString(),
                            targetlocationid = i.targetlocationid.ToString(),
                            location = s.locations.First(l => l.ilid == i.invlocationid).ilname,
                            lotnumber = i.lotnumber ?? "",
                            serialno = serial,
                            serialized = item?.serialized == 1,
                            i.expirydate,
                            expected = serials.Count > 0 ? 1 : i.stockquantity,
                            clientid = (item?.clientid ?? 0).ToString(),
                            clientname = "",
                        });
                    }).ToList());
                }
            });

            app.MapPost("/rest/cycle-counts/adjustments", async (HttpContext c) =>
            {
                JToken body = await Body(c);
                lock (s)
                {
                    var me = NewApiUser(s, c);
                    if (me == null)
                    {
                        return Unauthorized();
                    }
                    if (!RolesOf(s, me).Any(r => r.rolecode is "ADMIN" or "OPGRP" or "APPROVER"))
                    {
                        return Error(403, "forbidden", "Not allowed to adjust stock");
                    }
                    return Adjust(s, me, body);
                }
            });
        }

        /// <summary>Stock lines of a warehouse that hold stock.</summary>
        static IEnumerable<InvItem> InStock(Store s, int whid) => s.stock.Where(i => i.whid == whid && i.stockquantity > 0);

        /// <summary>
        /// Applies a StockAdjustment: found less damaged stays in stock. A counted line (or one serial
        /// of it) is found by its id, else by item, location, lot and expiry; an unexpected item adds
        /// to such a line or makes a new one (with its serial). A location of an open cycle count is
        /// refused.
        /// </summary>
        static IResult Adjust(Store s, User me, JToken body)
        {
            int itemId = (int?)Get(body, "itemId") ?? 0, locationId = (int?)Get(body, "locationId") ?? 0, invItemId = (int?)Get(body, "invItemId") ?? 0;
            string lot = (string)Get(body, "lotNumber") ?? "", serial = (string)Get(body, "serialNumber") ?? "";
            DateTime expiry = (DateTime?)Get(body, "expirationDate") ?? DateTime.MinValue;
            double kept = ((double?)Get(body, "found") ?? 0) - ((double?)Get(body, "damaged") ?? 0);
            bool unexpected = (bool?)Get(body, "unexpected") ?? false;

            var location = s.locations.FirstOrDefault(l => l.ilid == locationId && l.warehouseid == me.whid);
            if (location == null || !s.items.Any(i => i.imasterid == itemId))
            {
                return Error(404, "not_found", location == null ? "Location not found" : "Item not found");
            }
            if (s.cyclecountlocations.Any(l => l.invlocid == locationId && !l.completed && s.cyclecounts.Any(cc => cc.ccid == l.ccid && !cc.completed)))
            {
                return Error(409, "location_in_cycle_count", $"{location.ilname} is in an open cycle count", "locationId");
            }

            var line = s.stock.FirstOrDefault(i => i.invitemid == invItemId && invItemId > 0 && i.imasterid == itemId)
                ?? s.stock.FirstOrDefault(i => i.imasterid == itemId && i.invlocationid == locationId && (i.lotnumber ?? "") == lot && i.expirydate.Date == expiry.Date
                    && (serial == "" || unexpected || s.serials.Any(x => x.invitemid == i.invitemid && x.serialno == serial)));
            if (unexpected && (line == null || serial != ""))
            {
                line = new InvItem { invitemid = Store.NextId(s.stock, i => i.invitemid), whid = me.whid, imasterid = itemId, invlocationid = locationId, lotnumber = lot, expirydate = expiry, datedelivered = DateTime.UtcNow, putaway = 1, accepted = 1, purchasedprice = s.items.First(i => i.imasterid == itemId).imasterprice };
                s.stock.Add(line);
            }
            if (line == null)
            {
                return Error(404, "not_found", "Stock line not found");
            }

            if (unexpected)
            {
                double added = serial == "" ? Math.Max(0, kept) : kept >= 1 ? 1 : 0;
                line.stockquantity += added;
                line.deliveredquantity += added;
                if (serial != "" && added > 0)
                {
                    s.serials.Add(new Serial { serialid = Store.NextId(s.serials, x => x.serialid), serialno = serial, imasterid = itemId, invitemid = line.invitemid });
                }
            }
            else if (serial != "")
            {
                // One serial counted: gone unless found and not damaged.
                if (kept < 1 && s.serials.RemoveAll(x => x.invitemid == line.invitemid && x.serialno == serial) > 0)
                {
                    line.stockquantity -= 1;
                }
            }
            else
            {
                line.stockquantity = Math.Max(0, kept);
            }
            return Json(new { line.invitemid, line.imasterid, locationid = line.invlocationid, line.stockquantity });
        }
    }
}
