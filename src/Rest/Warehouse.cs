/*
 * Warehouse id and name read from two JSON shapes: whid and whname for WarehouseMini, id and name
 * for WarehouseMiniNewRest.
 */
namespace Core.Rest
{
    public class WarehouseMini
    {
        [Newtonsoft.Json.JsonProperty("whid")]
        public int WarehouseId { get; set; }
        [Newtonsoft.Json.JsonProperty("whname")]
        public string WarehouseName { get; set; }
    }
    public class WarehouseMiniNewRest
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public int WarehouseId { get; set; }
        [Newtonsoft.Json.JsonProperty("name")]
        public string WarehouseName { get; set; }
    }
}
