// Stand-in for the submission gateway (VREP) and the social security office behind it, for
// running and testing Solvodex where they can't be had. A WCF service on 127.0.0.1 hosting the
// program's own IBusinessTransactions over the binding VREPWSChannel builds (WSHttpBinding,
// message security with the gateway's certificate, no client credential). It answers a sick-leave
// query with the notifications of its data file, notifications.xml, whose VS is the query's and
// whose DatumVznikuNotifikace lies in the query's period.
//
//   mono Vrep.exe <port> <gateway pfx> [polls answered "not ready" before the answer, 0 by default]
//                 [digest of the answer's signature: SHA512 by default, or SHA256]
//
// It prints "Listening on http://127.0.0.1:<port>/vrep" once it takes requests.
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Solvodex.Submissions.WS;

namespace Vrep
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var certificate = new X509Certificate2(args[1], "");
            var gateway = new Gateway(certificate, args.Length > 2 ? int.Parse(args[2]) : 0, args.Length > 3 ? args[3] : "SHA512");
            string address = "http://127.0.0.1:" + args[0] + "/vrep";
            var host = new ServiceHost(gateway, new Uri(address));

            var binding = new WSHttpBinding(SecurityMode.Message);
            binding.Security.Message.EstablishSecurityContext = false;
            binding.Security.Message.NegotiateServiceCredential = false;
            binding.Security.Message.ClientCredentialType = MessageCredentialType.None;
            host.AddServiceEndpoint(typeof(IBusinessTransactions), binding, "");

            var credentials = new ServiceCredentials();
            credentials.ServiceCertificate.Certificate = certificate;
            host.Description.Behaviors.Remove<ServiceCredentials>();
            host.Description.Behaviors.Add(credentials);
            host.Open();
            Console.WriteLine("Listening on " + address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
