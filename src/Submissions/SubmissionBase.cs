/*
 * Shared machinery for outgoing submissions and incoming responses. For outgoing messages, a
 * factory picks a concrete submission type by its display name, and helpers gzip content, wrap it
 * in a CMS envelope for recipient certificates, make a detached CMS signature, or base64 it. For
 * incoming messages, DecodeCSSZMessage checks a response's signature and writes the check result
 * and timestamp into the caller's ack. It then returns an embedded result element as UTF-8 XML, or
 * a base64 payload passed through Decrypt and then Decompress. Two further validators check
 * signatures in other XML forms: one compares a CMS-signed hex digest, the other uses standard
 * XML-DSIG.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Logger = BitFactory.Logging.Logger;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Diagnostics;
using System.IO.Compression;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Solvodex.Submissions
{
    abstract class SubmissionBase : MessageBase
    {
        public abstract byte[] Encode();
        /// <summary>
        /// Creates every concrete subclass in the executing assembly through its parameterless
        /// constructor, matched or not. It returns the first whose InternalDisplayName equals
        /// format exactly and case-sensitively, so "Plain XML" gives a POXSubmission; with no match
        /// it traces the failure and returns null, which callers must check.
        /// </summary>
        public static SubmissionBase CreateSubmission(string format)
        {
            foreach (Type t in Assembly.GetExecutingAssembly().GetTypes().Where(type => type.IsSubclassOf(typeof(SubmissionBase)) && !type.IsAbstract))
            {
                var candidate = (SubmissionBase)Assembly.GetExecutingAssembly().CreateInstance(t.FullName);
                if (candidate.InternalDisplayName() == format)
                {
                    return candidate;
                }
            }

            Trace.WriteLine(String.Format("SubmissionFactory could not create submission format {0}", format));
            return null;
        }
        protected byte[] Compress(ref byte[] content)
        {
            Trace.WriteLine("Compressing");
            using (MemoryStream outStream = new MemoryStream())
            {
                using (GZipStream tinyStream = new GZipStream(outStream, CompressionMode.Compress))
                {
                    tinyStream.Write(content, 0, content.Length);
                    // Closing the gzip stream flushes its last block and trailer into outStream,
                    // so ToArray after this gives a complete archive; a memory stream's ToArray
                    // still works after it is closed.
                    tinyStream.Close();
                }
                return outStream.ToArray();
            }
        }
        /// <summary>
        /// Adds one recipient entry per certificate, so the private key of any one of them can open
        /// the envelope; only public keys are needed here.
        /// </summary>
        protected byte[] Encrypt(ref byte[] content, ref X509Certificate2[] recipients)
        {
            Trace.WriteLine("Encrypting");
            ContentInfo contentInfo = new ContentInfo(content);
            EnvelopedCms envelopedCms = new EnvelopedCms(contentInfo);
            CmsRecipientCollection cmsRecipientCollection = new CmsRecipientCollection();
            foreach (X509Certificate2 cert in recipients)
            {
                cmsRecipientCollection.Add(new CmsRecipient(cert));
            }
            envelopedCms.Encrypt(cmsRecipientCollection);
            return envelopedCms.Encode();

        }
        /// <summary>
        /// The true flag makes the signature detached: the encoded result holds the signature and
        /// signer data but not content, so a verifier needs the original bytes separately. The
        /// signer certificate needs a usable private key for ComputeSignature.
        /// </summary>
        protected byte[] Sign(ref byte[] content, ref X509Certificate2 signer)
        {
            Trace.WriteLine("Signing");
            ContentInfo contentInfo = new ContentInfo(content);
            SignedCms signedCms = new SignedCms(contentInfo, true);
            CmsSigner cmsSigner = new CmsSigner(signer);
            signedCms.ComputeSignature(cmsSigner);
            return signedCms.Encode();
        }
        protected string Encode64(ref byte[] content)
        {
            Trace.WriteLine("Encoding");
            return Convert.ToBase64String(content);
        }
    }
	abstract class SubmissionResponseBase : MessageBase
	{

		/// <summary>
		/// Fills ack with the signature result and the header date and time, where present. It then
		/// tries the body in a fixed order: a ProcessingResult, then a ZpracovaniProtokol, each
		/// returned as UTF-8 outer XML; failing both, it base64-decodes, decrypts and gunzips the
		/// ProcessingResponse Data text. It returns null for a null node, when none of the three is
		/// found, or when Data is missing or blank.
		/// </summary>
		protected byte[] DecodeCSSZMessage(ref Solvodex.Settings.AckInfo ack, ref XmlNode xCSSZMessage)
		{
			XmlNode xBody = null;
			XmlNode xVpr = null;
			XmlNode xReply = null;
			XmlNode xNode = null;

			if (xCSSZMessage != null)
			{
				// The validity is only recorded in ack; decoding continues whatever the result.
				bool valid = ValidateCSSZResponseSignature(xCSSZMessage.OuterXml);
				Trace.WriteLine(String.Format("CSSZ TimeStamp Valid: {0}", valid));
				ack.sigValid = valid;

				//TimeStamp
				xNode = xCSSZMessage.SelectSingleNode("//*[local-name()='Message']/*[local-name()='Header']/*[local-name()='Signature']/*[local-name()='TimeStamp']/*[local-name()='date']");
				if (xNode != null) ack.sigDate = xNode.InnerText;

				xNode = xCSSZMessage.SelectSingleNode("//*[local-name()='Message']/*[local-name()='Header']/*[local-name()='Signature']/*[local-name()='TimeStamp']/*[local-name()='time']");
				if (xNode != null) ack.sigTime = xNode.InnerText;

				//ProcessingResult
				xNode = xCSSZMessage.SelectSingleNode("//*[local-name()='Message']/*[local-name()='Body']/*[local-name()='Body']");
				xBody = xCSSZMessage.SelectSingleNode("//*[local-name()='Message']/*[local-name()='Body']/*[local-name()='ProcessingResult']");
				if (xBody != null)
				{
					return Encoding.UTF8.GetBytes(xBody.OuterXml);
				}

				//ZpracovaniProtokol
				xVpr = xCSSZMessage.SelectSingleNode("//*[local-name()='Message']/*[local-name()='Body']/*[local-name()='ZpracovaniProtokol']");
				if (xVpr != null)
				{
					return Encoding.UTF8.GetBytes(xVpr.OuterXml);
				}


				//Processing Response
				xReply = xCSSZMessage.SelectSingleNode("//*[local-name()='Message']/*[local-name()='Body']/*[local-name()='ProcessingResponse']");
				if (xReply != null)
				{
					string encryptionAlgorithm = "";
					string compression = "";
					string contentEncoding = "";
					string data = "";

					//Read Data Into String
					xNode = xCSSZMessage.SelectSingleNode("//*[local-name()='Message']/*[local-name()='Body']/*[local-name()='ProcessingResponse']/*[local-name()='Data']");
					if (xNode != null)
					{
						encryptionAlgorithm = xNode.Attributes["encryptionAlgorithm"].Value;
						compression = xNode.Attributes["compression"].Value;
						contentEncoding = xNode.Attributes["contentEncoding"].Value;
						data = xNode.InnerText;
					}

					// With data begin a decryption
					if (!String.IsNullOrWhiteSpace(data))
					{
						// A failed decryption returns an empty array, and Decompress turns that
						// into an empty array too, so the caller gets zero bytes rather than null.
						byte[] binary = Convert.FromBase64String(data);
						byte[] decrypted = this.Decrypt(ref binary);
						byte[] decompressed = this.Decompress(ref decrypted);

						return decompressed;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Empty input returns an empty array without creating a gzip stream. Otherwise the method
		/// reads in 2048-byte chunks until Read returns 0, so output of any length is gathered; for
		/// example, reads of 2048, 2048 and 904 bytes give 5000.
		/// </summary>
		public byte[] Decompress(ref byte[] data)
		{
			if (data.Length < 1) return new byte[0];

			Trace.WriteLine("Decompressing");
			using (MemoryStream inStream = new MemoryStream(data))
			{
				using (GZipStream tinyStream = new GZipStream(inStream, CompressionMode.Decompress))
				{
					using (MemoryStream outStream = new MemoryStream())
					{
						int size = 2048;
						byte[] writeData = new byte[size];
						int chunk = tinyStream.Read(writeData, 0, size);
						
						while (chunk > 0)
						{
							outStream.Write(writeData, 0, chunk);
							chunk = tinyStream.Read(writeData, 0, size);

						}
						if (outStream.Length > 0)
						{
							return outStream.ToArray();
						}
						return new Byte[0];
					}
				}
			}
		}
		/// <summary>
		/// Decode runs outside the try, so bytes that are not an enveloped CMS message throw to the
		/// caller. A failure of Decrypt itself, such as no matching private key in the certificate
		/// stores it searches, is traced and returns an empty array.
		/// </summary>
		public byte[] Decrypt(ref byte[] data)
		{
			if (data.Length < 1) return new byte[0];

			Trace.WriteLine("Decrypting");
			EnvelopedCms msg = new EnvelopedCms();
			msg.Decode(data);
			try
			{
				msg.Decrypt();
			}
			catch (Exception e)
			{
				Trace.WriteLine(String.Format("Exception while decrypting: {0}", e.ToString()));
				return new byte[0];
			}
			return msg.ContentInfo.Content;
		}
		protected byte[] Decode64(string b64data)
		{
			Trace.WriteLine("Decoding");
			return Convert.FromBase64String(b64data);
		}
		/// <summary>
		/// The SignatureValue text, with line breaks and tabs removed, is decoded as a CMS message
		/// whose content must equal a digest of the envelope. The digest is taken after that value
		/// is blanked, then the envelope is copied and run through inclusive C14N, using the hash
		/// that DigestMethod names.
		/// </summary>
		protected bool ValidateCSSZResponseSignature(string content)
		{
			bool valid = true;
			
			//> Load 
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(content);

			XmlNode envelope = doc.SelectSingleNode("//*[local-name()='Message' and namespace-uri()='http://www.cssz.cz/XMLSchema/envelope']");


			//>Digest method
			string digestMethod = "";

			digestMethod = doc.SelectSingleNode("//*[local-name()='Message']/*[local-name()='Header']/*[local-name()='Signature']/*[local-name()='DigestMethod']").Attributes["Algorithm"].Value;
			
			
			Trace.WriteLine("Read signature");
			//here we can get the digital signature from message
			XmlNode sig = doc.SelectSingleNode("//*[local-name()='Message' and namespace-uri()='http://www.cssz.cz/XMLSchema/envelope']/*[local-name()='Header']/*[local-name()='Signature']/*[local-name()='SignatureValue']");

			string signature = sig.InnerText.Replace("\n", "").Replace("\r", "").Replace("\t", "");
			
			Trace.WriteLine("Remove value");
			//> Clean signature value
			sig.InnerText = "";
			
			Trace.WriteLine("Canonicalize");
			XmlDocument signed = new XmlDocument();
			signed.LoadXml(envelope.OuterXml);
			//> Canonicalize
			System.Security.Cryptography.Xml.XmlDsigC14NTransform canonicalized = new System.Security.Cryptography.Xml.XmlDsigC14NTransform();
			canonicalized.LoadInput(signed);
			
			Trace.WriteLine("Get hash");
			//> get digest from xml (.cssz unify)
			byte[] digest = null;
			// Any other algorithm leaves digest null, which makes the method return false below.
			if (digestMethod == "http://www.w3.org/2000/09/xmldsig#sha1")
			{
				digest = canonicalized.GetDigestedOutput(new System.Security.Cryptography.SHA1Managed());
			}
			else if (digestMethod == "http://www.w3.org/2001/04/xmlenc#sha512")
			{
				digest = canonicalized.GetDigestedOutput(new System.Security.Cryptography.SHA512Managed());
			}
			Trace.WriteLine("Validate signature");
			SignedCms verification = new SignedCms();
			verification.Decode(Convert.FromBase64String(signature));

			try
			{
				// Passing false also validates the signer certificates. A failure sets valid to
				// false, but the byte comparison still runs and is traced.
				verification.CheckSignature(false);
			}
			catch (Exception e)
			{
				Trace.WriteLine(String.Format("Exception while checking signature: {0}", e.ToString()));
				valid = false;
			}

			byte[] decryptedDigest = verification.ContentInfo.Content;
			Trace.WriteLine("Compare hash bytes");
			// The lengths must match before indexing: SHA-1 gives 20 bytes and SHA-512 gives 64,
			// so a 20-byte signed value against a SHA-512 digest returns false here.
			if (digest == null || decryptedDigest.Length != digest.Length) return false;
			for (int i = 0; i < digest.Length; i++)
			{
				Trace.WriteLine(String.Format("Compare({3}) {0} to {1} = {2}", digest[i], decryptedDigest[i], digest[i] == decryptedDigest[i], i));
				if (digest[i] != decryptedDigest[i]) valid = false;
			}
			return valid;
		}
		/// <summary>
		/// Copies the Body into its own document, removes SignatureValue, reorders two attribute
		/// texts, and strips whitespace after tags. The SHA-1 of that UTF-8 text, written as 40
		/// uppercase hex characters, must equal the CMS content decoded from SignatureValue. The
		/// timestamp is parsed only for the trace, yet a missing one or one not in yyyyMMdd
		/// HH:mm:ss form still throws, and any exception returns false.
		/// </summary>
		protected bool ValidateGGSignature(ref XmlNode signedNode)
		{
			try
			{
				XmlNode signature = signedNode.SelectSingleNode("//*[local-name()='Signature']/*[local-name()='SignatureValue']");
				XmlNode tsn = signedNode.SelectSingleNode("//*[local-name()='Signature']/*[local-name()='TimeStamp']");
				XmlNode tsd = signedNode.SelectSingleNode("//*[local-name()='Signature']/*[local-name()='TimeStamp']/*[local-name()='date']");
				XmlNode tst = signedNode.SelectSingleNode("//*[local-name()='Signature']/*[local-name()='TimeStamp']/*[local-name()='time']");

				DateTime signedDate = DateTime.ParseExact(tsd.InnerText + " " + tst.InnerText, "yyyyMMdd HH:mm:ss", null);

				Trace.WriteLine("GGSig validation - signed date " + signedDate.ToShortDateString() + " " + signedDate.ToShortTimeString());
				//Remove Value
				XmlDocument cleanSigDoc = new XmlDocument();
				cleanSigDoc.LoadXml(signedNode.SelectSingleNode("//*[local-name()='Body']").OuterXml);
				XmlNode sigClean = cleanSigDoc.SelectSingleNode("//*[local-name()='Signature']");
				XmlNode sigValue = cleanSigDoc.SelectSingleNode("//*[local-name()='Signature']/*[local-name()='SignatureValue']");
				sigClean.RemoveChild(sigValue);

				//get canonicalized Documents
				string canonicalizedInput = cleanSigDoc.DocumentElement.OuterXml;
				// These three replaces swap the two attribute texts; for example, xmlns="…"
				// Version="1.0" becomes Version="1.0" xmlns="…". The placeholder keeps the second
				// replace from undoing the first.
				canonicalizedInput = canonicalizedInput.Replace("xmlns=\"http://www.podani.gov.cz/TxE/timestamp\"", "XVersionX");
				canonicalizedInput = canonicalizedInput.Replace("Version=\"1.0\"", "xmlns=\"http://www.podani.gov.cz/TxE/timestamp\"");
				canonicalizedInput = canonicalizedInput.Replace("XVersionX", "Version=\"1.0\"");

				string canonicalized = VREPStripWhitespaces(canonicalizedInput);

				byte[] input = Encoding.UTF8.GetBytes(canonicalized);

				//and sha1 
				System.Security.Cryptography.SHA1Managed sha1 = new System.Security.Cryptography.SHA1Managed();
				sha1.ComputeHash(input);

				string hash = "";
				// Each byte becomes two uppercase hex digits, so 0x0A gives "0A"; the UTF-8 bytes
				// of that text are then compared with the signed content.
				foreach (byte b in sha1.Hash) hash += String.Format("{0:x2}", b).ToUpper();
				byte[] cleanbytes = System.Text.Encoding.UTF8.GetBytes(hash);
				byte[] readbytes = System.Convert.FromBase64String(signature.InnerText);
				SignedCms cms = new SignedCms();
				cms.Decode(readbytes);
				byte[] signedSequence = cms.ContentInfo.Content;
				// This certificate is used only in the trace below; CheckSignature uses the
				// certificates carried in the message itself.
				X509Certificate2 signer = cms.Certificates[cms.Certificates.Count - 1];
				Trace.WriteLine("GGSig validation signer " + signer.Subject + " " + signer.Issuer);
				try
				{
					cms.CheckSignature(false);
					if (signedSequence != null && signedSequence.SequenceEqual(cleanbytes))
					{
						Trace.WriteLine("GGSig signature valid");
						return true;
					}
					else
					{
						Trace.WriteLine("GGSig signature notvalid");
						return false;
					}
				}
				catch (Exception e)
				{
					Trace.WriteLine(String.Format("Exception while checking ggsig signature: {0}", e.ToString()));
					return false;
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(String.Format("Exception while checking ggsig: {0}", e.ToString()));
				return false;
			}
		}
		/// <summary>
		/// Checks a standard XML-DSIG signature against the base64 certificate in the gg.x509
		/// property, and passing false also validates that certificate. The gg.properties timestamp
		/// and correlation id are read only for tracing. The signature checked is the first element
		/// named Signature in a fresh copy of the node; a null node or an exception in the check
		/// returns false.
		/// </summary>
		protected bool ValidateW3CSignature(ref XmlNode signedNode)
		{
			if (signedNode != null)
			{

				//Get Certificate
				XmlNode sigCert = signedNode.SelectSingleNode("//*[local-name()='Signature']/*[local-name()='Object']/*[local-name()='SignatureProperties' and @Id='gg.x509']/*[local-name()='SignatureProperty']/*[local-name()='SignerCertificate']");
				X509Certificate2 signer = new X509Certificate2();
				signer.Import(Convert.FromBase64String(sigCert.InnerText));
				Trace.WriteLine("XMLDSIG timestamp " + signedNode.SelectSingleNode("//*[local-name()='Signature']/*[local-name()='Object']/*[local-name()='SignatureProperties' and @Id='gg.properties']/*[local-name()='SignatureProperty']/*[local-name()='TimeStamp']").InnerText);
				Trace.WriteLine("XMLDSIG correlationID " + signedNode.SelectSingleNode("//*[local-name()='Signature']/*[local-name()='Object']/*[local-name()='SignatureProperties' and @Id='gg.properties']/*[local-name()='SignatureProperty']/*[local-name()='CorrelationID']").InnerText);


				try
				{
					Trace.WriteLine("XMLDSIG signer " + signer.Subject + " " + signer.Issuer);
					//Moving to standardized xmldsig
					bool valid = false;
					XmlDocument doc = new XmlDocument();

					doc.LoadXml(signedNode.OuterXml);
					System.Security.Cryptography.Xml.SignedXml signedXml = new System.Security.Cryptography.Xml.SignedXml(doc);
					XmlNodeList nodeList = doc.GetElementsByTagName("Signature");
					XmlElement xmlDigitalSignature = (XmlElement)nodeList[0];
					signedXml.LoadXml(xmlDigitalSignature);

					valid = signedXml.CheckSignature(signer, false);

					if (valid)
					{
						Trace.WriteLine("XMLDSIG signature valid");
						return valid;
					}
					else
					{
						Trace.WriteLine("XMLDSIG signature invalid");
						return valid;

					}

				}
				catch (Exception e)
				{
					Trace.WriteLine(String.Format("Exception while checking xmldsig: {0}", e.ToString()));
					return false;
				}
			}
			else return false;
		}
		/// <summary>
		/// Removes whitespace right after each '&gt;' and before each '/&gt;'. For example,
		/// "&lt;a&gt;\n  &lt;b /&gt;\n&lt;/a&gt;" becomes "&lt;a&gt;&lt;b/&gt;&lt;/a&gt;": the
		/// newline and spaces after the first '&gt;' are cut, then at '/&gt;' the index walks back
		/// past the space, removes it and goes on from the moved '&gt;'.
		/// </summary>
		private static string VREPStripWhitespaces(string xml)
		{
			int ofTag;

			int i = 0;
			while ((i = xml.IndexOf(">", i)) != -1)
			{
				// za > neni element, ale uzavreni tagu
				if (xml[i - 1] == '/')
				{
					int ofEndTag = i - 2;
					ofTag = ofEndTag;
					while (Char.IsWhiteSpace(xml[ofTag])) ofTag--;

					xml = xml.Remove(ofTag + 1, ofEndTag - ofTag);

					// This lands on the '>' that moved left after the removal, so the whitespace
					// after it is still stripped below.
					i = ofTag + 2;
				}
				// hledani whitespaces
				ofTag = i + 1;
				do
				{
					i++;
				} while (i < xml.Length && Char.IsWhiteSpace(xml[i]));

				// pokud se nalezly odstranim je
				if (i - ofTag > 0)
				{
					xml = xml.Remove(ofTag, i - ofTag);
					i = ofTag;
				}
			}

			return xml;
		}


	}
}
