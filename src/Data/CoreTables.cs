using SQLite;

namespace Core.Data
{
    // Tables of zen_core (CoreDataAccess and its subclasses). The file is downloaded from the
    // server; CoreDataAccess.CreateTables can also create the empty tables.

    /// <summary>
    /// A user of the company. userpassword is the lowercase hex SHA-1 of the password, as
    /// OfflineManager.GetUserByLoginCredentials compares it.
    /// </summary>
    [Table("users")]
    public class User
    {
        [PrimaryKey]
        public int userid { get; set; }

        public int whid { get; set; }

        public string userloginname { get; set; }

        public string userpassword { get; set; }

        public string securekey { get; set; }

        public string mobiletoken { get; set; }
    }

    [Table("warehouse")]
    public class Warehouse
    {
        [PrimaryKey]
        public int whid { get; set; }

        public string whname { get; set; }
    }

    /// <summary>
    /// A location of a warehouse; locations form a tree by lft/rgt within their warehouse.
    /// </summary>
    [Table("invlocations")]
    public class InvLocation
    {
        [PrimaryKey]
        public int ilid { get; set; }

        public string ilname { get; set; }

        public string ildescription { get; set; }

        public int warehouseid { get; set; }

        public int ilgoodsin { get; set; }

        public int ildefault { get; set; }

        public int lft { get; set; }

        public int rgt { get; set; }

        /// <summary>
        /// Set while building a new cycle count: chosen for it (CreateNewCycleCountPage).
        /// </summary>
        [Ignore]
        public bool AddedToCycleCount { get; set; }

        /// <summary>
        /// Set while building a new cycle count: already part of an active one.
        /// </summary>
        [Ignore]
        public bool AlreadyInCycleCount { get; set; }
    }

    [Table("category")]
    public class Category
    {
        [PrimaryKey]
        public int categoryid { get; set; }

        public string categoryname { get; set; }
    }

    [Table("unitofmeasurement")]
    public class UnitOfMeasurement
    {
        [PrimaryKey]
        public int uomid { get; set; }

        public string uomname { get; set; }
    }

    [Table("suppliers")]
    public class Supplier
    {
        [PrimaryKey]
        public int supplierid { get; set; }

        public string suppliername { get; set; }
    }

    /// <summary>
    /// A lexicon concept (cfconcept): the company's own wording for a thing, e.g. CYCLECOUNT.
    /// </summary>
    [Table("cfconcept")]
    public class LexiconConcept
    {
        [PrimaryKey]
        public int cfconceptid { get; set; }

        public string conceptcode { get; set; }

        public string conceptname { get; set; }

        public string conceptnameplural { get; set; }

        public string conceptnameabbv { get; set; }

        public string conceptnameabbvplural { get; set; }

        /// <summary>
        /// Filled by Lexicon.Build, keyed by fieldcode.
        /// </summary>
        [Ignore]
        public Dictionary<string, LexiconField> fields { get; set; }
    }

    /// <summary>
    /// A field name of a concept (cfvalues); conceptid is the concept's cfconceptid.
    /// </summary>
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
}
