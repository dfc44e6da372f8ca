using System;
using System.Security.Cryptography;

namespace Solvodex {
    public class RSAPKCS1SHA256SignatureDescription : SignatureDescription {
        private readonly string _hashAlgorithm;

        public RSAPKCS1SHA256SignatureDescription() {
            KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
            DigestAlgorithm = typeof(SHA256Managed).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
            _hashAlgorithm = "SHA256";
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key) {
            if (key == null) {
                throw new ArgumentNullException("key");
            }

            RSAPKCS1SignatureDeformatter item = new RSAPKCS1SignatureDeformatter(key);
            item.SetHashAlgorithm(_hashAlgorithm);
            return item;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key) {
            if (key == null) {
                throw new ArgumentNullException("key");
            }

            RSAPKCS1SignatureFormatter item = new RSAPKCS1SignatureFormatter(key);
            item.SetHashAlgorithm(_hashAlgorithm);
            return item;
        }
    }
}
