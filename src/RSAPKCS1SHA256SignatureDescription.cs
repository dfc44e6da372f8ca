using System.Security.Cryptography;

namespace Solvodex {
    /// <summary>
    /// RSA PKCS#1 signatures with SHA-256, for Mono, whose System.Deployment lacks
    /// System.Deployment.Internal.CodeSigning.RSAPKCS1SHA256SignatureDescription.
    /// </summary>
    public class RSAPKCS1SHA256SignatureDescription : RSAPKCS1SHA1SignatureDescription {
        public RSAPKCS1SHA256SignatureDescription() : base(typeof(SHA256Managed), "SHA256") {
        }
    }
}
