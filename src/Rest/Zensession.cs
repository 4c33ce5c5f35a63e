/*
 * Newtonsoft.Json models for session and login responses. They cover a session response with
 * error, status and a session holding its user and roles, plus an SSO status body. ZenDatabases
 * groups core, reference and inventory records, and all three share the same fields: error,
 * status, database name, its MD5 value and a changes-only flag.
 */
using Newtonsoft.Json;

namespace Core.Rest
{
    public class ZenSessionResponse
    {
        [JsonProperty("error")]
        public string Error { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("session")]
        public ZenSession Session { get; set; }
    }
    public class ZenDatabases
    {
        [JsonProperty("coredata")]
        public ZenSessionCoreData CoreData { get; set; }
        [JsonProperty("referencedata")]
        public ZenSessionReferenceData ReferenceData { get; set; }
        [JsonProperty("invdata")]
        public ZenSessionInvData InvData { get; set; }
    }
    public class ZenSession
    {
        /// <summary>
        /// The session id is kept as a string. The lowercase property names here match their JSON
        /// keys.
        /// </summary>
        [JsonProperty("id")]
        public string id { get; set; }
        [JsonProperty("user")]
        public ZenSessionUser user { get; set; }
    }
    public class SSOStatusResponse
    {
        /// <summary>
        /// The SSO values sit under the JSON key "body", even though the property is named Status.
        /// </summary>
        [JsonProperty("body")]
        public SSOStatus Status { get; set; }
    }
    public class SSOStatus
    {
        [JsonProperty("domain")]
        public string Domain { get; set; }
        [JsonProperty("clientid")]
        public string ClientId { get; set; }
        [JsonProperty("organizationid")]
        public string OrganizationId { get; set; }

    }

    public class ZenSessionUser
    {
        /// <summary>
        /// userid, whid and customerid are strings here, while UserMini.UserId is an int.
        /// </summary>
        [JsonProperty("userid")]
        public string userid { get; set; }
        [JsonProperty("roles")]
        public List<Roles> Roles { get; set; }
        [JsonProperty("username")]
        public string username { get; set; }
        [JsonProperty("whid")]
        public string whid { get; set; }
        [JsonProperty("customerid")]
        public string customerid { get; set; }
        /// <summary>
        /// Roles starts empty, so a response with no roles key yields an empty list instead of
        /// null.
        /// </summary>
        public ZenSessionUser()
        {
            this.Roles = new List<Roles>();
        }
    }

    public class Roles
    {
        [JsonProperty("roleid")]
        public int RoleId { get; set; }
        [JsonProperty("rolecode")]
        public string RoleCode { get; set; }
        [JsonProperty("rolename")]
        public string RoleName { get; set; }
    }
    public class ZenSessionCoreData
    {
        [JsonProperty("error")]
        public string Error { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("database")]
        public string Database { get; set; }
        /// <summary>
        /// The "databaseMD5" key maps to MD5. The three database record types differ only in their
        /// type name.
        /// </summary>
        [JsonProperty("databaseMD5")]
        public string MD5 { get; set; }
        /// <summary>
        /// ChangesOnly is false whenever the key is absent.
        /// </summary>
        [JsonProperty("changesonly")]
        public bool ChangesOnly { get; set; }
    }
    public class ZenSessionReferenceData
    {
        [JsonProperty("error")]
        public string Error { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("database")]
        public string Database { get; set; }
        [JsonProperty("databaseMD5")]
        public string MD5 { get; set; }
        [JsonProperty("changesonly")]
        public bool ChangesOnly { get; set; }
    }
    public class ZenSessionInvData
    {
        [JsonProperty("error")]
        public string Error { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("database")]
        public string Database { get; set; }
        [JsonProperty("databaseMD5")]
        public string MD5 { get; set; }
        [JsonProperty("changesonly")]
        public bool ChangesOnly { get; set; }
    }
}
