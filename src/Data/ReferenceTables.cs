using SQLite;

namespace Core.Data
{
    // Tables of zen_reference (ReferenceDataAccess and its subclasses), downloaded from the
    // server. itemmasterwh (ItemMasterWh) lives here as well.

    /// <summary>
    /// An item of the company's catalogue. The flags serialized, tracklot, perishable and
    /// imasterkit are 0 or 1.
    /// </summary>
    [Table("itemmaster")]
    public class ItemMaster
    {
        [PrimaryKey]
        public int imasterid { get; set; }

        public string imastersku { get; set; }

        public string imasterdesc { get; set; }

        /// <summary>
        /// Name of the base unit of measurement.
        /// </summary>
        public string imasteruom { get; set; }

        public string imasterupc { get; set; }

        /// <summary>
        /// Image file name, served at {webserviceurl}/customer/{companyid}/images/items/{name}.
        /// </summary>
        public string imasterimage { get; set; }

        public double imasterprice { get; set; }

        public int imasterkit { get; set; }

        public int perishable { get; set; }

        public int serialized { get; set; }

        public int tracklot { get; set; }

        public int clientid { get; set; }

        public string userfield1 { get; set; }

        public string userfield2 { get; set; }

        public string userfield3 { get; set; }

        public string userfield4 { get; set; }

        public string userfield5 { get; set; }
    }

    /// <summary>
    /// An alternate unit of an item: quantity base units per unit uomid, with its own barcode.
    /// </summary>
    [Table("itemmasteruom")]
    public class ItemMasterUom
    {
        [PrimaryKey]
        public int imasteruomid { get; set; }

        public int imasterid { get; set; }

        public int uomid { get; set; }

        public double quantity { get; set; }

        public string altbarcode { get; set; }
    }
}
