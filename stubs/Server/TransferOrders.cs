using Newtonsoft.Json.Linq;

namespace Server
{
    public static partial class ServerStandIn
    {
        /// <summary>
        /// New-API transfer orders of every warehouse (open: not completed, not cancelled), by id,
        /// perPage a page, with meta.totalPages; items carry shippedCount when includeItemShippedCount.
        /// </summary>
        static void MapTransferOrders(WebApplication app, Store s)
        {
            app.MapGet("/rest/transfer-orders", (HttpContext c, bool open = false, int perPage = 100, int page = 1, bool includeItemShippedCount = false) =>
            {
                lock (s)
                {
                    if (NewApiUser(s, c) == null)
                    {
                        return Unauthorized();
                    }
                    var list = s.transferorders.Where(t => !open || !t.completed && !t.cancelled).OrderBy(t => t.transferorderid).ToList();
                    perPage = Math.Max(perPage, 1);
                    return Json(new
                    {
                        transferOrders = list.Skip((Math.Max(page, 1) - 1) * perPage).Take(perPage).Select(t => new
                        {
                            id = t.transferorderid,
                            originWarehouse = new { id = t.originwhid, name = s.warehouses.FirstOrDefault(w => w.whid == t.originwhid)?.whname },
                            destinationWarehouse = new { id = t.destinationwhid, name = s.warehouses.FirstOrDefault(w => w.whid == t.destinationwhid)?.whname },
                            t.completed,
                            requiredBy = t.requiredby,
                            createdDate = t.createddate,
                            shipVia = t.shipvia,
                            shipped = t.shipped ? 1 : 0,
                            t.cancelled,
                            cancelledBy = t.cancelled ? new { id = t.cancelledby, name = t.cancelledbyname } : null,
                            cancelledDate = t.cancelled ? t.cancelleddate : (DateTime?)null,
                            t.notes,
                            tags = new List<object>(),
                            items = s.transferorderitems.Where(l => l.transferorderid == t.transferorderid).Select(l =>
                            {
                                var item = s.items.First(x => x.imasterid == l.imasterid);
                                var json = JObject.FromObject(new { id = l.transferorderitemid, itemId = l.imasterid, sku = item.imastersku, uom = item.imasteruom, l.quantity });
                                if (includeItemShippedCount)
                                {
                                    json["shippedCount"] = l.shippedquantity;
                                }
                                return json;
                            }).ToList(),
                        }).ToList(),
                        meta = new { totalPages = (list.Count + perPage - 1) / perPage, page, perPage, total = list.Count },
                    });
                }
            });
        }
    }
}
