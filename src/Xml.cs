/*
 * Turns a server reply into data. Decode deserializes the reply wrapper, takes the base64 Data
 * element, decrypts it as CMS enveloped data with a private-key certificate, decompresses it
 * through WSResponse and returns UTF-8 text. Parse then deserializes that text into a DZDPNOdpoved
 * object. Both readers use fragment conformance, so input that is not a complete single-root
 * document is still accepted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Solvodex
{
    public class Xml {        
        /// <summary>
        /// Reads solvodex0.xml from the current directory and parses it, discarding the result.
        /// </summary>
        public static void ParseTest() {            
            string odp = File.ReadAllText("solvodex0.xml");
            Parse(odp);
        }

        /// <summary>
        /// Runs AES in CBC mode with a fixed 16-byte IV and no padding, so the message length must
        /// be a multiple of 16; any failure, such as a bad key size or length, returns null.
        /// </summary>
        private static byte[] EncryptAES(byte[] message, byte[] key, bool doEncryption) {
            try {
                Aes aes = new AesManaged();
                aes.Key = key;
                aes.IV = new byte[16];
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                ICryptoTransform cryptoTransform;
                if (doEncryption) cryptoTransform = aes.CreateEncryptor();
                else cryptoTransform = aes.CreateDecryptor();
                return cryptoTransform.TransformFinalBlock(message, 0, message.Length);                
            }
            catch (Exception) {
                return null;
            }
        }

        
        /// <summary>
        /// Metoda desifruje data certifikátem s privátním klíčem        
        /// </summary>
        /// <param name="data">byte pole, které se bude desifrovat</param>
        /// <param name="crt">certifikát s privátním klíčem</param>
        private static byte[] Decrypt(ref byte[] data, X509Certificate2 crt) {
            // Empty input and a failed decryption both return an empty array rather than throwing,
            // and Decode passes that array on to Decompress.
            if (data.Length < 1) return new byte[0];
            System.Diagnostics.Trace.WriteLine("Decrypting");
            var encEnvelope = new EnvelopedCms();
            encEnvelope.Decode(data);
            var crts = new X509Certificate2Collection(crt);
            try {
                encEnvelope.Decrypt(crts);
            }
            catch (Exception ex) {
                System.Diagnostics.Trace.WriteLine(string.Format("Exception while decrypting: {0}", ex.ToString()));
                return new byte[0];
            }
            return encEnvelope.ContentInfo.Content;
        }

        public static String Decode( String xml, X509Certificate2 crt) {
            var serializer = new XmlSerializer(typeof(Dzdpn.bodies));
            using (var reader = new StringReader(xml))
                using (var r =  XmlReader.Create(reader, new XmlReaderSettings() { ConformanceLevel = ConformanceLevel.Fragment })) {
                    var obj = (Dzdpn.bodies)serializer.Deserialize(r);
                    // A missing element anywhere on this path throws NullReferenceException, which
                    // the callers in Program record as an error.
                    var body = obj.Body.Message.Body.ProcessingResponse.Data;
                    var wSResponse = new Submissions.WSResponse();
                    var data = Convert.FromBase64String(body.Value);
                    var decrypted = Decrypt(ref data, crt);   
                    var decompressed = wSResponse.Decompress(ref decrypted);
                    return System.Text.Encoding.UTF8.GetString(decompressed);
                }
        }

        /// <summary>
        /// Any deserialization error reaches the caller, and both callers in Program record it in
        /// the log.
        /// </summary>
        public static DzdpnOdpoved.DZDPNOdpoved Parse( String xml ) {
            try
            {
                var serializer = new XmlSerializer(typeof(DzdpnOdpoved.DZDPNOdpoved));
                using (var reader = new StringReader(xml))
                using (var r = XmlReader.Create(reader, new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment }))
                {
                    return (DzdpnOdpoved.DZDPNOdpoved)serializer.Deserialize(r);
                }
            }
            catch (Exception ex) { throw ex; }
        }
    }
}
