/*
 * Extends SignedXml to produce XAdES-BES signatures by adding a QualifyingProperties object whose
 * SignedProperties element is covered by a second reference. Every constructor calls Init, which
 * creates random ids for the signature, the first reference and the SignedProperties element.
 * ApplyXAdESBES must run after the caller has added its own reference and before ComputeSignature,
 * because it renames References[0] and appends the object and the extra reference.
 * PrepareDataObject builds the properties in a separate XmlDocument, so GetIdElement is overridden
 * to resolve the SignedProperties id, which the base lookup in the signed document cannot find.
 * The certificate digest uses the same digest URI as the references.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;


namespace Selvadex.ActiveX
{
    internal class XAdESBES : SignedXml
    {
        private const string XADES_132_NS = "http://uri.etsi.org/01903/v1.3.2#";
        private const string XADES_SIGNED_PROPERTIES = "SignedProperties";
        private const string XADES_TARGET = "Target";
        private const string SIGNATURE_ID = "signature";
        private const string SIGNED_PROPERTIES_TYPE = "http://uri.etsi.org/01903#SignedProperties";
        private const string XADES_REFERENCE = "xadesReference";
        private const string XADES_PROPERTIES_ID = "xadesSignedProperties";
        private const string DER_ENCODING = "http://uri.etsi.org/01903/v1.2.2#DER";
        private const string XADES_QUALIFYING_PROPERTIES = "QualifyingProperties";
        /// <summary>
        /// Holds the SignedProperties element built by PrepareDataObject or found by GetIdElement;
        /// when it is set, GetIdElement returns it directly for its own id.
        /// </summary>
        private XmlElement signedProperties;
        /// <summary>
        /// These three ids come from Init; GetIdElement may replace xadesSignedProperties with an
        /// id it finds.
        /// </summary>
        private string signatureId;
        private string xadesReference;
        private string xadesSignedProperties;
        /// <summary>
        /// Set by the document and element constructors; the parameterless constructor leaves it
        /// null.
        /// </summary>
        private XmlDocument ownerDocument;
        private DataObject xadesDataObject;
        private X509Certificate2 signerCertificate;
        /// <summary>
        /// Selects the digest URI in XmlCrypto.SignatureAlgorithmUris for the certificate digest
        /// and for the SignedProperties reference.
        /// </summary>
        private SignatureAlgorithm signatureAlgorithm;
        /// <summary>
        /// Create XAdES-BES signature
        /// </summary>
        /// <param name="signatureAlgorithm">signature algorithm for further use</param>
        internal XAdESBES(SignatureAlgorithm signatureAlgorithm)
            : base()
        {
            this.signatureAlgorithm = signatureAlgorithm;
            Init();
        }


        /// <summary>
        /// Passing the document lets the base class resolve same-document references, such as the
        /// empty URI used for the whole document.
        /// </summary>
        internal XAdESBES(XmlDocument document, SignatureAlgorithm signatureAlgorithm)
            : base(document)
        {
            this.signatureAlgorithm = signatureAlgorithm;
            ownerDocument = document;
            Init();
        }


        internal XAdESBES(XmlElement element, SignatureAlgorithm signatureAlgorithm)
            : base(element)
        {
            this.signatureAlgorithm = signatureAlgorithm;
            ownerDocument = element.OwnerDocument;
            Init();
        }

        /// <summary>
        /// Create Cert element in XAdES namespace for SigningCertificate property
        /// </summary>
        /// <param name="owner">document owner</param>
        /// <param name="cert">certificate to sign</param>
        /// <returns>XmlElement containing Cert element</returns>
        private XmlElement CreateCertElement(XmlDocument owner, X509Certificate2 cert)
        {
            XmlElement result = owner.CreateElement("Cert", XADES_132_NS);
            XmlElement cDigest = result.AppendChild(owner.CreateElement("CertDigest", XADES_132_NS)) as XmlElement;
            XmlElement dMethod = cDigest.AppendChild(owner.CreateElement("DigestMethod", XmlDsigNamespaceUrl)) as XmlElement;
            // The same digest URI is written as the Algorithm attribute and resolved through
            // CryptoConfig to the hash that is actually run, so the two always agree. The hash is
            // taken over the certificate's RawData bytes.
            dMethod.SetAttribute("Algorithm", XmlCrypto.SignatureAlgorithmUris[signatureAlgorithm].DigestMethod);
            HashAlgorithm hashAlgorithm = CryptoConfig.CreateFromName(XmlCrypto.SignatureAlgorithmUris[signatureAlgorithm].DigestMethod) as HashAlgorithm;
            byte[] certHash = hashAlgorithm.ComputeHash(cert.RawData);
            cDigest.AppendChild(owner.CreateElement("DigestValue", XmlDsigNamespaceUrl)).InnerText = Convert.ToBase64String(certHash);
            XmlElement issSer = result.AppendChild(owner.CreateElement("IssuerSerial", XADES_132_NS)) as XmlElement;
            issSer.AppendChild(owner.CreateElement("X509IssuerName", XmlDsigNamespaceUrl)).InnerText = cert.Issuer;
            // The serial number comes from the signerCertificate field, so ApplyXAdESBES must set
            // that field before this runs. The hex string is upper-cased and parsed in base 16, so
            // the element gets that number's ToString form rather than the hex text.
            ScottGarland.BigInteger serNo = new ScottGarland.BigInteger(signerCertificate.SerialNumber.ToUpper(), 16);
            issSer.AppendChild(owner.CreateElement("X509SerialNumber", XmlDsigNamespaceUrl)).InnerText = serNo.ToString();

            return result;
        }

        /// <summary>
        /// Create Signed Properties Element
        /// </summary>
        /// <returns>SignedProperties Element</returns>
        private XmlElement PrepareDataObject()
        {
            // The properties live in their own document, so SignedXml's id lookup in the signed
            // document cannot see them; GetIdElement covers that case.
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateElement(XADES_QUALIFYING_PROPERTIES, XADES_132_NS));
            // Target points at Signature.Id, which ApplyXAdESBES sets to this same signatureId.
            document.DocumentElement.SetAttribute(XADES_TARGET, "#" + signatureId);

            signedProperties = document.DocumentElement.AppendChild(document.CreateElement(XADES_SIGNED_PROPERTIES, XADES_132_NS)) as XmlElement;
            // This Id is what the second reference's "#" URI resolves to through GetIdElement.
            signedProperties.SetAttribute("Id", xadesSignedProperties);
            XmlElement signProp = signedProperties.AppendChild(document.CreateElement("SignedSignatureProperties", XADES_132_NS)) as XmlElement;
            // The "O" format on a UTC time gives ISO 8601 text with a trailing Z.
            signProp.AppendChild(document.CreateElement("SigningTime", XADES_132_NS)).InnerText = DateTime.UtcNow.ToString("O");
            signProp.AppendChild(document.CreateElement("SigningCertificate", XADES_132_NS)).AppendChild(CreateCertElement(document, signerCertificate));

            XmlElement dataObjectFormat = signedProperties.AppendChild(document.CreateElement("SignedDataObjectProperties", XADES_132_NS)).AppendChild(document.CreateElement("DataObjectFormat", XADES_132_NS)) as XmlElement;
            // ObjectReference names the first reference, the one covering the document, after
            // ApplyXAdESBES gives it the xadesReference id.
            dataObjectFormat.SetAttribute("ObjectReference", "#" + xadesReference);
            dataObjectFormat.AppendChild(document.CreateElement("MimeType", XADES_132_NS)).InnerText = "text/xml";

            // Returns the QualifyingProperties root, not SignedProperties, so the whole wrapper
            // goes into the Object element.
            return document.DocumentElement;
        }

        /// <summary>
        /// Generate IDs for signature attributes
        /// </summary>
        private void Init()
        {
            Random rand = new Random();
            // Each id is a prefix, a hyphen and a number below 1,000,000,000, padded to at least
            // eight digits. For example, 1234 gives signature-00001234, and a nine-digit number
            // stays nine digits.
            signatureId = string.Format("{0}-{1:D8}", SIGNATURE_ID, rand.Next(0, 1000000000));
            xadesReference = string.Format("{0}-{1:D8}", XADES_REFERENCE, rand.Next(0, 1000000000));
            xadesSignedProperties = string.Format("{0}-{1:D8}", XADES_PROPERTIES_ID, rand.Next(0, 1000000000));
        }

        /// <summary>
        /// Get the XmlElement object with the specified ID.
        /// </summary>
        /// <param name="document">XmlDocument object to look in.</param>
        /// <param name="idValue">ID value of element to look for.</param>
        /// <returns>XmlElement with the requested ID; otherwise, null.</returns>
        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            // The base lookup is tried first and resolves elements inside the signed document.
            XmlElement result = base.GetIdElement(document, idValue);
            if (result != null)
                return result;
            // After ApplyXAdESBES, the cached element answers its own id without searching.
            if ((signedProperties != null) && idValue.Equals(xadesSignedProperties))
                return signedProperties;
            // With no cached element, as when a loaded signature is checked, the children of the
            // first node of each DataObject's Data are searched for a QualifyingProperties element
            // in the XAdES namespace that contains SignedProperties with a matching Id.
            foreach (object obj in Signature.ObjectList)
            {
                if (obj is DataObject)
                {
                    DataObject dataObject = obj as DataObject;
                    foreach (object cont in dataObject.Data[0].ChildNodes)
                    {
                        if (cont is XmlElement)
                        {
                            XmlElement content = cont as XmlElement;
                            if (content.LocalName.Equals(XADES_QUALIFYING_PROPERTIES) && content.NamespaceURI.Equals(XADES_132_NS))
                            {
                                foreach (object obj2 in content.ChildNodes)
                                {
                                    if (obj2 is XmlElement)
                                    {
                                        XmlElement el = obj2 as XmlElement;
                                        if (el.LocalName.Equals(XADES_SIGNED_PROPERTIES) && el.NamespaceURI.Equals(XADES_132_NS) && el.HasAttribute("Id") && string.Equals(el.Attributes["Id"].InnerText, idValue))
                                        {
                                            // A match is cached together with its id, so later
                                            // lookups return at the earlier check.
                                            signedProperties = el;
                                            xadesSignedProperties = idValue;
                                            return signedProperties;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Null when neither the base lookup nor the Object search finds the id.
            return null;
        }

        /// <summary>
        /// Apply XAdES-BES signature to file
        /// <remarks>
        /// NOTICE: This class doesn't supports XAdES-T, XAdES-C and other enhanced XAdES forms!
        /// </remarks>
        /// </summary>
        internal void ApplyXAdESBES(X509Certificate2 signerCertificate)
        {
            // Must come first, because PrepareDataObject calls CreateCertElement, which reads this
            // field.
            this.signerCertificate = signerCertificate;
            // Signature.Id must match the Target attribute written by PrepareDataObject. The next
            // line needs at least one reference already added, since it gives References[0] the id
            // that DataObjectFormat points at.
            Signature.Id = signatureId;
            (Signature.SignedInfo.References[0] as Reference).Id = xadesReference;
            // SelectNodes(".") on the QualifyingProperties root yields a node list holding only
            // that element, which becomes the Object content.
            xadesDataObject = new DataObject
            {
                Data = PrepareDataObject().SelectNodes(".")
            };
            AddObject(xadesDataObject);
            // The second reference is typed as SignedProperties, points at the properties by their
            // Id and uses the same digest as the document reference.
            Reference qualProp = new Reference
            {
                Uri = "#" + xadesSignedProperties,
                Type = SIGNED_PROPERTIES_TYPE,
                DigestMethod = XmlCrypto.SignatureAlgorithmUris[signatureAlgorithm].DigestMethod
            };
            // Exclusive canonicalization digests the properties without depending on namespace
            // declarations from the document they are placed in.
            qualProp.AddTransform(new XmlDsigExcC14NTransform());
            AddReference(qualProp);
        } 
    }
}
