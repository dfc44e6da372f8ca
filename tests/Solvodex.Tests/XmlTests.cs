/*
 * Checks the Xml and Utils helpers against fixed test data. GatewayBody builds a gateway response
 * body by gzipping XML, encrypting it as PKCS#7 enveloped data to a recipient certificate and
 * wrapping the base64 result in the envelope elements; the tests then decode such a body, parse
 * the notifications of answer.xml and load a certificate from a path;password string.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace Solvodex.Tests
{
    public class XmlTests
    {
        /// <summary>
        /// answer.xml is read from the Data folder of the test output.
        /// </summary>
        public static readonly string Answer = File.ReadAllText(Path.Combine(TestHost.ProgramDir, "Data", "answer.xml"));

        /// <summary>
        /// The body of the gateway's answer: the gzipped XML encrypted to the given certificate.
        /// </summary>
        public static string GatewayBody(string xml, X509Certificate2 recipient)
        {
            var zipped = new MemoryStream();
            // The gzip stream must be disposed before ToArray so that its final block is written;
            // ToArray still works after the disposal closes the MemoryStream.
            using (var gzip = new GZipStream(zipped, CompressionMode.Compress))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(xml);
                gzip.Write(bytes, 0, bytes.Length);
            }
            var envelope = new EnvelopedCms(new ContentInfo(zipped.ToArray()));
            // Encrypting needs only the recipient's public certificate; decrypting needs the
            // matching private key.
            envelope.Encrypt(new CmsRecipient(recipient));
            return "<bodies><Body><Message xmlns=\"http://www.cssz.cz/XMLSchema/envelope\"><Body><ProcessingResponse>"
                + "<Data encryptionAlgorithm=\"PKCS7\" compression=\"GZIP\" contentEncoding=\"base64\">" + Convert.ToBase64String(envelope.Encode())
                + "</Data></ProcessingResponse></Body></Message></Body></bodies>";
        }

        [Fact]
        public void DecodeDecryptsAndUnzipsTheAnswerWithTheCompanyCertificate()
        {
            // Encrypted to firma.cer, the body opens only with the firma.pfx key that
            // TestHost.Company loads; Decode given the vrep key returns an empty string rather
            // than throwing.
            string body = GatewayBody(Answer, new X509Certificate2(Path.Combine(TestHost.CertDir, "firma.cer")));

            Assert.Equal(Answer, Xml.Decode(body, TestHost.Company));
            Assert.Equal("", Xml.Decode(body, new X509Certificate2(Path.Combine(TestHost.CertDir, "vrep.pfx"), "")));
        }

        [Fact]
        public void ParseReadsEachKindOfNotification()
        {
            var answer = Xml.Parse(Answer).Notifikace;

            // answer.xml holds exactly one notification of each kind, which Assert.Single checks
            // while returning it.
            var onset = Assert.Single(answer.VznikSolvodexInfo);
            Assert.Equal(new DateTime(2024, 2, 2, 8, 15, 0), onset.DatumVznikuNotifikace);
            Assert.Equal("8005171234", onset.Zamestnanec.RodneCislo);
            Assert.Equal(2, onset.AdresaMistaPobytu.Length);
            Assert.Equal("16:30", onset.Vychazky[0].IntervalVychazek[1].CasDo.ToString("HH:mm"));
            Assert.Equal(new DateTime(2024, 2, 9), Assert.Single(answer.TrvaniSolvodexInfo).DatumVystaveniKeDni);
            Assert.Equal(new DateTime(2024, 2, 20), Assert.Single(answer.UkonceniSolvodexInfo).DatumNeschopenDo);
            Assert.Equal(1004, Assert.Single(answer.StornoSolvodexInfo).IdNotifikace);
            Assert.Equal(new[] { "AdresaMistaPobytu", "Vychazky" }, Assert.Single(answer.ZmenaSolvodexInfo).ZmenaAtributu);
            Assert.Throws<InvalidOperationException>(() => Xml.Parse("<DZDPNOdpoved><Notifikace>"));
        }

        [Fact]
        public void GetCertificateOpensAFileWithItsPasswordAndGivesItsPublicKey()
        {
            string file = Path.Combine(TestHost.CertDir, "firma.pfx");

            // The argument is the file path, then the password after a semicolon; a file that does
            // not exist gives null.
            var certificate = Utils.GetCertificate(file + ";heslo");
            Assert.True(certificate.HasPrivateKey);
            Assert.Null(Utils.GetCertificate(file + ".missing;heslo"));

            byte[] publicKey = Convert.FromBase64String(Utils.GetCertificatePublicKey(certificate));
            byte[] rsaKey = certificate.PublicKey.EncodedKeyValue.RawData;
            // The key must be base64 DER opening with the ASN.1 SEQUENCE tag 0x30 and ending in
            // the bare RSA key bytes, the layout of a SubjectPublicKeyInfo wrapping that key.
            Assert.Equal(0x30, publicKey[0]);
            Assert.Equal(rsaKey, publicKey.Skip(publicKey.Length - rsaKey.Length));
        }
    }
}
