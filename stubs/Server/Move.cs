using Newtonsoft.Json.Linq;

namespace Server
{
    public static partial class ServerStandIn
    {
        /// <summary>
        /// New-API stock of one location for the move-inventory carousel: the stock there (one row
        /// per item, lot and expiry), its free serials, and the move itself.
        /// </summary>
        static void MapMove(WebApplication app, Store s)
        {
            app.MapGet("/rest/inventory/items", (HttpContext c, int warehouseId, int locationId, int perPage = 100, int page = 1) =>
            {
                lock (s)
                {
                    if (NewApiUser(s, c) == null)
                    {
                        return Unauthorized();
                    }
                    var rows = s.stock.Where(i => i.whid == warehouseId && i.invlocationid == locationId && i.stockquantity > 0)
                        .GroupBy(i => (i.imasterid, lot: i.lotnumber ?? "", i.expirydate))
                        .Select(g =>
                        {
                            var item = s.items.First(x => x.imasterid == g.Key.imasterid);
                            var lines = g.Select(i => i.invitemid).ToList();
                            return new
                            {
                                item = new { id = item.imasterid, sku = item.imastersku, upc = item.imasterupc, description = item.imasterdesc, category = s.categories.FirstOrDefault(x => x.categoryid == item.categoryid)?.categoryname },
                                inStock = (int)g.Sum(i => i.stockquantity),
                                allocated = (int)s.allocations.Where(a => lines.Contains(a.invitemid)).Sum(a => a.quantity - a.pickedquantity),
                                lotNumber = g.Key.lot,
                                expirationDate = Expiry(g.First()),
                            };
                        }).OrderBy(r => r.item.sku).ToList();
                    int totalPages = Math.Max(1, (rows.Count + perPage - 1) / perPage);
                    return Json(new { inventory = rows.Skip((page - 1) * perPage).Take(perPage), meta = new { page, perPage, total = rows.Count, totalPages } });
                }
            });

            app.MapGet("/rest/inventory/serials", (HttpContext c, int warehouseId, int locationId) =>
            {
                lock (s)
                {
                    if (NewApiUser(s, c) == null)
                    {
                        return Unauthorized();
                    }
                    var lines = s.stock.Where(i => i.whid == warehouseId && i.invlocationid == locationId).Select(i => i.invitemid).ToList();
                    return Json(new
                    {
                        inventory = s.serials.Where(x => lines.Contains(x.invitemid) && x.reservefororderid == 0 && x.reservefortransferid == 0)
                            .GroupBy(x => x.imasterid)
                            .Select(g => new { item = new { id = g.Key }, serials = g.Select(x => new { serialNumber = x.serialno }) }),
                    });
                }
            });

            // Body: MoveInventoryModel. Each line with a quantity moves that many units (moveAll:
            // all of them) of its item, lot and expiry from the origin to the target; a partial
            // move of a serialized item names its serials. Nothing moves unless every line can.
            app.MapPut("/rest/inventory/move", async (HttpContext c) =>
            {
                JToken body = await Body(c);
                lock (s)
                {
                    if (NewApiUser(s, c) == null)
                    {
                        return Unauthorized();
                    }
                    var origin = s.locations.FirstOrDefault(l => l.ilid == (int?)Get(body, "originLocationId"));
                    var target = s.locations.FirstOrDefault(l => l.ilid == (int?)Get(body, "targetLocationId"));
                    if (origin == null || target == null || origin == target || origin.warehouseid != target.warehouseid)
                    {
                        return Error(400, "bad_location", "Choose an origin and a different target location of the same warehouse.");
                    }
                    var moves = new List<(List<InvItem> lines, double quantity, List<Serial> serials)>();
                    foreach (JToken line in (Get(body, "inventoryItems") as JArray ?? new JArray()).Select(x => Get(x, "moveItemObj")).Where(x => x != null && (int)Get(x, "quantity") > 0))
                    {
                        int id = (int)Get(line, "itemId");
                        string lot = (string)Get(line, "lotNumber") ?? "";
                        DateTime expiry = (DateTime?)Get(line, "expirationDate") ?? DateTime.MinValue;
                        var item = s.items.FirstOrDefault(x => x.imasterid == id);
                        var lines = s.stock.Where(i => i.invlocationid == origin.ilid && i.imasterid == id && (i.lotnumber ?? "") == lot && i.expirydate == expiry && i.stockquantity > 0).ToList();
                        double held = lines.Sum(i => i.stockquantity);
                        bool all = (bool?)Get(line, "moveAll") == true;
                        double quantity = all ? held : (int)Get(line, "quantity");
                        if (item == null || quantity > held || quantity == 0)
                        {
                            return Error(400, "insufficient_stock", $"{origin.ilname} holds {held} of {item?.imastersku ?? id.ToString()}; {quantity} cannot be moved.");
                        }
                        var serials = s.serials.Where(x => lines.Any(i => i.invitemid == x.invitemid)).ToList();
                        if (item.serialized == 1 && !all)
                        {
                            var names = (Get(line, "serialNumbers") as JArray ?? new JArray()).Select(x => (string)x).Distinct().ToList();
                            serials = serials.Where(x => names.Contains(x.serialno)).ToList();
                            if (names.Count != quantity || serials.Count != quantity)
                            {
                                return Error(400, "serials", $"Name {quantity} serials of {item.imastersku} held at {origin.ilname}.");
                            }
                        }
                        moves.Add((lines, quantity, item.serialized == 1 ? serials : null));
                    }
                    if (moves.Count == 0)
                    {
                        return Error(400, "nothing_to_move", "No quantity to move.");
                    }
                    foreach (var (lines, quantity, serials) in moves)
                    {
                        double left = quantity;
                        foreach (var line in lines)
                        {
                            var moving = serials?.Where(x => x.invitemid == line.invitemid).ToList();
                            double n = moving?.Count ?? Math.Min(left, line.stockquantity);
                            left -= n;
                            if (n == 0)
                            {
                                continue;
                            }
                            if (n == line.stockquantity)
                            {
                                // The whole line moves, with its serials and allocations.
                                line.invlocationid = target.ilid;
                                continue;
                            }
                            var to = s.stock.FirstOrDefault(i => i.invlocationid == target.ilid && i.imasterid == line.imasterid && (i.lotnumber ?? "") == (line.lotnumber ?? "") && i.expirydate == line.expirydate);
                            if (to == null)
                            {
                                to = new InvItem
                                {
                                    invitemid = Store.NextId(s.stock, i => i.invitemid), whid = line.whid, imasterid = line.imasterid, datedelivered = line.datedelivered,
                                    expirydate = line.expirydate, putaway = 1, accepted = 1, invlocationid = target.ilid, purchasedprice = line.purchasedprice, lotnumber = line.lotnumber,
                                };
                                s.stock.Add(to);
                            }
                            line.stockquantity -= n;
                            to.stockquantity += n;
                            to.deliveredquantity += n;
                            moving?.ForEach(x => x.invitemid = to.invitemid);
                        }
                    }
                    return Json(new { message = $"Moved {moves.Sum(m => m.quantity)} from {origin.ilname} to {target.ilname}." });
                }
            });
        }
    }
}
