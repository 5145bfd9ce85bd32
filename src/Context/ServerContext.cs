using cyviRix.Framework.Interfaces;

namespace cyviRix.Framework.Context
{
    /// <summary>
    /// The server a client talks to.
    /// </summary>
    public class ServerContext
    {
        public ServerContext(string uri)
        {
            GetURI = uri;
        }

        /// <summary>
        /// The server's base address, such as http://127.0.0.1:8731/Backend/.
        /// </summary>
        public string GetURI { get; }
    }

    /// <summary>
    /// A server together with the practice database the client works on.
    /// </summary>
    public class PRMServerContext : ServerContext
    {
        public PRMServerContext(string uri, IDBContext prmDatabase) : base(uri)
        {
            PrmDatabase = prmDatabase;
        }

        public IDBContext PrmDatabase { get; }
    }
}
