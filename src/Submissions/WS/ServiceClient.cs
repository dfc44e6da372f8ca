/*
 * Client side of the gateway's web service. ServiceClient passes Poll, Submit, Dispose and
 * DataRequest unchanged to the WCF channel, and can attach a Listener that copies each SOAP
 * request and reply as text. The constructor sets the service certificate from configuration
 * before any call opens the channel, and Listener stays null unless listen is true. A Listener
 * keeps only the latest pair, so LastRequest and LastResponse have to be read right after the call
 * in question.
 */
using System.ComponentModel;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Solvodex.Submissions.WS
{
    /// <summary>
    /// WCF proxy of the gateway. Message security without negotiation needs the gateway's
    /// certificate, named by the VrepCertificate setting (a file or a store serial number).
    /// </summary>
    public class ServiceClient : ClientBase<IBusinessTransactions>, IBusinessTransactions
    {
        public ServiceClient(Binding binding, EndpointAddress address, bool listen) : base(binding, address)
        {
            // With no VrepCertificate setting, or an empty one, no default service certificate is
            // set.
            string certificate = ConfigurationManager.AppSettings["VrepCertificate"];
            if (!string.IsNullOrEmpty(certificate))
                ClientCredentials.ServiceCertificate.DefaultCertificate = Utils.GetCertificate(certificate);
            if (listen)
            {
                // The behavior is added in the constructor because WCF applies endpoint behaviors
                // when the channel opens, and one added after the first call would not take
                // effect.
                Listener = new Listener();
                Endpoint.Behaviors.Add(Listener);
            }
        }

        public Listener Listener { get; private set; }

        public PollResponse Poll(string correlationid, BindingList<OptionalParameter> optionals)
        {
            return Channel.Poll(correlationid, optionals);
        }

        public PollResponse Submit(string tclass, BindingList<BodyPart> bodies, BindingList<OptionalParameter> optionals)
        {
            return Channel.Submit(tclass, bodies, optionals);
        }

        /// <summary>
        /// This Dispose is the gateway operation for a correlation id, not IDisposable; the proxy
        /// itself is still closed through ClientBase.
        /// </summary>
        public void Dispose(string correlationid, BindingList<OptionalParameter> optionals)
        {
            Channel.Dispose(correlationid, optionals);
        }

        public DataResponseBody DataRequest(string tclass, BindingList<OptionalParameter> optionals)
        {
            return Channel.DataRequest(tclass, optionals);
        }
    }

    /// <summary>
    /// Keeps the text of the last SOAP request and reply of the proxy it is attached to.
    /// </summary>
    public class Listener : IEndpointBehavior, IClientMessageInspector
    {
        public string LastRequest { get; private set; }
        public string LastResponse { get; private set; }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            LastRequest = Copy(ref request);
            // Returning null passes no correlation state to AfterReceiveReply, which does not use
            // it.
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            LastResponse = Copy(ref reply);
        }

        private static string Copy(ref Message message)
        {
            // CreateBufferedCopy consumes the message, so the ref argument is replaced with a
            // fresh copy from the buffer for WCF to carry on with, and a second copy is turned
            // into text. int.MaxValue sets no practical limit on the buffer size.
            MessageBuffer buffer = message.CreateBufferedCopy(int.MaxValue);
            message = buffer.CreateMessage();
            return buffer.CreateMessage().ToString();
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(this);
        }

        /// <summary>
        /// These behavior hooks do nothing; only ApplyClientBehavior is needed to register the
        /// inspector.
        /// </summary>
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
        public void Validate(ServiceEndpoint endpoint) { }
    }
}
