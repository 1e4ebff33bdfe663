/*
 * Exposes every contract the service implements on a WebHttpBinding endpoint at the base address,
 * so that pages from other origins can call it. The constructor adds one endpoint per contract
 * with WebHttpBehavior and CorsHeaders. CorsHeaders registers itself as a dispatch message
 * inspector, so BeforeSendReply stamps the CORS headers on each outgoing reply while requests pass
 * through unchanged.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace WCFServiceLibrary.CORS
{
    /// <summary>
    /// Hosts a service on a web (JSON over HTTP) endpoint for each of its contracts, and adds the
    /// CORS headers to every reply so that a page from another origin may call it.
    /// </summary>
    public class CorsEnabledServiceHost : ServiceHost
    {
        public CorsEnabledServiceHost(Type serviceType, Uri[] baseAddresses) : base(serviceType, baseAddresses)
        {
            foreach (ContractDescription contract in ImplementedContracts.Values)
            {
                // An empty address places the endpoint at the base address itself.
                ServiceEndpoint endpoint = AddServiceEndpoint(contract.ContractType, new WebHttpBinding(), "");
                endpoint.Behaviors.Add(new WebHttpBehavior());
                endpoint.Behaviors.Add(new CorsHeaders());
            }
        }

        private class CorsHeaders : IEndpointBehavior, IDispatchMessageInspector
        {
            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                // Registering itself as an inspector is what makes BeforeSendReply run for every
                // reply on this endpoint.
                endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
            }

            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                // No state needs to pass from request to reply, so the correlation object is null.
                return null;
            }

            public void BeforeSendReply(ref Message reply, object correlationState)
            {
                object property;
                // A reply may not yet carry an HTTP response property, so one is created to hold
                // the headers.
                if (!reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out property))
                {
                    property = new HttpResponseMessageProperty();
                    reply.Properties.Add(HttpResponseMessageProperty.Name, property);
                }
                var headers = ((HttpResponseMessageProperty)property).Headers;
                // Any origin may call, using POST or the OPTIONS preflight.
                headers["Access-Control-Allow-Origin"] = "*";
                headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
                headers["Access-Control-Allow-Headers"] = "Content-Type, Accept";
            }

            /// <summary>
            /// The behavior needs no binding parameters, client hooks or validation.
            /// </summary>
            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
            public void Validate(ServiceEndpoint endpoint) { }
        }
    }
}
