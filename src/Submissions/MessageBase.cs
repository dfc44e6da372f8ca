using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Solvodex.Configuration;

namespace Solvodex.Submissions
{
    /// <summary>
    /// A message to or from the gateway: its content, its key (ID.Value is the VS), its type and
    /// the certificates of the sender (with the private key) and of the receiver.
    /// </summary>
    abstract class MessageBase
    {
        protected byte[] content;
        protected X509Certificate2 senderCertificate;
        protected X509Certificate2 receiverCertificate;

        public KeyValuePair<string, string> ID { get; private set; }
        public string InternalID { get; private set; }
        public string ClassName { get; private set; }

        public void Initialize(ref byte[] content, KeyValuePair<string, string> id, SubmissionElement type, X509Certificate2 senderCertificate, X509Certificate2 receiverCertificate)
        {
            this.content = content;
            this.ID = id;
            this.InternalID = Guid.NewGuid().ToString();
            this.ClassName = type == null ? null : type.ClassName;
            this.senderCertificate = senderCertificate;
            this.receiverCertificate = receiverCertificate;
        }

        protected abstract string InternalDisplayName();
    }
}
