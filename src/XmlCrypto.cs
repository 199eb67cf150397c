/*
 * Signs an XmlDocument with an X509 certificate's RSA key as an enveloped XMLDSig signature, and
 * can add XAdES-BES properties through XAdESBES. The static constructor first registers the
 * classes named in KnownSignatures in CryptoConfig's private name table by reflection, so
 * SignedXml can resolve those signature-method URIs. SignatureAlgorithmUris maps each
 * SignatureAlgorithm to its digest and signature-method URIs and is shared with XAdESBES. The file
 * also declares the COM IObjectSafety interface and its option flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;


namespace Selvadex.ActiveX
{
    /// <summary>
    /// Signature algorithm type
    /// </summary>
    internal enum SignatureAlgorithm
    {
        SHA1,
        SHA256,
        SHA384,
        SHA512
    }

    /// <summary>
    /// XmlCrypto class is used for signing supplied XML document.<br />
    /// This class signs supplied XML document.
    /// </summary>
    [SecuritySafeCritical]
    internal class XmlCrypto
    {
        /// <summary>
        /// Set only after the reflection registration finishes; it stays false when the table field
        /// is absent.
        /// </summary>
        private static bool _initDone = false;

        /// <summary>
        /// Maps each signature-method URI to a description class name in this namespace. The
        /// 2000/09 and xmldsig-more forms map to the same class, and InitCrypto turns the names
        /// into assembly-qualified type names.
        /// </summary>
        private static readonly Dictionary<string, string> KnownSignatures = new Dictionary<string, string>()
        { 
            // RFC-4051
            { "http://www.w3.org/2000/09/xmldsig#rsa-sha256", "RSAPKCS1SHA256SignatureDescription" },
            { "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", "RSAPKCS1SHA256SignatureDescription" },
            { "http://www.w3.org/2000/09/xmldsig#rsa-sha384", "RSAPKCS1SHA384SignatureDescription" },
            { "http://www.w3.org/2001/04/xmldsig-more#rsa-sha384", "RSAPKCS1SHA384SignatureDescription" },
            { "http://www.w3.org/2000/09/xmldsig#rsa-sha512", "RSAPKCS1SHA512SignatureDescription" },
            { "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512", "RSAPKCS1SHA512SignatureDescription" }
        };

        /// <summary>
        /// The capacity of 4 matches the four enum members; looking up any other value throws
        /// KeyNotFoundException.
        /// </summary>
        internal static readonly Dictionary<SignatureAlgorithm, SignatureAlgorithmUri> SignatureAlgorithmUris = new Dictionary<SignatureAlgorithm, SignatureAlgorithmUri>(4)
        {
            { SignatureAlgorithm.SHA1, new SignatureAlgorithmUri() { DigestMethod = "http://www.w3.org/2000/09/xmldsig#sha1", SignatureMethod="http://www.w3.org/2000/09/xmldsig#rsa-sha1" } },
            { SignatureAlgorithm.SHA256, new SignatureAlgorithmUri() { DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256", SignatureMethod="http://www.w3.org/2001/04/xmldsig-more#rsa-sha256" } },
            { SignatureAlgorithm.SHA384, new SignatureAlgorithmUri() { DigestMethod = "http://www.w3.org/2001/04/xmldsig-more#sha384", SignatureMethod="http://www.w3.org/2001/04/xmldsig-more#rsa-sha384" } },
            { SignatureAlgorithm.SHA512, new SignatureAlgorithmUri() { DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha512", SignatureMethod="http://www.w3.org/2001/04/xmldsig-more#rsa-sha512" } }
        };

        internal class SignatureAlgorithmUri
        {
            public string DigestMethod { get; set; }
            public string SignatureMethod { get; set; }
        }

        /// <summary>
        /// A static constructor runs once, before the first use of XmlCrypto, so registration
        /// happens before any Sign call.
        /// </summary>
        static XmlCrypto()
        {
            if (!_initDone)
                InitCrypto();
        }

        private static void InitCrypto()
        {
            // Force CryptoConfig to be initialized
            CryptoConfig.CreateFromName("");

            // Get current assembly full name
            string fullName = typeof(XmlCrypto).Assembly.FullName;

            // Add our signature descriptions to global static table
            var machineNameHTInfo = typeof(CryptoConfig).GetField("machineNameHT", BindingFlags.Static | BindingFlags.NonPublic);
            // Mono's CryptoConfig has no such field; it maps these URIs itself, and those mappings
            // take precedence.
            if (machineNameHTInfo == null)
                return;
            // The field may hold a Hashtable; otherwise it is cast to Dictionary<string, string>.
            // Both branches do the same work.
            if (machineNameHTInfo.FieldType == typeof(System.Collections.Hashtable))
            {
                var machineHT = (System.Collections.Hashtable)machineNameHTInfo.GetValue(null);
                // A null table is replaced by a new empty one, which is stored back into the field
                // so the entries added below are kept.
                if (machineHT == null)
                {
                    machineHT = new System.Collections.Hashtable();
                    machineNameHTInfo.SetValue(null, machineHT);
                }
                // A URI that is already mapped is skipped. Each missing one gains a type name such
                // as Selvadex.ActiveX.RSAPKCS1SHA384SignatureDescription, a comma and this
                // assembly's full name.
                foreach (var key in KnownSignatures.Keys)
                    if (!machineHT.ContainsKey(key))
                        machineHT.Add(key, string.Format("Selvadex.ActiveX.{0}, {1}", KnownSignatures[key], fullName));
            }
            else
            {
                var machineHT = (Dictionary<string, string>)machineNameHTInfo.GetValue(null);
                if (machineHT == null)
                {
                    machineHT = new Dictionary<string, string>();
                    machineNameHTInfo.SetValue(null, machineHT);
                }
                foreach (var key in KnownSignatures.Keys)
                    if (!machineHT.ContainsKey(key))
                        machineHT.Add(key, string.Format("Selvadex.ActiveX.{0}, {1}", KnownSignatures[key], fullName));
            }
            // Reached only after registration has run; the early return above leaves the flag
            // false.
            _initDone = true;
        }

        /// <summary>
        /// Sign XMLDocument with X509Certificate2
        /// </summary>
        /// <param name="doc">document to be signed (out)</param>
        /// <param name="signatureAlgorithm">algorithm to be used</param>
        /// <param name="cert">X509 certificate to be used</param>
        /// <param name="applyXAdESBES">whether or not to apply XAdES-BES signature</param>
        internal void Sign(XmlDocument doc, SignatureAlgorithm signatureAlgorithm, X509Certificate2 cert, bool applyXAdESBES)
        {
            // Check that certificate has private key
            if (!cert.HasPrivateKey)
                throw new Exception("Certificate does not have private key");
            // Check that certificate is within its validity period
            if (DateTime.Now < cert.NotBefore || cert.NotAfter < DateTime.Now)
                throw new Exception("Certificate is not valid");

            // Enable whitespaces preservation
            doc.PreserveWhitespace = true;
            // Create signature
            XAdESBES xml = new XAdESBES(doc, signatureAlgorithm);
            // SignedXml signs with this key, and it is the key passed to the description's
            // CreateFormatter.
            xml.SigningKey = cert.PrivateKey;
            // Add reference to the whole XML document
            Reference xmlRef = new Reference("");
            // The digest follows the chosen algorithm; for example, SHA384 gives the
            // xmldsig-more#sha384 URI.
            xmlRef.DigestMethod = SignatureAlgorithmUris[signatureAlgorithm].DigestMethod;
            // The same Reference object is kept, so the transform added after this call still
            // applies. It becomes References[0], which ApplyXAdESBES renames.
            xml.AddReference(xmlRef);
            // Remove original signature
            xmlRef.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            // Build KeyInfo
            KeyInfo keyInfo = new KeyInfo();
            // Puts the signing certificate into KeyInfo so a verifier can take the public key from
            // the signature itself.
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            xml.KeyInfo = keyInfo;
            // This URI must resolve through CryptoConfig to a SignatureDescription; the SHA384 and
            // SHA512 URIs depend on the registration in InitCrypto.
            xml.SignedInfo.SignatureMethod = SignatureAlgorithmUris[signatureAlgorithm].SignatureMethod;

            // Apply XAdES-BES
            if (applyXAdESBES)
                xml.ApplyXAdESBES(cert);
            // Compute signature digest value
            xml.ComputeSignature();
            // Generate XML element with signature
            XmlElement sig = xml.GetXml();
            // Add element into the document
            doc.DocumentElement.AppendChild(doc.ImportNode(sig, true));
        }
    }

    /// <summary>
    /// Bit flags that are combined in the option masks of IObjectSafety.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    internal enum ObjectSafetyOptions
    {
        INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001,
        INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002,
        INTERFACE_USES_DISPEX = 0x00000004,
        INTERFACE_USES_SECURITY_MANAGER = 0x00000008
    }

    /// <remarks>
    /// http://msdn.microsoft.com/en-us/library/aa768358(v=vs.85).aspx
    /// </remarks>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    internal interface IObjectSafety
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as the result instead of turning failures into
        /// exceptions.
        /// </summary>
        [PreserveSig]
        long GetInterfaceSafetyOptions(ref Guid iid, out int pdwSupportedOptions, out int pdwEnabledOptions);
        [PreserveSig]
        long SetInterfaceSafetyOptions(ref Guid iid, int dwOptionSetMask, int dwEnabledOptions);
    }
}
