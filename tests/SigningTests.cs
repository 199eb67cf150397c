/*
 * Runs the page's calls against ActiveXSigner, using the certificates that the shared StoreFixture
 * places in a private store; one fixture serves every test in the class. SignWith selects the
 * signer by thumbprint, sets the hash name, signs the fixed document and reloads the output.
 * Verify then checks the signature value against the signer's public key. The assertions inspect
 * the SignedInfo, the references and the XAdES properties, found through the ds and xa prefixes
 * that Names registers.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace Selvadex.ActiveX.Tests
{
    /// <summary>
    /// The page's jobs, through ActiveXSigner as the page calls it.
    /// </summary>
    public class SigningTests : IClassFixture<StoreFixture>
    {
        /// <summary>
        /// The newline and indentation give the document whitespace text nodes, which Load keeps;
        /// dropping them would change the content the reference digest covers.
        /// </summary>
        private const string Document = "<doc>\n  <item id=\"1\">Hello</item>\n</doc>";
        private readonly StoreFixture store;

        public SigningTests(StoreFixture store)
        {
            this.store = store;
        }

        [Fact]
        public void ListHoldsOnlyValidCertificatesWithPrivateKey()
        {
            string list = new ActiveXSigner().GetCertificatesList();

            // Each entry is subject, issuer and thumbprint, separated by tabs and ended by a
            // newline.
            Assert.Contains(store.Signer.Subject + "\t" + store.Signer.Issuer + "\t" + store.Signer.Thumbprint + Environment.NewLine, list);
            Assert.DoesNotContain(store.Expired.Thumbprint, list);
            Assert.DoesNotContain(store.NoKey.Thumbprint, list);
        }

        [Fact]
        public void SelectsByThumbprintOnlyAValidCertificate()
        {
            ActiveXSigner signer = new ActiveXSigner();
            Assert.True(signer.SelectCertificateByThumbprint(store.Signer.Thumbprint));
            Assert.True(signer.IsCertificateSelected);

            ActiveXSigner expired = new ActiveXSigner();
            Assert.False(expired.SelectCertificateByThumbprint(store.Expired.Thumbprint));
            Assert.False(expired.IsCertificateSelected);
        }

        [Fact]
        public void DialogSelectsTheSigner()
        {
            ActiveXSigner signer = new ActiveXSigner();
            // This passes only if the signer is the certificate the dialog hands back; the dialog
            // stub returns the first certificate offered.
            Assert.True(signer.SelectCertificate());

            signer.Sign(Document, false);

            XmlDocument doc = Load(signer.SignedXml);
            // X509Certificate holds the base64 of the certificate's DER bytes, so comparing it
            // with RawData shows which certificate signed.
            Assert.Equal(Convert.ToBase64String(store.Signer.RawData), doc.SelectSingleNode("//ds:X509Certificate", Names(doc)).InnerText);
        }

        [Fact]
        public void SigningAlgorithmTakesKnownNamesOnly()
        {
            ActiveXSigner signer = new ActiveXSigner();
            signer.SigningAlgorithm = "SHA384";
            // The name comes back in lower case, and a name outside the four accepted hashes, such
            // as md5, throws.
            Assert.Equal("sha384", signer.SigningAlgorithm);
            Assert.Throws<ArgumentException>(() => signer.SigningAlgorithm = "md5");
        }

        [Theory]
        [InlineData("sha1", "http://www.w3.org/2000/09/xmldsig#rsa-sha1", "http://www.w3.org/2000/09/xmldsig#sha1")]
        [InlineData("sha256", "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", "http://www.w3.org/2001/04/xmlenc#sha256")]
        [InlineData("sha384", "http://www.w3.org/2001/04/xmldsig-more#rsa-sha384", "http://www.w3.org/2001/04/xmldsig-more#sha384")]
        [InlineData("sha512", "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512", "http://www.w3.org/2001/04/xmlenc#sha512")]
        public void PlainSignatureVerifies(string algorithm, string signatureMethod, string digestMethod)
        {
            SignedXml signature = Verify(SignWith(algorithm, false));

            Assert.Equal(signatureMethod, signature.SignedInfo.SignatureMethod);
            Assert.Equal(digestMethod, ((Reference)signature.SignedInfo.References[0]).DigestMethod);
            // A plain signature carries no Id, unlike the XAdES form, whose properties point at
            // one.
            Assert.Null(signature.Signature.Id);
        }

        [Fact]
        public void XAdESBESSignatureVerifiesAndPointsAtItsParts()
        {
            XmlDocument doc = SignWith("sha512", true);
            SignedXml signature = Verify(doc);
            XmlNamespaceManager names = Names(doc);
            Reference first = (Reference)signature.SignedInfo.References[0];
            Reference second = (Reference)signature.SignedInfo.References[1];

            // Target and ObjectReference tie the signed properties to the Signature element and to
            // the document's reference through their Id attributes.
            Assert.Equal("#" + signature.Signature.Id, doc.SelectSingleNode("//xa:QualifyingProperties/@Target", names).Value);
            Assert.Equal("#" + first.Id, doc.SelectSingleNode("//xa:DataObjectFormat/@ObjectReference", names).Value);
            Assert.Equal("http://uri.etsi.org/01903#SignedProperties", second.Type);
            // The certificate digest uses the same hash as the signing algorithm chosen in
            // SignWith.
            Assert.Equal("http://www.w3.org/2001/04/xmlenc#sha512", doc.SelectSingleNode("//xa:CertDigest/ds:DigestMethod/@Algorithm", names).Value);
            Assert.Equal(Convert.ToBase64String(SHA512.Create().ComputeHash(store.Signer.RawData)), doc.SelectSingleNode("//xa:CertDigest/ds:DigestValue", names).InnerText);
            // The leading 0 keeps HexNumber parsing unsigned: serial 80 would parse as -128, while
            // 080 gives 128, the decimal form the XML holds.
            Assert.Equal(BigInteger.Parse("0" + store.Signer.SerialNumber, NumberStyles.HexNumber).ToString(), doc.SelectSingleNode("//xa:IssuerSerial/ds:X509SerialNumber", names).InnerText);
        }

        private XmlDocument SignWith(string algorithm, bool xAdES)
        {
            ActiveXSigner signer = new ActiveXSigner();
            Assert.True(signer.SelectCertificateByThumbprint(store.Signer.Thumbprint));
            signer.SigningAlgorithm = algorithm;
            Assert.True(signer.Sign(Document, xAdES));
            return Load(signer.SignedXml);
        }

        private SignedXml Verify(XmlDocument doc)
        {
            SignedXml signature = new SignedXml(doc);
            signature.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // Passing true checks only the signature value against the certificate's public key
            // and skips chain validation.
            Assert.True(signature.CheckSignature(store.Signer, true));
            return signature;
        }

        private static XmlDocument Load(string xml)
        {
            XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
            doc.LoadXml(xml);
            return doc;
        }

        private static XmlNamespaceManager Names(XmlDocument doc)
        {
            XmlNamespaceManager names = new XmlNamespaceManager(doc.NameTable);
            names.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            names.AddNamespace("xa", "http://uri.etsi.org/01903/v1.3.2#");
            return names;
        }
    }
}
