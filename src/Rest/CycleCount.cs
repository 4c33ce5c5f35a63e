/*
 * Maps the cycle count JSON of both APIs with Newtonsoft.Json. In the old API a CycleCount holds
 * its CycleCountLocation entries, and each location holds the ItemMaster lines expected there;
 * CycleCountItemCount is the matching per-line body that reports a counted location. The new API's
 * camelCase answer is read as a CCList of the slimmer CycleCountNewRest. Properties without a
 * JsonProperty attribute also carry no JsonIgnore, so Newtonsoft still reads and writes them under
 * their C# names.
 */
using Newtonsoft.Json;

namespace Core.Rest
{
    /// <summary>
    /// A cycle count of the old API. OfflineCycleCountId, MadeOffline, LocationListString and
    /// ColorIndex are client-side only.
    /// </summary>
    public class CycleCount
    {
        /// <summary>
        /// The server id. A count or location made on the device keeps 0 here until the server
        /// creates it. The replay code uses "&gt; 0" and "== 0" on these ids to tell sent work from
        /// offline-only work.
        /// </summary>
        [JsonProperty("cyclecountid")]
        public int CycleCountId { get; set; }
        /// <summary>
        /// The local key of the saved copy, used together with CycleCountId when the saved count is
        /// looked up again.
        /// </summary>
        public int OfflineCycleCountId { get; set; }
        [JsonProperty("company")]
        public CompanyMini Company { get; set; }
        [JsonProperty("warehouse")]
        public WarehouseMini Warehouse { get; set; }
        [JsonProperty("user")]
        public UserMini User { get; set; }
        [JsonProperty("claimer")]
        public UserMini Claimer { get; set; }
        [JsonProperty("claimed")]
        public bool Claimed { get; set; }
        [JsonProperty("datestarted")]
        public DateTime DateStarted { get; set; }
        [JsonProperty("inprogress")]
        public bool InProgress { get; set; }
        [JsonProperty("completed")]
        public bool Completed { get; set; }
        [JsonProperty("approved")]
        public bool Approved { get; set; }
        [JsonProperty("locationcount")]
        public int LocationCount { get; set; }
        [JsonProperty("completedlocationcount")]
        public int CompletedLocationCount { get; set; }
        /// <summary>
        /// Each entry's Location.Id is read without a null check when a count made offline is
        /// created on the server, so every location needs a Location.
        /// </summary>
        [JsonProperty("cyclecountlocations")]
        public List<CycleCountLocation> CycleCountLocations { get; set; }
        public bool MadeOffline { get; set; }
        public string LocationListString { get; set; }
        public int ColorIndex { get; set; }

        /// <summary>
        /// An unclaimed count has a Claimer with UserId 0, never null.
        /// </summary>
        public CycleCount()
        {
            Claimer = new UserMini();
            // Starting with an empty list lets callers enumerate the locations of a count built on
            // the device, or read from JSON without the "cyclecountlocations" key, without a null
            // check.
            CycleCountLocations = new List<CycleCountLocation>();
        }
    }

    public class CycleCountLocation
    {
        [JsonProperty("cyclecountlocationid")]
        public int CycleCountLocationId { get; set; }
        [JsonProperty("cyclecountid")]
        public int CycleCountId { get; set; }
        /// <summary>
        /// These two offline keys tie a location back to the saved count and to its own saved row,
        /// much as CycleCount.OfflineCycleCountId does for the count.
        /// </summary>
        public int OfflineCycleCountId { get; set; }
        public int OfflineCycleCountLocationId { get; set; }
        [JsonProperty("completed")]
        public bool Completed { get; set; }
        [JsonProperty("location")]
        public LocationMini Location { get; set; }
        [JsonProperty("items")]
        public List<ItemMaster> Items { get; set; }
    }

    /// <summary>
    /// One expected or counted line of a cycle count location (item, lot, serial, expiry).
    /// </summary>
    public class ItemMaster : Helpers.PropertyChangedHelper
    {
        [JsonProperty("imasterid")]
        public int IMasterId { get; set; }
        [JsonProperty("sku")]
        public string SKU { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("uom")]
        public string UOM { get; set; }
        [JsonProperty("lotnumber")]
        public string LotNumber { get; set; }
        [JsonProperty("serial")]
        public string Serial { get; set; }
        [JsonProperty("expirationdate")]
        public DateTime? ExpirationDate { get; set; }
        /// <summary>
        /// Expected may carry a fraction, while Found, Damaged and Anomaly here are whole numbers.
        /// CycleCountItemCount holds all three as doubles.
        /// </summary>
        [JsonProperty("expected")]
        public double Expected { get; set; }
        [JsonProperty("found")]
        public int Found { get; set; }
        /// <summary>
        /// Goes through the base helper's SetProperty so that a change can be announced to bound
        /// views. Found and Anomaly are plain auto-properties, so they do not announce changes.
        /// </summary>
        [JsonProperty("damaged")]
        public int Damaged { get => damaged; set => SetProperty(ref damaged, value); }
        int damaged;
        [JsonProperty("anomaly")]
        public int Anomaly { get; set; }
        /// <summary>
        /// The counted value as text; "-" until the line is counted.
        /// </summary>
        public string FoundString { get => foundString; set => SetProperty(ref foundString, value); }
        string foundString = "-";
        public bool AccountedForInCycleCount { get; set; }
        public int ColorIndex { get; set; }
    }

    /// <summary>
    /// One line of the body that completes a cycle count location.
    /// </summary>
    public class CycleCountItemCount
    {
        /// <summary>
        /// IMasterId, Serial, LotNumber and ExpirationDate together pick out the line that Found
        /// and Damaged are counted against.
        /// </summary>
        [JsonProperty("imasterid")]
        public int IMasterId { get; set; }
        [JsonProperty("serial")]
        public string Serial { get; set; }
        [JsonProperty("lotnumber")]
        public string LotNumber { get; set; }
        [JsonProperty("expirationdate")]
        public DateTime? ExpirationDate { get; set; }
        [JsonProperty("expected")]
        public double Expected { get; set; }
        [JsonProperty("found")]
        public double Found { get; set; }
        [JsonProperty("damaged")]
        public double Damaged { get; set; }
    }

    /// <summary>
    /// A cycle count of the new API (rest/cycle-counts).
    /// </summary>
    public class CycleCountNewRest
    {
        /// <summary>
        /// The new API names the key "id". Mapping it to CycleCountId keeps the property name the
        /// same as in the old model.
        /// </summary>
        [JsonProperty("id")]
        public int CycleCountId { get; set; }
        [JsonProperty("warehouse")]
        public WarehouseMiniNewRest Warehouse { get; set; }
        [JsonProperty("claimer")]
        public UserMiniNewRest Claimer { get; set; }
        /// <summary>
        /// Nullable here, unlike CycleCount.DateStarted, so a count with no start date reads as
        /// null rather than DateTime.MinValue.
        /// </summary>
        [JsonProperty("dateStarted")]
        public DateTime? DateStarted { get; set; }
        [JsonProperty("completed")]
        public bool Completed { get; set; }
    }

    /// <summary>
    /// Wrapper for the new API's list answer; the counts sit under the "cycleCounts" key.
    /// </summary>
    public class CCList
    {
        [JsonProperty("cycleCounts")]
        public List<CycleCountNewRest> CycleCounts { get; set; }
    }

    public class CompanyMini
    {
        [JsonProperty("companyid")]
        public int CompanyId { get; set; }
    }

    public class LocationMini
    {
        /// <summary>
        /// The replay matches a completed location to the server's newly created location by
        /// comparing this Id with the saved location id.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
