/*
 * Builds the outgoing request. Encode compresses the content, encrypts it to the receiver's
 * certificate and places it base64-encoded in an envelope Message. It then signs a SHA-512 digest
 * of that Message's canonical form with the sender's certificate and wraps the result in a GovTalk
 * 2.0 envelope, returned as UTF-8 bytes. The content, both certificates and ClassName must be set
 * before Encode is called.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Solvodex.Submissions
{
    /// <summary>
    /// A GovTalkMessage whose Body holds one signed envelope Message; the request travels in its
    /// Data element gzipped, encrypted to the receiver's certificate and base64-encoded.
    /// </summary>
    class GovTalkSubmission : SubmissionBase
    {
        public const string EnvelopeNamespace = "http://www.cssz.cz/XMLSchema/envelope";

        protected override string InternalDisplayName()
        {
            return "GovTalk";
        }

        public override byte[] Encode()
        {
            byte[] compressed = Compress(ref content);
            X509Certificate2[] recipients = { receiverCertificate };
            byte[] encrypted = Encrypt(ref compressed, ref recipients);

            XmlDocument message = new XmlDocument();
            XmlElement root = message.CreateElement("Message", EnvelopeNamespace);
            message.AppendChild(root);
            // SignatureValue is created empty here so that the digest below covers the Message
            // with an empty SignatureValue.
            XmlElement signature = Append(Append(root, "Header"), "Signature");
            Append(signature, "DigestMethod").SetAttribute("Algorithm", "http://www.w3.org/2001/04/xmlenc#sha512");
            XmlElement signatureValue = Append(signature, "SignatureValue");
            XmlElement data = Append(Append(Append(root, "Body"), "Request"), "Data");
            data.SetAttribute("encryptionAlgorithm", "PKCS7");
            data.SetAttribute("compression", "GZIP");
            data.SetAttribute("contentEncoding", "base64");
            data.InnerText = Encode64(ref encrypted);

            // The digest is taken after Data is filled and before SignatureValue is. Filling
            // SignatureValue any earlier would change what is signed.
            XmlDsigC14NTransform canonicalized = new XmlDsigC14NTransform();
            canonicalized.LoadInput(message);
            byte[] digest = canonicalized.GetDigestedOutput(new SHA512Managed());
            byte[] signed = Sign(ref digest, ref senderCertificate);
            signatureValue.InnerText = Encode64(ref signed);

            // The outer envelope is built as a string around the Message's OuterXml. Message
            // declares its own envelope namespace, so the GovTalk default namespace does not reach
            // it.
            string govTalk = "<GovTalkMessage xmlns=\"http://www.govtalk.gov.uk/CM/envelope\"><EnvelopeVersion>2.0</EnvelopeVersion>"
                + "<Header><MessageDetails><Class>" + ClassName + "</Class><Qualifier>request</Qualifier><Function>submit</Function></MessageDetails></Header>"
                + "<Body>" + message.DocumentElement.OuterXml + "</Body></GovTalkMessage>";
            return Encoding.UTF8.GetBytes(govTalk);
        }

        private static XmlElement Append(XmlElement parent, string name)
        {
            // Every element is created in the envelope namespace, so the children share Message's
            // default namespace and need no declaration of their own.
            return (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name, EnvelopeNamespace));
        }
    }
}
