using Newtonsoft.Json;
using SQLite;

namespace Server
{
    // Rows of the server's store. Property names are the column names of the SQLite files the app
    // downloads (see Databases.Files); [Ignore] members live only in the store (and in seed.json).

    [Table("users")]
    public class User
    {
        [PrimaryKey] public int userid { get; set; }
        public string userloginname { get; set; }
        /// <summary>Lower-case hex SHA-1 of the password.</summary>
        public string userpassword { get; set; }
        public int whid { get; set; }
        public string securekey { get; set; }
        public string mobiletoken { get; set; }
        [Ignore] public string useremail { get; set; }
    }

    [Table("roles")]
    public class Role
    {
        [PrimaryKey] public int roleid { get; set; }
        public string rolecode { get; set; }
        public string rolename { get; set; }
    }

    [Table("userrole")]
    public class UserRole
    {
        public int userid { get; set; }
        public int roleid { get; set; }
    }

    /// <summary>Written from users, userrole and roles: each role of a user with its nested-set bounds.</summary>
    [Table("improveduserrole")]
    public class ImprovedUserRole
    {
        public int userid { get; set; }
        public int roleid { get; set; }
        public string rolecode { get; set; }
        public string rolename { get; set; }
        public int lft { get; set; }
        public int rgt { get; set; }
    }

    [Table("warehouse")]
    public class Warehouse
    {
        [PrimaryKey] public int whid { get; set; }
        public string whname { get; set; }
    }

    [Table("invlocations")]
    public class InvLocation
    {
        [PrimaryKey] public int ilid { get; set; }
        public string ilname { get; set; }
        public string ildescription { get; set; }
        public int warehouseid { get; set; }
        public int ilgoodsin { get; set; }
        public int ildefault { get; set; }
        public int lft { get; set; }
        public int rgt { get; set; }
    }

    [Table("suppliers")]
    public class Supplier
    {
        [PrimaryKey] public int supplierid { get; set; }
        public string suppliername { get; set; }
    }

    [Table("unitofmeasurement")]
    public class UnitOfMeasurement
    {
        [PrimaryKey] public int uomid { get; set; }
        public string uomname { get; set; }
    }

    [Table("category")]
    public class Category
    {
        [PrimaryKey] public int categoryid { get; set; }
        public string categoryname { get; set; }
    }

    [Table("cfconcept")]
    public class LexiconConcept
    {
        [PrimaryKey] public int cfconceptid { get; set; }
        public string conceptcode { get; set; }
        public string conceptname { get; set; }
        public string conceptnameplural { get; set; }
        public string conceptnameabbv { get; set; }
        public string conceptnameabbvplural { get; set; }
    }

    [Table("cfvalues")]
    public class LexiconField
    {
        public int conceptid { get; set; }
        public string fieldcode { get; set; }
        public string fieldname { get; set; }
        public string fieldnameabbv { get; set; }
    }

    [Table("cfsection")]
    public class LexiconSection
    {
        public string sectioncode { get; set; }
        public string sectionname { get; set; }
    }

    /// <summary>Empty text fields are stored as "" (the app reads them without a null check).</summary>
    [Table("itemmaster")]
    public class ItemMaster
    {
        [PrimaryKey] public int imasterid { get; set; }
        public string imastersku { get; set; }
        public string imasterupc { get; set; }
        public string imasterdesc { get; set; }
        public string imasteruom { get; set; }
        public double imasterprice { get; set; }
        public string imasterimage { get; set; } = "";
        public int imasterkit { get; set; }
        public int perishable { get; set; }
        public int serialized { get; set; }
        public int tracklot { get; set; }
        public int clientid { get; set; }
        public int categoryid { get; set; }
        public string userfield1 { get; set; } = "";
        public string userfield2 { get; set; } = "";
        public string userfield3 { get; set; } = "";
        public string userfield4 { get; set; } = "";
        public string userfield5 { get; set; } = "";
    }

    /// <summary>An alternate unit of an item: quantity base units, with its own barcode.</summary>
    [Table("itemmasteruom")]
    public class ItemMasterUom
    {
        [PrimaryKey] public int imasteruomid { get; set; }
        public int imasterid { get; set; }
        public int uomid { get; set; }
        public double quantity { get; set; }
        public string altbarcode { get; set; }
    }

    [Table("itemmasterwh")]
    public class ItemMasterWh
    {
        [PrimaryKey, AutoIncrement] public int imasterwhid { get; set; }
        public int imasterid { get; set; }
        public int warehouseid { get; set; }
        public double reorderlvl { get; set; }
        public double parlevel { get; set; }
        [MaxLength(30)] public string defaultloc { get; set; }
        public int imasterwhilid { get; set; }
    }

    /// <summary>A stock line: an item at a location with its lot and expiry.</summary>
    [Table("invitem")]
    public class InvItem
    {
        /// <summary>The app's local key (AutoIncrement there); server lines use their own id, so lines added on the device come after them.</summary>
        [PrimaryKey, AutoIncrement] public int offlineinvitemid { get => invitemid; set { } }
        public int invitemid { get; set; }
        public int whid { get; set; }
        public int imasterid { get; set; }
        public double deliveredquantity { get; set; }
        public DateTime datedelivered { get; set; }
        public DateTime expirydate { get; set; }
        public int putaway { get; set; }
        public int accepted { get; set; }
        public double stockquantity { get; set; }
        public int invlocationid { get; set; }
        public int targetlocationid { get; set; }
        public double purchasedprice { get; set; }
        public string lotnumber { get; set; }
        public int picked { get; set; }
        public int pickedbyuserid { get; set; }
        public DateTime datelost { get; set; }
        public int temp { get; set; }
    }

    [Table("serials")]
    public class Serial
    {
        [PrimaryKey] public int serialid { get; set; }
        public string serialno { get; set; }
        public int imasterid { get; set; }
        public int invitemid { get; set; }
        public int reservefororderid { get; set; }
        public int reservefortransferid { get; set; }
    }

    [Table("cyclecount")]
    public class CycleCount
    {
        [PrimaryKey] public int ccid { get; set; }
        public int userid { get; set; }
        public int claimerid { get; set; }
        public DateTime datestarted { get; set; }
        public int whid { get; set; }
        [Ignore] public bool completed { get; set; }
        [Ignore] public string notifyemail { get; set; }
    }

    [Table("cyclecountlocation")]
    public class CycleCountLocation
    {
        [PrimaryKey] public int cclid { get; set; }
        public int ccid { get; set; }
        public int invlocid { get; set; }
        [Ignore] public bool completed { get; set; }
    }

    [Table("customerorder")]
    public class CustomerOrder
    {
        [PrimaryKey] public int customerorderid { get; set; }
        public string ordernumber { get; set; }
        public string customerfullname { get; set; }
        public int whid { get; set; }
        public DateTime ordereddate { get; set; }
        public string status { get; set; }
        [Ignore] public int pickclaimerid { get; set; }
    }

    /// <summary>Picks the app records locally after a pick call (the server keeps picks on its order lines).</summary>
    [Table("pickeditem")]
    public class PickedItem
    {
        [PrimaryKey, AutoIncrement] public int pickeditemid { get; set; }
        public int pickedby { get; set; }
        public int customerorderid { get; set; }
        public int customerorderitemid { get; set; }
        public int transferorderid { get; set; }
        public int transferorderitemid { get; set; }
        public int pickedfromlocationid { get; set; }
        public string lotnumber { get; set; }
        public DateTime? expirydate { get; set; }
        public double pickedquantity { get; set; }
        public DateTime pickeddate { get; set; }
    }

    [Table("purchaseorderheader")]
    public class PurchaseOrderHeader
    {
        [PrimaryKey] public int pohid { get; set; }
        public string pohaltid { get; set; }
        public int supplierid { get; set; }
        public string suppliername { get; set; }
        public int whid { get; set; }
        public int pohcompleted { get; set; }
    }

    [Table("purchaseorderline")]
    public class PurchaseOrderLine
    {
        [PrimaryKey] public int polid { get; set; }
        public int pohid { get; set; }
        public int polimasterid { get; set; }
        public string poluom { get; set; }
        public double polquantity { get; set; }
        public double polreceived { get; set; }
    }

    // Store-only rows (served through REST, not written to the files).

    public class Company
    {
        public int companyid { get; set; }
        public string companyname { get; set; }
    }

    /// <summary>A subdomain whose sign-in goes through an identity provider (HS256 id tokens signed with clientsecret).</summary>
    public class SsoTenant
    {
        public string subdomain { get; set; }
        public string domain { get; set; }
        public string clientid { get; set; }
        public string clientsecret { get; set; }
        public string organizationid { get; set; }
    }

    public class CustomerOrderItem
    {
        public int customerorderitemid { get; set; }
        public int customerorderid { get; set; }
        public int imasterid { get; set; }
        public double orderedquantity { get; set; }
        public double pickedquantity { get; set; }
        public double shippedquantity { get; set; }
        public bool dropship { get; set; }
        public bool nonmaterial { get; set; }
    }

    public class TransferOrder
    {
        public int transferorderid { get; set; }
        public int originwhid { get; set; }
        public int destinationwhid { get; set; }
        public DateTime requiredby { get; set; }
        public DateTime createddate { get; set; }
        public int createdby { get; set; }
        public string notes { get; set; }
        public string shipvia { get; set; }
        public bool shipped { get; set; }
        public bool completed { get; set; }
        public bool cancelled { get; set; }
        public int cancelledby { get; set; }
        public string cancelledbyname { get; set; }
        public DateTime cancelleddate { get; set; }
        public int pickclaimerid { get; set; }
    }

    public class TransferOrderItem
    {
        public int transferorderitemid { get; set; }
        public int transferorderid { get; set; }
        public int imasterid { get; set; }
        public double quantity { get; set; }
        public double pickedquantity { get; set; }
        public double shippedquantity { get; set; }
        public double receivedquantity { get; set; }
    }

    /// <summary>Stock set aside for an order line (customerorderitemid or transferorderitemid) at a location; quantity includes what of it is picked.</summary>
    public class Allocation
    {
        public int allocationid { get; set; }
        public int customerorderitemid { get; set; }
        public int transferorderitemid { get; set; }
        public int invitemid { get; set; }
        public double quantity { get; set; }
        public double pickedquantity { get; set; }
    }

    /// <summary>
    /// The server's data: one company, loaded from seed.json. Every reader and writer takes the lock
    /// (lock (store)).
    /// </summary>
    public class Store
    {
        public Company company { get; set; }
        public List<SsoTenant> ssotenants { get; set; } = new();
        public List<User> users { get; set; } = new();
        public List<Role> roles { get; set; } = new();
        public List<UserRole> userroles { get; set; } = new();
        public List<Warehouse> warehouses { get; set; } = new();
        public List<InvLocation> locations { get; set; } = new();
        public List<Supplier> suppliers { get; set; } = new();
        public List<UnitOfMeasurement> units { get; set; } = new();
        public List<Category> categories { get; set; } = new();
        public List<LexiconConcept> concepts { get; set; } = new();
        public List<LexiconField> fields { get; set; } = new();
        public List<LexiconSection> sections { get; set; } = new();
        public List<ItemMaster> items { get; set; } = new();
        public List<ItemMasterUom> itemunits { get; set; } = new();
        public List<ItemMasterWh> itemwarehouses { get; set; } = new();
        public List<InvItem> stock { get; set; } = new();
        public List<Serial> serials { get; set; } = new();
        public List<PurchaseOrderHeader> purchaseorders { get; set; } = new();
        public List<PurchaseOrderLine> purchaseorderlines { get; set; } = new();
        public List<CustomerOrder> customerorders { get; set; } = new();
        public List<CustomerOrderItem> customerorderitems { get; set; } = new();
        public List<TransferOrder> transferorders { get; set; } = new();
        public List<TransferOrderItem> transferorderitems { get; set; } = new();
        public List<Allocation> allocations { get; set; } = new();
        public List<CycleCount> cyclecounts { get; set; } = new();
        public List<CycleCountLocation> cyclecountlocations { get; set; } = new();

        /// <summary>Open sessions: session id -> user id.</summary>
        [JsonIgnore] public Dictionary<string, int> sessions { get; } = new();

        public static Store Load(string path)
            => JsonConvert.DeserializeObject<Store>(File.ReadAllText(path));

        /// <summary>Next free id of a list (largest id + 1).</summary>
        public static int NextId<T>(List<T> rows, Func<T, int> id)
            => rows.Count == 0 ? 1 : rows.Max(id) + 1;
    }
}
