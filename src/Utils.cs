/*
 * Loads X.509 certificates from a file, given as a path with an optional password after a
 * semicolon, or by serial number from the CurrentUser stores. It also lists the store contents and
 * exports an RSA public key as base64 DER SubjectPublicKeyInfo. The export builds each DER element
 * in its own MemoryStream from the innermost outward, because a length prefix can only be written
 * once its content is complete.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Solvodex
{
    public class Utils
    {
        /// <summary>
        /// Searches My first, then every StoreName value in CurrentUser, so My is visited twice.
        /// Returns the first certificate whose SerialNumber equals the argument ignoring case, or
        /// null; spaces or different leading zeros give no match.
        /// </summary>
        public static X509Certificate2 GetCertificateFromStore(String serialNumber) {
            var values = ((StoreName[])Enum.GetValues(typeof(StoreName))).ToList();
            values.Insert(0, StoreName.My);
            foreach (var sn in values) {
                var st = new X509Store(sn, StoreLocation.CurrentUser);
                st.Open(OpenFlags.ReadOnly);
                var certs = st.Certificates.GetEnumerator();
                while (certs.MoveNext()) {
                    var cert = certs.Current;
                    if (String.Equals(cert.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase)) return cert;
                }
            }
            return null;
        }

        /// <summary>
        /// Splits on semicolons: a.pfx;pw loads a.pfx with password pw, while a.cer or a.cer; loads
        /// without one; text after a second semicolon is ignored.
        /// </summary>
        public static X509Certificate2 GetCertificateFromFile(String id) {
            String[] parts = id.Split(';');
            if (parts.Length > 1 && !String.IsNullOrEmpty(parts[1]))
                return new X509Certificate2(parts[0], parts[1]);
            return new X509Certificate2(parts[0]);

        }

        /// <summary>
        /// Uses the file form when id contains a dot and the part before the first semicolon is an
        /// existing file; anything else, such as a hex serial number, goes to the stores.
        /// </summary>
        public static X509Certificate2 GetCertificate(String id) {
            if (id.Contains('.') && File.Exists(id.Split(';')[0])) {
                return GetCertificateFromFile(id);
            }  else 
                return GetCertificateFromStore(id);
        }
         
        /// <summary>
        /// Prints each CurrentUser store as a red header, then each certificate whose Issuer
        /// contains filtr (all when it is empty) as its CN value in green followed by
        /// ;serial;issuer. Every line also goes to the log, and the method ends with a count and
        /// waits for a key press.
        /// </summary>
        public static void ShowCertificates(String filtr = "") {
            int counter = 0;
            var orgCol = Console.ForegroundColor;
            foreach (var sn in (StoreName[])Enum.GetValues(typeof(StoreName))) {
                var st = new X509Store(sn, StoreLocation.CurrentUser);
                st.Open(OpenFlags.ReadOnly);
                Console.ForegroundColor = ConsoleColor.Red;
                Program.Logger.LogInfo($"*** {sn} ***");
                Console.WriteLine($"*** {sn} ***");
                Console.ForegroundColor = orgCol;
                var certs = st.Certificates.GetEnumerator();
                while (certs.MoveNext()) {
                    var cert = certs.Current;
                    if (!String.IsNullOrEmpty(filtr) && !cert.Issuer.Contains(filtr)) continue;
                    string subject = "";
                    if (!String.IsNullOrEmpty(cert.Subject)) {
                        // The name is the text after the first equals sign of the first part
                        // starting with CN; for example CN=Example, O=Org gives Example, and no CN
                        // gives an empty name.
                        String[] parts = cert.Subject.Split('\r', '\n', ',');
                        String commonName = parts.FirstOrDefault(x => x.Trim().StartsWith("CN"));
                        if (commonName != null) {
                            parts = commonName.Split(new char[] { '=' }, 2);
                            if (parts.Length > 1) subject = parts[1];
                        }
                    }
                    Console.ForegroundColor = ConsoleColor.Green;
                    Program.Logger.LogInfo($"{subject ?? ""}");
                    Console.Write($"{subject ?? ""}");
                    Console.ForegroundColor = orgCol;
                    Program.Logger.LogInfo($";{cert.SerialNumber};{cert.Issuer}");
                    Console.WriteLine($";{cert.SerialNumber};{cert.Issuer}");
                    counter++;
                }
            }
            Program.Logger.LogInfo($"count:{counter}");
            Console.WriteLine($"count:{counter}");
            Console.ReadKey();
        }

        /// <summary>
        /// Needs the public key to be an RSACryptoServiceProvider, or the cast throws; the result
        /// has no PEM header lines.
        /// </summary>
        public static string GetCertificatePublicKey(X509Certificate2 cert) {
            var csp = (RSACryptoServiceProvider)cert.PublicKey.Key;
            return ExportPublicKey(csp, false);
        }

        /// <summary>
        /// Builds SEQUENCE { SEQUENCE { OID, NULL }, BIT STRING { 0x00, SEQUENCE { INTEGER modulus,
        /// INTEGER exponent } } }, then cuts the base64 into 64-character lines; for example 294
        /// characters give four full lines and one of 38.
        /// </summary>
        private static string ExportPublicKey(RSACryptoServiceProvider csp, bool addHead = false) {
            RSAParameters publicKeyParams = csp.ExportParameters(false);
            using (var stream = new MemoryStream()) {
                var writer = new BinaryWriter(stream);    // wrap Memory Stream with BinaryWriter for easier manipulation
                writer.Write((byte)0x30);                 // SEQUENCE
                using (var innerStream = new MemoryStream()) {
                    var innerWriter = new BinaryWriter(innerStream);
                    innerWriter.Write((byte)0x30);                   // SEQUENCE
                    // 13 is the algorithm SEQUENCE length: the OID tag, its length byte and 9
                    // bytes make 11, and the NULL tag with its zero length adds 2.
                    EncodeLength(innerWriter, 13);
                    innerWriter.Write((byte)0x06);                   // OBJECT IDENTIFIER
                    var rsaEncryptionOid = new byte[] { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01 };
                    EncodeLength(innerWriter, rsaEncryptionOid.Length);
                    innerWriter.Write(rsaEncryptionOid);
                    innerWriter.Write((byte)0x05);                   // NULL
                    EncodeLength(innerWriter, 0);
                    innerWriter.Write((byte)0x03);                   // BIT STRING
                    using (var bitStringStream = new MemoryStream()) {
                        var bitStringWriter = new BinaryWriter(bitStringStream);
                        bitStringWriter.Write((byte)0x00);                // # of unused bits
                        bitStringWriter.Write((byte)0x30);                // SEQUENCE

                        using (var paramsStream = new MemoryStream()) {
                            var paramsWriter = new BinaryWriter(paramsStream);
                            EncodeIntegerBigEndian(paramsWriter, publicKeyParams.Modulus);                 // Modulus
                            EncodeIntegerBigEndian(paramsWriter, publicKeyParams.Exponent);                // Exponent

                            var paramsLength = (int)paramsStream.Length;
                            EncodeLength(bitStringWriter, paramsLength);
                            // GetBuffer can return an array larger than the written data, so only
                            // Length bytes are copied.
                            bitStringWriter.Write(paramsStream.GetBuffer(), 0, paramsLength);
                        }

                        var bitStringLength = (int)bitStringStream.Length;
                        EncodeLength(innerWriter, bitStringLength);
                        innerWriter.Write(bitStringStream.GetBuffer(), 0, bitStringLength);
                    }

                    var length = (int)innerStream.Length;
                    EncodeLength(writer, length);
                    writer.Write(innerStream.GetBuffer(), 0, length);
                }

                var base64 = Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length).ToCharArray();
                var result = new StringBuilder();
                if (addHead)
                    result.AppendLine("-----BEGIN PUBLIC KEY-----");
                for (int i = 0; i < base64.Length; i += 64) {
                    result.Append(base64, i, Math.Min(64, base64.Length - i));
                    result.AppendLine();
                }
                if (addHead)
                    result.AppendLine("-----END PUBLIC KEY-----");
                return result.ToString();
            }
        }
        
        /// <summary>
        /// Writes a DER length as one byte below 0x80; otherwise it writes 0x80 plus the byte
        /// count, then the value big-endian, so 300 (0x012C) becomes 0x82 0x01 0x2C.
        /// </summary>
        private static void EncodeLength(BinaryWriter stream, int length) {
                if (length < 0) throw new ArgumentOutOfRangeException("length", "Length must be non-negative");
                if (length < 0x80) {
                    // Short form
                    stream.Write((byte)length);
                } else {
                    // Long form
                    var temp = length;
                    var bytesRequired = 0;
                    while (temp > 0) {
                        temp >>= 8;
                        bytesRequired++;
                    }
                    stream.Write((byte)(bytesRequired | 0x80));
                    for (var i = bytesRequired - 1; i >= 0; i--) {
                        stream.Write((byte)(length >> (8 * i) & 0xff));
                    }
                }
            }

        /// <summary>
        /// Drops leading zero bytes and writes an empty or all-zero value as 02 01 00. When
        /// forceUnsigned is set and the first kept byte has its top bit set, it adds 0x00 so the
        /// value stays positive. For example {0x00, 0x80} becomes 02 02 00 80 and {0x01, 0x00,
        /// 0x01} becomes 02 03 01 00 01.
        /// </summary>
        private static void EncodeIntegerBigEndian(BinaryWriter stream, byte[] value, bool forceUnsigned = true) {
            stream.Write((byte)0x02);                        // INTEGER
            var prefixZeros = 0;
            for (var i = 0; i < value.Length; i++) {
                if (value[i] != 0) break;
                prefixZeros++;
            }
            if (value.Length - prefixZeros == 0) {
                EncodeLength(stream, 1);
                stream.Write((byte)0);
            } else {
                if (forceUnsigned && value[prefixZeros] > 0x7f) {
                    // Add a prefix zero to force unsigned if the MSB is 1
                    EncodeLength(stream, value.Length - prefixZeros + 1);
                    stream.Write((byte)0);
                } else {
                    EncodeLength(stream, value.Length - prefixZeros);
                }
                for (var i = prefixZeros; i < value.Length; i++) {
                    stream.Write(value[i]);
                }
            }
        }

    }
}
