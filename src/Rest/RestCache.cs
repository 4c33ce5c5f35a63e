using System.Collections.Concurrent;

namespace Core.Rest
{
    /// <summary>
    /// Response bodies kept per endpoint. Flush empties it, e.g. after the server URL changed.
    /// </summary>
    public class RestCache
    {
        readonly ConcurrentDictionary<string, string> entries = new ConcurrentDictionary<string, string>();

        public void Flush()
        {
            entries.Clear();
        }
    }
}
