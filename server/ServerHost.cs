using System;
using System.Collections.Generic;
using System.ServiceModel;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Net;
using cyviRix.Framework.Security;
using cyviRix.Framework.Service;

namespace cyviRix.Server
{
    /// <summary>
    /// Loads the security provider and opens the server's WCF services on the base address.
    /// </summary>
    public static class ServerHost
    {
        public static List<ServiceHost> Open(string baseAddress, string securityProviderAQN)
        {
            SecurityManager.Init(securityProviderAQN);
            SecurityManager.Init(new MobileApiService());
            return new List<ServiceHost>
            {
                Open(typeof(SecurityManager), typeof(ISecurityManager), baseAddress),
                Open(typeof(LegacySyncTaskManager), typeof(ISyncTaskManager), baseAddress)
            };
        }

        private static ServiceHost Open(Type service, Type contract, string baseAddress)
        {
            // Without a base address of its own, so that the hosts can share it.
            var host = new ServiceHost(service);
            WCFConnectionCache.AddServiceKnownTypes(host.AddServiceEndpoint(contract, WCFConnectionCache.CreateBinding(), WCFConnectionCache.GetEndpointAddress(contract, baseAddress)));
            host.Open();
            return host;
        }
    }
}
