using System;
using System.Collections.Generic;
using System.ServiceModel;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Net;
using cyviRix.Framework.Security;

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
            return new List<ServiceHost>
            {
                Open(typeof(SecurityManager), typeof(ISecurityManager), baseAddress)
            };
        }

        private static ServiceHost Open(Type service, Type contract, string baseAddress)
        {
            var host = new ServiceHost(service, new Uri(baseAddress));
            WCFConnectionCache.AddServiceKnownTypes(host.AddServiceEndpoint(contract, WCFConnectionCache.CreateBinding(), WCFConnectionCache.GetEndpointAddress(contract, baseAddress)));
            host.Open();
            return host;
        }
    }
}
