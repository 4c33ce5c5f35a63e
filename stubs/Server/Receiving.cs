using System.Globalization;
using Newtonsoft.Json.Linq;
using SQLite;

namespace Server
{
    // The tables of an uploaded slim inventory database (the app's local receipts).

    [Table("receivednopoitem")]
    public class ReceivedNoPoItem
    {
        public int imasterid { get; set; }
        public int invlocationid { get; set; }
        /// <summary>UTC, "yyyy-MM-dd HH:mm:ss".</summary>
        public string datedelivered { get; set; }
        public int deliveredquantity { get; set; }
        public string delivereduom { get; set; }
        public double purchasedprice { get; set; }
        public string lotnumber { get; set; }
        /// <summary>"MM/dd/yyyy" or empty.</summary>
        public string expirydate { get; set; }
        /// <summary>The pohaltid of the purchase order received against, if any (a receipt without one leaves it empty).</summary>
        public string ponumber { get; set; }
    }

    [Table("receivednoposerial")]
    public class ReceivedNoPoSerial
    {
        public int receiptid { get; set; }
        public string ponumber { get; set; }
        public int imasterid { get; set; }
        public int invlocationid { get; set; }
        public string serialno { get; set; }
    }

    [Table("receivedserial")]
    public class ReceivedSerial
    {
        public int imasterid { get; set; }
        public string serialno { get; set; }
    }

    public static partial class ServerStandIn
    {
        /// <summary>
        /// Books the receipts of an uploaded slim inventory database into the store: each received
        /// line becomes a stock line (quantity in base units) and counts as received on its
        /// purchase order line, each received serial a serial of the new stock line of its item. Returns null (nothing applied) when a line names an
        /// unknown item or location.
        /// </summary>
        static object ApplyInventoryChanges(Store s, string path)
        {
            List<ReceivedNoPoItem> lines;
            List<ReceivedNoPoSerial> serials;
            List<ReceivedSerial> received;
            using (var conn = new SQLiteConnection(path))
            {
                var tables = conn.QueryScalars<string>("select name from sqlite_master where type = 'table'");
                List<T> Read<T>(string table) where T : new()
                    => tables.Contains(table) ? conn.Query<T>($"select * from {table}") : new List<T>();
                lines = Read<ReceivedNoPoItem>("receivednopoitem");
                serials = Read<ReceivedNoPoSerial>("receivednoposerial");
                received = Read<ReceivedSerial>("receivedserial");
            }
            if (lines.Any(l => !s.items.Any(i => i.imasterid == l.imasterid) || !s.locations.Any(loc => loc.ilid == l.invlocationid)))
            {
                return null;
            }

            var added = new List<InvItem>();
            foreach (var l in lines)
            {
                var item = s.items.First(i => i.imasterid == l.imasterid);
                double qty = l.deliveredquantity * Multiplier(s, item, l.delivereduom);
                var line = new InvItem
                {
                    invitemid = Store.NextId(s.stock, i => i.invitemid),
                    whid = s.locations.First(loc => loc.ilid == l.invlocationid).warehouseid,
                    imasterid = l.imasterid,
                    invlocationid = l.invlocationid,
                    deliveredquantity = qty,
                    stockquantity = qty,
                    datedelivered = DateTime.TryParseExact(l.datedelivered, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : DateTime.UtcNow,
                    expirydate = DateTime.TryParseExact(l.expirydate, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var e) ? e : DateTime.MinValue,
                    putaway = 1,
                    accepted = 1,
                    purchasedprice = l.purchasedprice,
                    lotnumber = l.lotnumber ?? "",
                };
                s.stock.Add(line);
                added.Add(line);
                var po = s.purchaseorders.FirstOrDefault(p => p.pohcompleted == 0 && !string.IsNullOrEmpty(l.ponumber) && p.pohaltid == l.ponumber);
                var poLine = po == null ? null : s.purchaseorderlines.FirstOrDefault(pl => pl.pohid == po.pohid && pl.polimasterid == l.imasterid);
                if (poLine != null)
                {
                    poLine.polreceived += qty / Multiplier(s, item, poLine.poluom);
                    if (s.purchaseorderlines.Where(pl => pl.pohid == po.pohid).All(pl => pl.polreceived >= pl.polquantity))
                    {
                        po.pohcompleted = 1;
                    }
                }
            }

            // Serials named with their location first, then those known only by item.
            var numbers = serials.Select(x => (x.imasterid, x.invlocationid, x.serialno))
                .Concat(received.Select(x => (x.imasterid, invlocationid: 0, x.serialno)));
            int serialCount = 0;
            foreach (var (imasterid, locationid, serialno) in numbers)
            {
                string no = serialno?.Trim().ToUpperInvariant();
                var line = added.FirstOrDefault(a => a.imasterid == imasterid && (locationid == 0 || a.invlocationid == locationid)
                    && s.serials.Count(x => x.invitemid == a.invitemid) < a.stockquantity);
                if (string.IsNullOrEmpty(no) || line == null || s.serials.Any(x => x.imasterid == imasterid && x.serialno == no))
                {
                    continue;
                }
                s.serials.Add(new Serial { serialid = Store.NextId(s.serials, x => x.serialid), serialno = no, imasterid = imasterid, invitemid = line.invitemid });
                serialCount++;
            }
            return new { status = "success", lines = added.Count, serials = serialCount };
        }

        /// <summary>
        /// PUT rest/transfer-orders/{id}/receive: {locationId, toreceiveitems (or containers): [{id, quantity,
        /// serialNumbers}]}. Each line of a shipped, open order may take up to what was shipped and is not yet
        /// received, a serialized item one serial a unit; the quantities become stock lines at the location
        /// (the serials move onto them) and count as received; the order completes when all is received.
        /// </summary>
        static void MapReceiving(WebApplication app, Store s)
        {
            app.MapPut("/rest/transfer-orders/{id:int}/receive", async (HttpContext c, int id) =>
            {
                JToken body = await Body(c);
                lock (s)
                {
                    if (NewApiUser(s, c) == null)
                    {
                        return Unauthorized();
                    }
                    var to = s.transferorders.FirstOrDefault(t => t.transferorderid == id);
                    if (to == null)
                    {
                        return Error(404, "not_found", "No such transfer order");
                    }
                    if (!to.shipped || to.completed || to.cancelled)
                    {
                        return Error(400, "not_receivable", "The transfer order is not shipped, or is closed");
                    }
                    var location = s.locations.FirstOrDefault(l => l.ilid == ((int?)Get(body, "locationId") ?? 0) && l.warehouseid == to.destinationwhid);
                    if (location == null)
                    {
                        return Error(400, "bad_location", "The location is not in the destination warehouse", "locationId");
                    }
                    var receipts = new List<(TransferOrderItem line, double qty, List<string> serials)>();
                    foreach (var r in (Get(body, "toreceiveitems") ?? Get(body, "containers")) as JArray ?? new JArray())
                    {
                        var line = s.transferorderitems.FirstOrDefault(l => l.transferorderid == id && l.transferorderitemid == ((int?)r["id"] ?? 0));
                        double qty = (double?)r["quantity"] ?? 0;
                        var serials = (r["serialNumbers"] as JArray ?? new JArray()).Select(x => ((string)x ?? "").Trim().ToUpperInvariant()).Where(x => x != "").ToList();
                        if (line == null || qty <= 0 || qty > line.shippedquantity - line.receivedquantity)
                        {
                            return Error(400, "bad_quantity", "A line is not on the order, or more is received than was shipped", "toreceiveitems");
                        }
                        if (s.items.First(i => i.imasterid == line.imasterid).serialized == 1 && serials.Distinct().Count() != qty)
                        {
                            return Error(400, "bad_serials", "A serialized line needs one serial number a unit", "serialNumbers");
                        }
                        receipts.Add((line, qty, serials));
                    }
                    foreach (var (line, qty, serials) in receipts)
                    {
                        var stock = new InvItem
                        {
                            invitemid = Store.NextId(s.stock, i => i.invitemid),
                            whid = to.destinationwhid,
                            imasterid = line.imasterid,
                            invlocationid = location.ilid,
                            deliveredquantity = qty,
                            stockquantity = qty,
                            datedelivered = DateTime.UtcNow,
                            putaway = 1,
                            accepted = 1,
                            lotnumber = "",
                        };
                        s.stock.Add(stock);
                        foreach (string no in serials)
                        {
                            var serial = s.serials.FirstOrDefault(x => x.imasterid == line.imasterid && x.serialno == no);
                            if (serial == null)
                            {
                                s.serials.Add(serial = new Serial { serialid = Store.NextId(s.serials, x => x.serialid), serialno = no, imasterid = line.imasterid });
                            }
                            serial.invitemid = stock.invitemid;
                            serial.reservefortransferid = 0;
                        }
                        line.receivedquantity += qty;
                    }
                    to.completed = s.transferorderitems.Where(l => l.transferorderid == id).All(l => l.receivedquantity >= l.shippedquantity);
                    return Json(new { id = to.transferorderid, to.completed });
                }
            });
        }

        /// <summary>Base units in one unit of the given name (1 for the item's own unit).</summary>
        static double Multiplier(Store s, ItemMaster item, string uomName)
        {
            if (string.IsNullOrEmpty(uomName) || string.Equals(uomName, item.imasteruom, StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }
            var unit = s.units.FirstOrDefault(u => string.Equals(u.uomname, uomName, StringComparison.OrdinalIgnoreCase));
            return s.itemunits.FirstOrDefault(iu => iu.imasterid == item.imasterid && iu.uomid == unit?.uomid)?.quantity ?? 1;
        }
    }
}
