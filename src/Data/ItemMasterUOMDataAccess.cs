using System.Linq;

namespace Core.Data
{
    public class ItemMasterUOMDataAccess : ReferenceDataAccess
    {
        /// <summary>
        /// The alternate unit whose barcode equals barcode (ignoring case), or null.
        /// </summary>
        public static ItemMasterUom GetItemMasterUOMByAltBarcode(string barcode)
        {
            lock (locker)
            {
                return ReferenceConn.Query<ItemMasterUom>("select * from itemmasteruom where altbarcode = ? collate nocase", barcode).FirstOrDefault();
            }
        }

        /// <summary>
        /// How many base units one uomName of the item holds: 1 for the base unit or a unit
        /// the item has no conversion for.
        /// </summary>
        public static double GetMultiplerForBaseUOM(int imasterid, string uomName)
        {
            UnitOfMeasurement uom = UnitOfMeasurementDataAccess.GetByName(uomName);

            if (uom == null)
            {
                return 1;
            }

            lock (locker)
            {
                ItemMasterUom imUom = ReferenceConn.Query<ItemMasterUom>("select * from itemmasteruom where imasterid = ? and uomid = ?", imasterid, uom.uomid).FirstOrDefault();

                return imUom != null ? imUom.quantity : 1;
            }
        }
    }
}
