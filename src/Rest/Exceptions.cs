using Newtonsoft.Json;

namespace Core.Rest
{
    /// <summary>
    /// The server cannot be reached (no network, socket or web error, timeout); callers fall back
    /// to the offline data.
    /// </summary>
    public class OfflineException : Exception
    {
        public OfflineException() : base("The server cannot be reached.")
        {
        }
    }

    /// <summary>
    /// An error the server answered with an ErrorResponse body; Code is shown as the alert title.
    /// </summary>
    public class ApiException : Exception
    {
        public string Code { get; set; }
        public string Parameter { get; set; }

        public ApiException(string message, string code, string parameter) : base(message)
        {
            Code = code;
            Parameter = parameter;
        }
    }

    public class ErrorResponse
    {
        [JsonProperty("message")]
        public string Message { get; set; }
        [JsonProperty("code")]
        public string Code { get; set; }
        [JsonProperty("parameter")]
        public string Parameter { get; set; }
    }

    /// <summary>
    /// The "count" answer of the old API's count endpoints.
    /// </summary>
    public class RestCount
    {
        [JsonProperty("count")]
        public int Count { get; set; }
    }
}
