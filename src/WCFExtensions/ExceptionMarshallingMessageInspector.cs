/*
 * Adds the client's session id to every outgoing request once the behavior is attached to a client
 * endpoint. The id and the HTTP switch are static, so every endpoint in the process sends the same
 * session id. The reply hook and the other endpoint-behavior methods do nothing.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Framework.WCFExtensions
{
    /// <summary>
    /// Client side: sends this client's session id in the CustomSessionId message header that
    /// SecurityManager reads, and as an HTTP header as well when UseHTTPSessionID is set.
    /// </summary>
    public class ExceptionMarshallingMessageInspector : IClientMessageInspector, IEndpointBehavior
    {
        public static bool UseHTTPSessionID { get; set; }

        /// <summary>
        /// By default this is a new random GUID per process; the id stays in use until something
        /// assigns another.
        /// </summary>
        public static string SessionId { get; set; } = Guid.NewGuid().ToString();

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            // The header uses an empty namespace, and the server looks it up by that same name.
            request.Headers.Add(MessageHeader.CreateHeader("CustomSessionId", "", SessionId));
            if (UseHTTPSessionID)
            {
                // An HTTP property may already be on the message, so it is reused; replacing it
                // would drop headers set elsewhere.
                if (!request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out object property))
                {
                    property = new HttpRequestMessageProperty();
                    request.Properties.Add(HttpRequestMessageProperty.Name, property);
                }
                ((HttpRequestMessageProperty)property).Headers["CustomSessionId"] = SessionId;
            }
            // There is no correlation state, since AfterReceiveReply does nothing with it.
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // Each ApplyClientBehavior call registers this same instance as an inspector on that
            // client.
            clientRuntime.MessageInspectors.Add(this);
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
