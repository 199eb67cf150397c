/*
 * For each of the SHA-256, SHA-384 and SHA-512 RSA signature descriptions, checks three things.
 * The formatter's signature must verify both with the plain RSA provider for that hash's OID and
 * with the description's own deformatter, and both factory methods must reject a null key.
 */
using System;
using System.Security.Cryptography;
using Xunit;

namespace Selvadex.ActiveX.Tests
{
    public class SignatureDescriptionTests
    {
        [Theory]
        [InlineData(typeof(RSAPKCS1SHA256SignatureDescription), "SHA256")]
        [InlineData(typeof(RSAPKCS1SHA384SignatureDescription), "SHA384")]
        [InlineData(typeof(RSAPKCS1SHA512SignatureDescription), "SHA512")]
        public void FormatterSignsAndDeformatterVerifiesItsHash(Type descriptionType, string hashName)
        {
            SignatureDescription description = (SignatureDescription)Activator.CreateInstance(descriptionType);
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048))
            {
                // The bytes 1, 2, 3 only need to yield a hash of the right length for the named
                // algorithm.
                byte[] hash = HashAlgorithm.Create(hashName).ComputeHash(new byte[] { 1, 2, 3 });

                byte[] signature = description.CreateFormatter(key).CreateSignature(hash);

                // VerifyHash with the hash's OID succeeds only if the formatter encoded a
                // DigestInfo naming that same hash.
                Assert.True(key.VerifyHash(hash, CryptoConfig.MapNameToOID(hashName), signature));
                Assert.True(description.CreateDeformatter(key).VerifySignature(hash, signature));
                Assert.Throws<ArgumentNullException>(() => description.CreateFormatter(null));
                Assert.Throws<ArgumentNullException>(() => description.CreateDeformatter(null));
            }
        }
    }
}
