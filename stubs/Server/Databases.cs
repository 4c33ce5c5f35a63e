using System.Collections;
using System.IO.Compression;
using System.Security.Cryptography;
using Newtonsoft.Json;
using SQLite;

namespace Server
{
    /// <summary>
    /// Writes the company's zen_core, zen_inventory and zen_reference SQLite files from the store,
    /// gzipped, into a folder served under /files/. A file gets a new version (its PRAGMA
    /// user_version) whenever the rows it holds change.
    /// </summary>
    public class Databases
    {
        public static readonly string[] Names = { "zen_core", "zen_inventory", "zen_reference" };

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "zenserver-" + Guid.NewGuid().ToString("N"));
        readonly Dictionary<string, Built> built = new();

        public record Built(string Hash, int Version, string FileName, string MD5);

        /// <summary>The tables of one file with their rows (types carry the column names).</summary>
        public static List<(Type Type, IList Rows)> Tables(Store s, string db) => db switch
        {
            "zen_core" => new()
            {
                (typeof(User), s.users), (typeof(Role), s.roles), (typeof(UserRole), s.userroles),
                (typeof(ImprovedUserRole), ImprovedUserRoles(s)), (typeof(Warehouse), s.warehouses),
                (typeof(InvLocation), s.locations), (typeof(Supplier), s.suppliers),
                (typeof(UnitOfMeasurement), s.units), (typeof(Category), s.categories),
                (typeof(LexiconConcept), s.concepts), (typeof(LexiconField), s.fields), (typeof(LexiconSection), s.sections),
            },
            "zen_reference" => new()
            {
                (typeof(ItemMaster), s.items), (typeof(ItemMasterUom), s.itemunits), (typeof(ItemMasterWh), s.itemwarehouses),
            },
            _ => new()
            {
                (typeof(InvItem), s.stock), (typeof(Serial), s.serials),
                (typeof(CycleCount), s.cyclecounts.Where(c => !c.completed).ToList()),
                (typeof(CycleCountLocation), s.cyclecountlocations.Where(l => !l.completed && s.cyclecounts.Any(c => c.ccid == l.ccid && !c.completed)).ToList()),
                (typeof(CustomerOrder), s.customerorders), (typeof(PickedItem), new List<PickedItem>()),
                (typeof(PurchaseOrderHeader), s.purchaseorders.Where(p => p.pohcompleted == 0).ToList()),
                (typeof(PurchaseOrderLine), s.purchaseorderlines.Where(l => s.purchaseorders.Any(p => p.pohid == l.pohid && p.pohcompleted == 0)).ToList()),
            },
        };

        /// <summary>Each user's roles in role order; lft/rgt number them as a flat nested set.</summary>
        static List<ImprovedUserRole> ImprovedUserRoles(Store s)
            => s.userroles.Join(s.roles, ur => ur.roleid, r => r.roleid, (ur, r) => (ur.userid, r))
                .OrderBy(x => x.userid).ThenBy(x => x.r.roleid)
                .Select((x, i) => new ImprovedUserRole { userid = x.userid, roleid = x.r.roleid, rolecode = x.r.rolecode, rolename = x.r.rolename, lft = 2 * i + 1, rgt = 2 * i + 2 })
                .ToList();

        /// <summary>The current file of a database, written anew when its rows changed. Call under the store lock.</summary>
        public Built Get(Store s, string db)
        {
            var tables = Tables(s, db);
            string hash = Hex(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(tables.Select(t => t.Rows)))));
            if (built.TryGetValue(db, out var last) && last.Hash == hash)
            {
                return last;
            }
            // Versions grow and are seconds since 2020, so a file kept by the app from an earlier
            // run of the server is not taken for the current one.
            int version = Math.Max((last?.Version ?? 0) + 1, (int)(DateTime.UtcNow - new DateTime(2020, 1, 1)).TotalSeconds);
            Directory.CreateDirectory(Folder);
            string sqlite = Path.Combine(Folder, $"{db}-{version}.sqlite"), gz = $"{db}-{version}.gz";
            using (var conn = new SQLiteConnection(sqlite))
            {
                foreach (var (type, rows) in tables)
                {
                    conn.CreateTable(type);
                    conn.InsertAll(rows, "OR REPLACE");
                }
                conn.Execute($"PRAGMA user_version = {version}");
            }
            using (var input = File.OpenRead(sqlite))
            using (var output = File.Create(Path.Combine(Folder, gz)))
            using (var zip = new GZipStream(output, CompressionLevel.Optimal))
            {
                input.CopyTo(zip);
            }
            File.Delete(sqlite);
            byte[] bytes = File.ReadAllBytes(Path.Combine(Folder, gz));
            return built[db] = new Built(hash, version, gz, Hex(MD5.HashData(bytes)));
        }

        public static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

        /// <summary>Unpacks an uploaded gzip into a temporary SQLite file and returns its path.</summary>
        public string Unpack(byte[] gzip)
        {
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, "upload-" + Guid.NewGuid().ToString("N") + ".sqlite");
            using (var zip = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress))
            using (var output = File.Create(path))
            {
                zip.CopyTo(output);
            }
            return path;
        }
    }
}
