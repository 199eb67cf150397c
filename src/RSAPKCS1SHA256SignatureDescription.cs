using System;
using System.Security.Cryptography;
using System.Security.Permissions;


namespace Selvadex.ActiveX
{
    /// <summary>
    /// Signature description that ties RSA PKCS#1 v1.5 to SHA-256, so that SignedXml can resolve
    /// the rsa-sha256 URIs once they are mapped to this type in CryptoConfig.
    /// </summary>
    public sealed class RSAPKCS1SHA256SignatureDescription : SignatureDescription
    {
        public RSAPKCS1SHA256SignatureDescription() : base()
        {
            KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
            DigestAlgorithm = typeof(SHA256Managed).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }

        /// <summary>
        /// The hash name has to match the SHA-256 digest the description declares, or verifying a
        /// SHA-256 digest would fail.
        /// </summary>
        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            RSAPKCS1SignatureDeformatter item = new RSAPKCS1SignatureDeformatter(key);
            item.SetHashAlgorithm("SHA256");
            return item;
        }

        /// <summary>
        /// The formatter is given "SHA256" so the PKCS#1 DigestInfo it encodes names the same
        /// algorithm as DigestAlgorithm.
        /// </summary>
        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            RSAPKCS1SignatureFormatter item = new RSAPKCS1SignatureFormatter(key);
            item.SetHashAlgorithm("SHA256");
            return item;
        }
    }
}
