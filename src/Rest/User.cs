/*
 * User summaries for two JSON shapes. UserMini reads the userid, username and usertheme keys;
 * UserMiniNewRest reads id and name into the same property names.
 */
using Newtonsoft.Json;

namespace Core.Rest
{

    public class UserMini
    {
        [JsonProperty("userid")]
        public int UserId { get; set; }
        [JsonProperty("username")]
        public string UserName { get; set; }
        [JsonProperty("usertheme")]
        public int UserTheme { get; set; }

    }
    public class UserMiniNewRest
    {
        [JsonProperty("id")]
        public int UserId { get; set; }
        [JsonProperty("name")]
        public string UserName { get; set; }
    }
}
