using System;
using System.Configuration;

namespace cyviRix.Framework.Context
{
    /// <summary>
    /// The running server's settings, read once from the application settings.
    /// </summary>
    public class ServerRuntimeContext
    {
        public static ServerRuntimeContext CurrentRuntimeContext { get; } = new ServerRuntimeContext();

        [ThreadStatic]
        private static Guid _currentUser;

        private ServerRuntimeContext()
        {
            int.TryParse(ConfigurationManager.AppSettings["PasswordExpirationWarning"], out int passwordExpirationWarning);
            int.TryParse(ConfigurationManager.AppSettings["MobileAPIPort"], out int mobileApiPort);
            bool.TryParse(ConfigurationManager.AppSettings["MobileAPISsl"], out bool ssl);
            PasswordExpirationWarning = passwordExpirationWarning;
            MobileAPIPort = mobileApiPort;
            MobileAPISettings = new MobileAPISettings { Ssl = ssl };
            MobileAPIKey = ConfigurationManager.AppSettings["MobileAPIKey"];
            ServerSecurityContext = new ServerSecurityContext { Domain = ConfigurationManager.AppSettings["SecurityDomain"] };
        }

        /// <summary>
        /// Days before a password expires from which sign-in warns; 0 turns the warning off.
        /// </summary>
        public int PasswordExpirationWarning { get; set; }

        /// <summary>
        /// The mobile API's port; 0 when there is no mobile API.
        /// </summary>
        public int MobileAPIPort { get; set; }

        public MobileAPISettings MobileAPISettings { get; set; }

        public string MobileAPIKey { get; set; }

        public ServerSecurityContext ServerSecurityContext { get; set; }

        /// <summary>
        /// The user the current thread works for (see KnownUserCall).
        /// </summary>
        public Guid CurrentUser
        {
            get { return _currentUser; }
            set { _currentUser = value; }
        }
    }

    public class MobileAPISettings
    {
        public bool Ssl { get; set; }
    }

    public class ServerSecurityContext
    {
        /// <summary>
        /// The domain directory searches use; empty for the user's own.
        /// </summary>
        public string Domain { get; set; }
    }
}
