// The gateway stand-in's service: Submit reads and checks the signed, encrypted query and opens a
// transaction; Poll answers "not ready" as often as it was told, then the office's signed answer
// encrypted to the query's certificate; Dispose forgets the transaction.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.ServiceModel;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Solvodex.DzdpnOdpoved;
using Solvodex.Submissions.WS;

namespace Vrep
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Gateway : IBusinessTransactions
    {
        const string Envelope = "http://www.cssz.cz/XMLSchema/envelope";

        class Transaction
        {
            public string Class, VS;
            public DateTime From, To;
            public X509Certificate2 Reply;
            public int NotReady;
        }

        readonly X509Certificate2 certificate;
        readonly int notReadyPolls;
        readonly string digest;
        readonly Dictionary<string, Transaction> transactions = new Dictionary<string, Transaction>();

        public Gateway(X509Certificate2 certificate, int notReadyPolls, string digest)
        {
            this.certificate = certificate;
            this.notReadyPolls = notReadyPolls;
            this.digest = digest;
        }

        public PollResponse Submit(string tclass, BindingList<BodyPart> bodies, BindingList<OptionalParameter> optionals)
        {
            Transaction transaction;
            try
            {
                transaction = ReadQuery(bodies[0].Body);
            }
            catch (Exception e)
            {
                throw Fault(1001, "The submission cannot be read: " + e.Message);
            }
            transaction.Class = tclass;
            transaction.NotReady = notReadyPolls;
            string id = Guid.NewGuid().ToString();
            lock (transactions) transactions[id] = transaction;
            return Answer(id, transaction, "acknowledgement", "<bodies><Body><Acknowledgement><CorrelationID>" + id + "</CorrelationID></Acknowledgement></Body></bodies>");
        }

        public PollResponse Poll(string correlationid, BindingList<OptionalParameter> optionals)
        {
            Transaction transaction = Find(correlationid);
            lock (transaction)
            {
                if (transaction.NotReady-- > 0) return Answer(correlationid, transaction, "poll", "<bodies />");
            }
            return Answer(correlationid, transaction, "response", "<bodies><Body>" + SignedAnswer(transaction) + "</Body></bodies>");
        }

        public void Dispose(string correlationid, BindingList<OptionalParameter> optionals)
        {
            Find(correlationid);
            lock (transactions) transactions.Remove(correlationid);
        }

        public DataResponseBody DataRequest(string tclass, BindingList<OptionalParameter> optionals)
        {
            throw Fault(1002, "DataRequest is not served");
        }

        static FaultException<GGErrorException> Fault(int number, string text)
        {
            return new FaultException<GGErrorException>(new GGErrorException { Number = number, RaisedBy = "Gateway", Type = "fatal", Text = text }, new FaultReason(text));
        }

        Transaction Find(string correlationid)
        {
            lock (transactions)
            {
                Transaction transaction;
                if (correlationid == null || !transactions.TryGetValue(correlationid, out transaction))
                    throw Fault(2001, "Unknown correlation ID " + correlationid);
                return transaction;
            }
        }

        static PollResponse Answer(string id, Transaction transaction, string qualifier, string body)
        {
            return new PollResponse
            {
                CorrelationID = id,
                Class = transaction.Class,
                Function = "submit",
                Qualifier = qualifier,
                GatewayTimestamp = DateTime.Now,
                PollInterval = TimeSpan.FromSeconds(1),
                BodyBase64XML = Convert.ToBase64String(Encoding.UTF8.GetBytes(body))
            };
        }

        /// <summary>
        /// The digest of a Message's canonical form, taken with an empty SignatureValue.
        /// </summary>
        static byte[] Digest(XmlDocument message, string algorithm)
        {
            var canonical = new XmlDsigC14NTransform();
            canonical.LoadInput(message);
            return canonical.GetDigestedOutput(HashAlgorithm.Create(algorithm));
        }

        Transaction ReadQuery(XmlElement body)
        {
            var message = new XmlDocument();
            message.LoadXml(body.OuterXml);
            var ns = new XmlNamespaceManager(message.NameTable);
            ns.AddNamespace("e", Envelope);
            XmlNode signatureValue = message.SelectSingleNode("/e:Message/e:Header/e:Signature/e:SignatureValue", ns);
            byte[] signature = Convert.FromBase64String(signatureValue.InnerText);
            signatureValue.InnerText = "";
            byte[] digest = Digest(message, "SHA512");

            var envelope = new EnvelopedCms();
            envelope.Decode(Convert.FromBase64String(message.SelectSingleNode("/e:Message/e:Body/*/e:Data", ns).InnerText));
            envelope.Decrypt(new X509Certificate2Collection(certificate));
            var query = new XmlDocument();
            using (var unzip = new GZipStream(new MemoryStream(envelope.ContentInfo.Content), CompressionMode.Decompress))
                query.Load(unzip);
            var transaction = new Transaction
            {
                VS = query.SelectSingleNode("//VS").InnerText,
                From = XmlConvert.ToDateTime(query.SelectSingleNode("//DatumOd").InnerText, XmlDateTimeSerializationMode.Unspecified),
                To = XmlConvert.ToDateTime(query.SelectSingleNode("//DatumDo").InnerText, XmlDateTimeSerializationMode.Unspecified),
                Reply = new X509Certificate2(Convert.FromBase64String(query.SelectSingleNode("//Certifikat").InnerText))
            };

            var signed = new SignedCms(new ContentInfo(digest), true);
            signed.Decode(signature);
            signed.CheckSignature(new X509Certificate2Collection(transaction.Reply), true);
            return transaction;
        }

        /// <summary>
        /// The office's answer: the envelope Message whose Data holds the gzipped DZDPNOdpoved,
        /// encrypted to the query's certificate, signed with the gateway's certificate over the digest it was given.
        /// </summary>
        string SignedAnswer(Transaction transaction)
        {
            var zipped = new MemoryStream();
            using (var zip = new GZipStream(zipped, CompressionMode.Compress))
            using (var writer = XmlWriter.Create(zip, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                new XmlSerializer(typeof(DZDPNOdpoved)).Serialize(writer, new DZDPNOdpoved { Notifikace = Notifications(transaction) });
            var envelope = new EnvelopedCms(new ContentInfo(zipped.ToArray()));
            envelope.Encrypt(new CmsRecipient(transaction.Reply));

            DateTime now = DateTime.Now;
            var message = new XmlDocument();
            message.LoadXml("<Message xmlns=\"" + Envelope + "\"><Header><Signature>"
                + "<DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#" + digest.ToLowerInvariant() + "\" /><SignatureValue />"
                + "<TimeStamp><date>" + now.ToString("yyyyMMdd") + "</date><time>" + now.ToString("HH:mm:ss") + "</time></TimeStamp>"
                + "</Signature></Header><Body><ProcessingResponse>"
                + "<Data encryptionAlgorithm=\"PKCS7\" compression=\"GZIP\" contentEncoding=\"base64\">" + Convert.ToBase64String(envelope.Encode()) + "</Data>"
                + "</ProcessingResponse></Body></Message>");
            var signed = new SignedCms(new ContentInfo(Digest(message, digest)));
            signed.ComputeSignature(new CmsSigner(certificate) { IncludeOption = X509IncludeOption.EndCertOnly });
            message.GetElementsByTagName("SignatureValue", Envelope)[0].InnerText = Convert.ToBase64String(signed.Encode());
            return message.DocumentElement.OuterXml;
        }

        /// <summary>
        /// The notifications of the data file whose VS is the query's and whose
        /// DatumVznikuNotifikace lies in the query's period.
        /// </summary>
        Notifikace Notifications(Transaction transaction)
        {
            var data = new XmlDocument();
            data.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "notifications.xml"));
            XmlElement employer = data.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("VS") == transaction.VS);
            if (employer == null) return new Notifikace();
            var all = (Notifikace)new XmlSerializer(typeof(Notifikace)).Deserialize(new XmlNodeReader(employer["Notifikace"]));
            return new Notifikace
            {
                VznikSolvodexInfo = InPeriod(all.VznikSolvodexInfo, transaction),
                TrvaniSolvodexInfo = InPeriod(all.TrvaniSolvodexInfo, transaction),
                UkonceniSolvodexInfo = InPeriod(all.UkonceniSolvodexInfo, transaction),
                StornoSolvodexInfo = InPeriod(all.StornoSolvodexInfo, transaction),
                ZmenaSolvodexInfo = InPeriod(all.ZmenaSolvodexInfo, transaction)
            };
        }

        static T[] InPeriod<T>(T[] notifications, Transaction transaction) where T : NotifikaceInfo
        {
            return notifications == null ? null : notifications.Where(n => n.DatumVznikuNotifikace.Date >= transaction.From && n.DatumVznikuNotifikace.Date <= transaction.To).ToArray();
        }
    }
}
