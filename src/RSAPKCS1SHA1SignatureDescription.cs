/*
 * Describes RSA PKCS#1 v1.5 signatures for CryptoConfig-based lookups: it names the key, digest,
 * formatter and deformatter types and builds formatters bound to a given key.
 */
using System;
using System.Security.Cryptography;

namespace Solvodex {
    public class RSAPKCS1SHA1SignatureDescription : SignatureDescription {
        private readonly string _hashAlgorithm;

        public RSAPKCS1SHA1SignatureDescription() : this(typeof(SHA1Managed), "SHA1") {
        }

        /// <summary>
        /// Subclasses pass another digest type with its matching hash name; the public constructor
        /// fixes SHA1Managed with SHA1.
        /// </summary>
        protected RSAPKCS1SHA1SignatureDescription(Type digestAlgorithm, string hashAlgorithm) {
            KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
            DigestAlgorithm = digestAlgorithm.FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
            _hashAlgorithm = hashAlgorithm;
        }

        /// <summary>
        /// Returns a verifier for the key that uses the stored hash name; a null key throws
        /// ArgumentNullException.
        /// </summary>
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
