using System.Collections.Generic;
using System.Linq;

using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Logical.Serialization;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Security;

namespace BRIVOTEC.Network.Logical
{
    /// <summary>
    /// Provides static factory methods to create common messages.
    /// </summary>
    public static class NetworkMessageFactory
    {
        /// <summary>
        /// Builds a reply by swapping the request's sender and recipient. RequestTimestamp links
        /// the reply back to the request it answers.
        /// </summary>
        public static TransmissionStatusMessage CreateTransmissionStatusMessage(INetworkAdapter adapter, Message originalmessage, TransmissionStatusCode statuscode, string reasontext = null, long session = 0)
        {
            TransmissionStatusMessage response = new TransmissionStatusMessage()
            {
                Sender = originalmessage.Recipient,
                Recipient = originalmessage.Sender,
                Timestamp = TimestampFactory.GetNextTimestamp(),
                RequestTimestamp = originalmessage.Timestamp,
                ReasonText = reasontext,
                StatusCode = statuscode,
                Session = session
            };

            // Only the local adapter's address is listed, even if the node has other adapters.
            response.AdapterList = new List<NetworkAddress> { adapter.LocalAddress };

            return response;
        }

        /// <summary>
        /// Generate a status for an arriving request.
        /// </summary>
        /// <param name="adapter">Network adapter to use.</param>
        /// <param name="originalmessage">Request message with a valid time.</param>
        /// <param name="statuscode">Status code for enclosed status.</param>
        /// <param name="errormessage">Descriptive text or diagnostics.</param>
        /// <returns>Returns the status message generated.</returns>
        public static Message CreateServiceStatusMessage(INetworkAdapter adapter, Message originalmessage, ServiceStatusCode statuscode, string errormessage = null)
        {
            // Like a 404 response to a HTTP request

            ServiceStatusMessage response = new ServiceStatusMessage()
            {
                Sender = originalmessage.Recipient,
                Recipient = originalmessage.Sender,
                Timestamp = TimestampFactory.GetNextTimestamp(),
                RequestTimestamp = originalmessage.Timestamp,
                ErrorMessage = errormessage,
                StatusCode = statuscode
            };

            // Unlike the transmission status, this reply carries no adapter list and no session.
            return response;
        }

        /// <summary>
        /// Generate a network status request from the given arguments.
        /// </summary>
        /// <param name="sender">Sending network node.</param>
        /// <param name="recipient">Recipient network address.</param>
        /// <returns>Returns the network status message generated.</returns>
        public static NetworkStatusMessage CreateNetworkStatusRequest(INetworkNode sender, NetworkAddress recipient)
        {
            return new NetworkStatusMessage()
            {
                Sender = sender.Address,
                Recipient = recipient
            };
        }

        /// <summary>
        /// Generate a network status response from the given arguments.
        /// </summary>
        /// <param name="sender">Responding network node.</param>
        /// <param name="request">Network status request message.</param>
        /// <returns>Returns the network status message generated.</returns>
        public static NetworkStatusMessage CreateNetworkStatusResponse(INetworkNode sender, NetworkStatusMessage request)
        {
            // Addressed back to the requester. RequestTimestamp lets the requester match this
            // response to its request.
            return new NetworkStatusMessage()
            {
                Sender = sender.Address,
                Recipient = request.Sender,
                RequestTimestamp = request.Timestamp
            };
        }

        /// <summary>
        /// Create a relay message given an original message.
        /// </summary>
        /// <param name="message">Original message argument.</param>
        /// <returns>It returns a new relay message.</returns>
        public static RelayMessage CreateRelayMessage(Message message)
        {
            // The type is taken before serialization so the receiver can pick the matching
            // deserializer from it.
            MessageType mt = MessageClass.GetMessageType(message);
            RelayStream rs = MessageSerialization.SerializeToStream(message);

            return new RelayMessage(message, rs, mt);
        }


        /// <summary>
        /// Create a service resolver message to look up all publications for a given service.
        /// </summary>
        /// <param name="servicename">Service name to query.</param>
        /// <param name="depth">Maximum depth of network to investigate.</param>
        /// <returns>It returns an element with this request.</returns>
        public static ServiceResolverElement CreateServiceLookup(string servicename, int depth = 1)
        {
            // With the default depth of 1, the lookup goes one level beyond this node.
            return new ServiceResolverElement()
            {
                Action = ServiceResolverAction.Lookup,
                ServiceName = servicename,
                MaximumDepth = depth,
            };
        }

        /// <summary>
        /// Create a service resolver message to publis or revoke a service binding.
        /// </summary>
        /// <param name="adapter">Network adapter for supplty endpoints.</param>
        /// <param name="sender">Sender, the listening node instance.</param>
        /// <param name="servicename">Service name to publish or revoke.</param>
        /// <param name="revoke">Set to true to revoke the service binding.</param>
        /// <param name="scope">Endpoint scope, either default or local.</param>
        /// <returns>It returns an element with this request.</returns>
        public static ServiceResolverElement CreateServicePublication(INetworkAdapter adapter, INetworkNode sender, string servicename, bool revoke = false, BindScope scope = BindScope.Default)
        {
            // Collect service endpoints bound to specific adapters.

            List<AdapterData> allbindings = adapter.GetAdapterBindings(scope).ToList();

            // If the requested scope has no bindings, local bindings are used instead. When both
            // are empty, the endpoint is published with no bindings.
            if (allbindings.Count == 0)
            {
                allbindings = adapter.GetAdapterBindings(BindScope.Local).ToList();
            }

            ServiceEndpointDescriptor endpoint;
            // Depth follows the requested scope, not the bindings actually used. A Default request
            // that fell back to local bindings still gets depth 1.
            ServiceResolverElement resolver = new ServiceResolverElement()
            {
                ServiceName = servicename,
                Action = revoke ? ServiceResolverAction.Revoke : ServiceResolverAction.Publication,
                MaximumDepth = (scope == BindScope.Local) ? 0 : 1,
            };

            endpoint = new ServiceEndpointDescriptor();
            endpoint.ServiceAddress = sender.Address;
            endpoint.Bindings = allbindings;

            // The element returned by WithEndpoint is the one that carries the endpoint, so it
            // must be returned.
            return resolver.WithEndpoint(endpoint);
        }

        /// <summary>
        /// Generates a request for service information lookup.
        /// </summary>
        /// <param name="adapter">Adapter for this lookup (for address and binding information).</param>
        /// <param name="sender">Source requesting network node.</param>
        /// <param name="servicename">Service name to query.</param>
        /// <param name="action">Either lookup or publication request.</param>
        /// <returns>It returns a network status message to send.</returns>
        public static NetworkStatusMessage CreateServiceResolverRequest(INetworkAdapter adapter, INetworkNode sender, string servicename, ServiceResolverAction action = ServiceResolverAction.Lookup)
        {
            ServiceResolverElement serviceresolver = new ServiceResolverElement();

            serviceresolver.Action = action;
            serviceresolver.ServiceName = servicename;

            // Only Publication attaches an endpoint. Lookup and Revoke requests carry just the
            // service name.
            if (action == ServiceResolverAction.Publication)
            {
                ServiceEndpointDescriptor endpoint;

                endpoint = new ServiceEndpointDescriptor();
                endpoint.ServiceAddress = sender.Address;
                endpoint.Bindings = adapter.GetAdapterBindings(BindScope.Default).ToList();
                // Reassigned because WithEndpoint's result, not the original element, is what gets
                // sent.
                serviceresolver = serviceresolver.WithEndpoint(endpoint);
            }

            // Addressed to the local adapter, so the request is handled by this node's side of the
            // link.
            NetworkStatusMessage requestmessage = new NetworkStatusMessage()
            {
                Sender = sender.Address,
                Recipient = adapter.LocalAddress,
            }.WithContent(serviceresolver);

            return requestmessage;
        }
    }

}
