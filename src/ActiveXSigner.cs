/*
 * A COM-visible ActiveX object lets a host page pick a certificate from the current user's
 * personal store and sign an XML string with it. A host first selects a certificate, either
 * through the Windows picker dialog or by thumbprint, can optionally set SigningAlgorithm, then
 * calls Sign and reads SignedXml. Three fields carry state between these calls: the selected
 * certificate, the algorithm and the last signed document. The COM register and unregister
 * functions add or remove the Control key and CodeBase value, and the IObjectSafety methods report
 * a fixed set of safety options.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Xml;


namespace Selvadex.ActiveX
{
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    [System.Runtime.InteropServices.ProgId("Selvadex.ActiveXSigner")]
    [System.Runtime.InteropServices.GuidAttribute("9F848ED6-9BFB-4F75-8DB9-07DBE6711228")]
    public class ActiveXSigner : IObjectSafety
    {
        /// <summary>
        /// Holds the result of the last Sign call; it is null before any call or when Sign throws
        /// after resetting it, which makes SignedXml return an empty string.
        /// </summary>
        private XmlDocument signedDocument;
        /// <summary>
        /// Stays SHA1 until the host assigns SigningAlgorithm.
        /// </summary>
        private SignatureAlgorithm signingAlgorithm = SignatureAlgorithm.SHA1;
        /// <summary>
        /// Only the two select methods assign this, and only on a match, so a failed later
        /// selection keeps the earlier certificate.
        /// </summary>
        X509Certificate2 selectedCertificate = null; 
        
        public ActiveXSigner()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // AssemblyResolve belongs to the shared AppDomain, so removing the handler before
            // adding it keeps a single subscription however many instances are created.
            currentDomain.AssemblyResolve -=
                new ResolveEventHandler(currentDomain_AssemblyResolve);
            currentDomain.AssemblyResolve +=
                new ResolveEventHandler(currentDomain_AssemblyResolve);
        }

        /// <summary>
        /// Every failed assembly lookup in the domain gets this assembly back, whatever name was
        /// requested.
        /// </summary>
        private static System.Reflection.Assembly currentDomain_AssemblyResolve(Object sender,
    ResolveEventArgs args)
        {
            return System.Reflection.Assembly.GetExecutingAssembly();
        }

        [ComVisible(true)]
        public Boolean IsCertificateSelected
        {
            get
            {
                return (selectedCertificate != null);
            }
        }

        [ComVisible(true)]
        public string SignedXml
        {
            get
            {
                return (signedDocument == null) ? String.Empty : signedDocument.OuterXml;
            }
        }

        [ComVisible(true)]
        public string SigningAlgorithm
        {
            set
            {
                // Upper-casing lets "sha1" map to SHA1; a null value throws before parsing, and an
                // unknown name makes Enum.Parse throw, leaving the previous algorithm in place.
                this.signingAlgorithm = (SignatureAlgorithm) Enum.Parse(typeof(SignatureAlgorithm), value.ToUpper());
            }
            get
            {
                // Lower-cases the enum name, for example SHA1 becomes "sha1", which the setter
                // accepts back.
                return this.signingAlgorithm.ToString().ToLower();
            }
        }

        [ComVisible(true)]
        public Boolean SelectCertificate()
        {
            X509Store store = null;
            try
            {
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);

                X509Certificate2Collection certificateCollection = new X509Certificate2Collection();

                // Only certificates with a private key whose validity window includes the current
                // time, bounds inclusive, are offered.
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    // Personal Digitial Cert && Date is valid && Has Private Key
                    if (cert.HasPrivateKey && cert.NotBefore <= DateTime.Now && cert.NotAfter >= DateTime.Now) certificateCollection.Add(cert);
                }

                // If the user cancels, the collection is empty, so the method returns false and
                // keeps any earlier certificate.
                X509Certificate2Collection collection = X509Certificate2UI.SelectFromCollection(certificateCollection, null, null, X509SelectionFlag.SingleSelection);

                if (collection.Count > 0) this.selectedCertificate = collection[0];

                return (collection.Count > 0);
            }
            finally
            {
                if (store != null){
                    // Errors from Close are swallowed so they cannot replace the return value or
                    // an exception already in flight.
                    try { store.Close(); }catch{}
                }
                    
            }
        }

        [ComVisible(true)]
        public Boolean SelectCertificateByThumbprint(string thumbPrint)
        {
            X509Store store = null;
            try
            {
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);

                X509Certificate2Collection certificateCollection = new X509Certificate2Collection();

                foreach (X509Certificate2 cert in store.Certificates)
                {
                    if (cert.HasPrivateKey && cert.NotBefore <= DateTime.Now && cert.NotAfter >= DateTime.Now) certificateCollection.Add(cert);
                }

                // The thumbprint is searched only among the already filtered certificates, and
                // passing true also keeps only certificates that Find judges valid.
                X509Certificate2Collection collection = certificateCollection.Find(X509FindType.FindByThumbprint, thumbPrint, true);

                if (collection.Count > 0) this.selectedCertificate = collection[0];

                return (collection.Count > 0);
            }
            finally
            {
                if (store != null)
                {
                    try { store.Close(); }
                    catch { }
                }

            }
        }
        //obtiene la lista de certificados validos separados por tabs.
        //formato resultado subject\tissuer\tThumbprint
        [ComVisible(true)]
        public string GetCertificatesList()
        {
            StringBuilder str = new StringBuilder();
            X509Store store = null;
            try
            {
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection certificateCollection = new X509Certificate2Collection();
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    // Each matching certificate adds one line of subject, issuer and thumbprint
                    // separated by tabs; the result is empty when none match.
                    if (cert.HasPrivateKey && cert.NotBefore <= DateTime.Now && cert.NotAfter >= DateTime.Now) str.AppendLine(string.Format("{0}\t{1}\t{2}", cert.Subject, cert.Issuer, cert.Thumbprint));
                }
                return str.ToString();
            }
            finally
            {
                if (store != null)
                {
                    try { store.Close(); }
                    catch { }
                }

            }
        }

        [ComVisible(true)]
        public Boolean Sign(string xml, Boolean xAdES)
        {
            // Nullify signed doc
            this.signedDocument = null;

            // Create instance of XmlCrypto
            XmlCrypto xmlCrypto = new XmlCrypto();

            // Create and/or decode xml document
            XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
            // PreserveWhitespace keeps the text exactly as given, so the signed content matches
            // the input; malformed XML throws here with signedDocument already null.
            doc.LoadXml(xml);

            // Sign it
            xmlCrypto.Sign(doc, this.signingAlgorithm, this.selectedCertificate, xAdES);

            // Assign signed document
            this.signedDocument = doc;

            // This is reached only when loading and signing did not throw, so errors reach the
            // caller as exceptions rather than as false.
            return true;
        }

        [ComRegisterFunction] 
        public static void RegisterClass(string key) 
        { 
            // Strip off HKEY_CLASSES_ROOT\ from the passed key as I don't need it 
            StringBuilder cls = new StringBuilder(key); 
            // For example, "HKEY_CLASSES_ROOT\CLSID\{guid}" becomes "CLSID\{guid}", which is
            // relative to Registry.ClassesRoot.
            cls.Replace(@"HKEY_CLASSES_ROOT\", ""); 
 
            // Open the CLSID\{guid} key for write access 
            Microsoft.Win32.RegistryKey clsKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(cls.ToString(), true); 
 
            // And create the 'Control' key - this allows it to show up in 
            // the ActiveX control container 
            Microsoft.Win32.RegistryKey ctrl = clsKey.CreateSubKey("Control"); 
            // The Control subkey is created empty; its presence is all that matters.
            ctrl.Close(); 
 
            // Next create the CodeBase entry - needed if not string named and GACced. 
            Microsoft.Win32.RegistryKey inprocSvr32 = clsKey.OpenSubKey("InprocServer32", true); 
            // Records where the assembly file sits, so COM can load it from that path.
            inprocSvr32.SetValue("CodeBase", System.Reflection.Assembly.GetExecutingAssembly().CodeBase); 
            inprocSvr32.Close(); 
 
            // Finally close the main key 
            clsKey.Close(); 
        } 
         
        [ComUnregisterFunction] 
        public static void UnregisterClass(string key) 
        { 
            // Again, strip off HKEY_CLASSES_ROOT\ 
            StringBuilder cls = new StringBuilder(key); 
            // Gives the same relative CLSID path that RegisterClass opened.
            cls.Replace(@"HKEY_CLASSES_ROOT\", ""); 
 
            // Open HKCR\CLSID\{guid} for write access 
            Microsoft.Win32.RegistryKey clsKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(cls.ToString(), true); 
 
            // Delete the 'Control' key, but don't throw an exception if it does not exist 
            clsKey.DeleteSubKey("Control", false); 
 
            // Next open up InprocServer32 
            Microsoft.Win32.RegistryKey inprocSvr32 = clsKey.OpenSubKey("InprocServer32", true); 
 
            // And delete the CodeBase value, again not throwing if missing 
            inprocSvr32.DeleteValue("CodeBase", false); 
            // The value and subkey were deleted with throw-on-missing turned off, so unregistering
            // twice does not fail at these steps.
            inprocSvr32.Close(); 
 
            // Finally close the main key 
            clsKey.Close(); 
        } 

        #region IObjectSafety implementations
        const int S_OK = 0;

        /// <summary>
        /// Both the untrusted-data and untrusted-caller flags are reported to the container.
        /// </summary>
        ObjectSafetyOptions m_options = ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_DATA | ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_CALLER;

        public long GetInterfaceSafetyOptions(ref Guid iid, out Int32 pdwSupportedOptions, out Int32 pdwEnabledOptions)
        {
            // The same mask is returned as supported and as enabled, for any interface id.
            pdwSupportedOptions = (int)m_options;
            pdwEnabledOptions = (int)m_options;
            return S_OK;
        }

        public long SetInterfaceSafetyOptions(ref Guid iid, Int32 dwOptionSetMask, Int32 dwEnabledOptions)
        {
            // Returns S_OK without changing m_options, so the options reported later stay fixed.
            return S_OK;
        }
        #endregion
    }
}
