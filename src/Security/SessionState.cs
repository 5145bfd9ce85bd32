using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace cyviRix.Framework.Security
{
    /// <summary>
    /// The server's sessions by session id; safe across WCF threads.
    /// </summary>
    public class SessionState
    {
        private readonly ConcurrentDictionary<string, SessionData> _sessions = new ConcurrentDictionary<string, SessionData>();

        public class SessionData
        {
            private readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();

            /// <summary>
            /// Null for a key that was never set.
            /// </summary>
            public object this[string key]
            {
                get { return _values.TryGetValue(key, out object value) ? value : null; }
                set { _values[key] = value; }
            }
        }

        public SessionData GetSessionData(string id)
        {
            return _sessions.TryGetValue(id, out SessionData data) ? data : null;
        }

        public void SetSessionData(string id, SessionData data)
        {
            _sessions[id] = data;
        }

        public void RemoveSessionData(string id)
        {
            _sessions.TryRemove(id, out _);
        }

        public List<SessionData> GetSessionDataList()
        {
            return _sessions.Values.ToList();
        }

        /// <summary>
        /// A copy, so the caller may remove sessions while it walks it.
        /// </summary>
        public Dictionary<string, SessionData> GetSessionList()
        {
            return _sessions.ToDictionary(pair => pair.Key, pair => pair.Value);
        }
    }
}
