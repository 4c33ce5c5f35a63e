using Newtonsoft.Json.Linq;

namespace Server
{
    public static partial class ServerStandIn
    {
        /// <summary>
        /// New-API transfer orders of every warehouse (open: not completed, not cancelled), by id,
        /// perPage a page, with meta.totalPages; items carry shippedCount when includeItemShippedCount.
        /// Requests create, edit and cancel them; refusals answer {code, message, parameter}.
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

            // A request: a new transfer order from its origin to its destination with its lines
            // (lines of quantity 0 are left out).
            app.MapPost("/rest/transfer-orders", async (HttpContext c) =>
            {
                JToken body = await Body(c);
                lock (s)
                {
                    var me = NewApiUser(s, c);
                    if (me == null)
                    {
                        return Unauthorized();
                    }
                    int origin = (int?)Get(body, "originWarehouseId") ?? 0, destination = (int?)Get(body, "destinationWarehouseId") ?? 0;
                    if (!s.warehouses.Any(w => w.whid == origin) || !s.warehouses.Any(w => w.whid == destination))
                    {
                        return Error(404, "warehouse_not_found", "Warehouse not found", "warehouseId");
                    }
                    var lines = RequestLines(body).Where(l => l.quantity > 0).ToList();
                    IResult refused = RefuseUnknownItems(s, lines);
                    if (refused != null)
                    {
                        return refused;
                    }
                    var order = new TransferOrder
                    {
                        transferorderid = Store.NextId(s.transferorders, t => t.transferorderid),
                        originwhid = origin,
                        destinationwhid = destination,
                        requiredby = (DateTime?)Get(body, "requiredBy") ?? DateTime.Today,
                        createddate = DateTime.Now,
                        createdby = me.userid,
                        notes = (string)Get(body, "notes") ?? "",
                        shipvia = "",
                    };
                    s.transferorders.Add(order);
                    foreach (var l in lines)
                    {
                        AddTransferOrderLine(s, order, l.itemId, l.quantity);
                    }
                    return Json(new { id = order.transferorderid });
                }
            });

            // An edit: the required-by date, the quantities of lines by id, new lines (id 0).
            app.MapPut("/rest/transfer-orders/{id:int}", async (HttpContext c, int id) =>
            {
                JToken body = await Body(c);
                lock (s)
                {
                    if (NewApiUser(s, c) == null)
                    {
                        return Unauthorized();
                    }
                    var (order, refused) = OpenTransferOrder(s, id);
                    var lines = RequestLines(body);
                    refused ??= RefuseUnknownItems(s, lines);
                    var existing = s.transferorderitems.Where(l => l.transferorderid == id).ToList();
                    if (refused == null && lines.Any(l => l.id > 0 && !existing.Any(x => x.transferorderitemid == l.id)))
                    {
                        refused = Error(404, "transfer_order_item_not_found", "Transfer order line not found", "id");
                    }
                    if (refused != null)
                    {
                        return refused;
                    }
                    order.requiredby = (DateTime?)Get(body, "requiredBy") ?? order.requiredby;
                    foreach (var l in lines)
                    {
                        var line = existing.FirstOrDefault(x => x.transferorderitemid == l.id);
                        if (line != null)
                        {
                            line.quantity = l.quantity;
                        }
                        else if (l.quantity > 0)
                        {
                            AddTransferOrderLine(s, order, l.itemId, l.quantity);
                        }
                    }
                    return Json(new { id });
                }
            });

            app.MapPut("/rest/transfer-orders/{id:int}/cancel", async (HttpContext c, int id) =>
            {
                JToken body = await Body(c);
                lock (s)
                {
                    var me = NewApiUser(s, c);
                    if (me == null)
                    {
                        return Unauthorized();
                    }
                    var (order, refused) = OpenTransferOrder(s, id);
                    if (refused != null)
                    {
                        return refused;
                    }
                    JToken user = Get(body, "user");
                    order.cancelled = true;
                    order.cancelleddate = DateTime.Now;
                    order.cancelledby = (int?)Get(user, "user_id") ?? me.userid;
                    order.cancelledbyname = (string)Get(user, "user_name") ?? me.userloginname;
                    return Json(new { id });
                }
            });
        }

        /// <summary>The items[] of a request or edit: id (0 for a new line), itemId, quantity.</summary>
        static List<(int id, int itemId, double quantity)> RequestLines(JToken body)
            => (Get(body, "items") as JArray ?? new JArray()).Select(i => ((int?)Get(i, "id") ?? 0, (int?)Get(i, "itemId") ?? 0, (double?)Get(i, "quantity") ?? 0)).ToList();

        static IResult RefuseUnknownItems(Store s, List<(int id, int itemId, double quantity)> lines)
            => lines.Any(l => l.id == 0 && !s.items.Any(i => i.imasterid == l.itemId)) ? Error(404, "item_not_found", "Item not found", "itemId") : null;

        /// <summary>The order to edit or cancel, or the refusal: unknown, or already shipped, completed or cancelled.</summary>
        static (TransferOrder, IResult) OpenTransferOrder(Store s, int id)
        {
            var order = s.transferorders.FirstOrDefault(t => t.transferorderid == id);
            if (order == null)
            {
                return (null, Error(404, "transfer_order_not_found", "Transfer order not found", "id"));
            }
            return order.shipped || order.completed || order.cancelled
                ? (order, Error(409, "transfer_order_closed", $"Transfer order {id} is already {(order.cancelled ? "cancelled" : order.shipped ? "shipped" : "completed")}", "id"))
                : (order, null);
        }

        static void AddTransferOrderLine(Store s, TransferOrder order, int itemId, double quantity)
            => s.transferorderitems.Add(new TransferOrderItem
            {
                transferorderitemid = Store.NextId(s.transferorderitems, l => l.transferorderitemid),
                transferorderid = order.transferorderid,
                imasterid = itemId,
                quantity = quantity,
            });
    }
}
