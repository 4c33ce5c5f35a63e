/*
 * SQLite row model for the itemmasterwh table: each row pairs an imasterid with a warehouseid and
 * holds reorder and par values and a default location of at most 30 characters.
 */
using SQLite;

namespace Core
{
    [Table("itemmasterwh")]
    public class ItemMasterWh
    {
        [PrimaryKey, AutoIncrement]
        public int imasterwhid { get; set; }

        public int imasterid { get; set; }

        public int warehouseid { get; set; }

        public double reorderlvl { get; set; }

        public double parlevel { get; set; }

        [MaxLength(30)]

        public string? defaultloc { get; set; }

        public int imasterwhilid { get; set; }
        
    }
}
