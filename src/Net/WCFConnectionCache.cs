using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Framework.WCFExtensions;

namespace cyviRix.Framework.Net
{
    /// <summary>
    /// Opens client channels to the server's services: each contract T has its endpoint at the
    /// server's base address followed by the contract's name.
    /// </summary>
    public static class WCFConnectionCache
    {
        /// <summary>
        /// The binding of every endpoint, client and server alike.
        /// </summary>
        public static Binding CreateBinding()
        {
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            // A Windows host carries the caller's Windows identity; Mono's WCF cannot.
            bool.TryParse(ConfigurationManager.AppSettings["WindowsAuthentication"], out bool windowsAuthentication);
            if (windowsAuthentication)
            {
                binding.Security.Mode = BasicHttpSecurityMode.TransportCredentialOnly;
                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Windows;
            }
            return binding;
        }

        public static string GetEndpointAddress(Type contract, string baseUri)
        {
            return baseUri.TrimEnd('/') + "/" + contract.Name;
        }

        /// <summary>
        /// Gives each operation's serializer the contract's [ServiceKnownType] types, which Mono's
        /// WCF does not pass on by itself.
        /// </summary>
        public static void AddServiceKnownTypes(ServiceEndpoint endpoint)
        {
            var knownTypes = endpoint.Contract.ContractType.GetCustomAttributes<ServiceKnownTypeAttribute>().Select(a => a.Type).ToList();
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new KnownTypesSerializerOperationBehavior(operation, knownTypes));
            }
        }

        private class KnownTypesSerializerOperationBehavior : DataContractSerializerOperationBehavior
        {
            private readonly List<Type> _knownTypes;

            public KnownTypesSerializerOperationBehavior(OperationDescription operation, List<Type> knownTypes) : base(operation)
            {
                _knownTypes = knownTypes;
            }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                return base.CreateSerializer(type, name, ns, (knownTypes ?? new List<Type>()).Union(_knownTypes).ToList());
            }
        }

        public static WCFClientChannel<T> GetClient<T>(string uri)
        {
            var factory = new ChannelFactory<T>(CreateBinding(), new EndpointAddress(GetEndpointAddress(typeof(T), uri)));
            AddServiceKnownTypes(factory.Endpoint);
            factory.Endpoint.Behaviors.Add(new ExceptionMarshallingMessageInspector());
            factory.Credentials.Windows.ClientCredential = ChannelLib.SavedClientCredential;
            return new WCFClientChannel<T>(factory);
        }

        public static TResult Invoke<T, TResult>(Func<T, TResult> call, string uri)
        {
            for (int iResend = 0; ; iResend++)
            {
                using (var client = GetClient<T>(uri))
                {
                    try
                    {
                        return call(client.Call);
                    }
                    catch (CommunicationException ce) when (iResend == 0 && AutoRetry(ce))
                    {
                    }
                }
            }
        }

        public static void Invoke<T>(Action<T> call, string uri)
        {
            Invoke<T, object>(service => { call(service); return null; }, uri);
        }

        /// <summary>
        /// True when the call failed on the way and may be sent once more; a fault the service
        /// returned is final.
        /// </summary>
        public static bool AutoRetry(CommunicationException ce)
        {
            return !(ce is FaultException);
        }

        public static void DisposeAndCloseClient<T>(WCFClientChannel<T> client)
        {
            client.Dispose();
        }
    }

    /// <summary>
    /// One open channel to a service; Dispose closes it, or aborts it when it has faulted.
    /// </summary>
    public class WCFClientChannel<T> : IDisposable
    {
        private readonly ChannelFactory<T> _factory;

        public WCFClientChannel(ChannelFactory<T> factory)
        {
            _factory = factory;
            Call = factory.CreateChannel();
        }

        public T Call { get; }

        public void Dispose()
        {
            foreach (var communicationObject in new[] { (ICommunicationObject)Call, _factory })
            {
                try
                {
                    if (communicationObject.State == CommunicationState.Faulted)
                        communicationObject.Abort();
                    else
                        communicationObject.Close();
                }
                catch (CommunicationException)
                {
                    communicationObject.Abort();
                }
                catch (TimeoutException)
                {
                    communicationObject.Abort();
                }
            }
        }
    }

    public static class ChannelLib
    {
        /// <summary>
        /// The credential the client's channels present to the server.
        /// </summary>
        public static NetworkCredential SavedClientCredential { get; set; } = new NetworkCredential();
    }
}
