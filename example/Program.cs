/*
 * Drives the signing control from the command line in the order a host would use it. Registration
 * and unregistration run first and need no safety check, while every other command first asks the
 * control, through IObjectSafety, whether it is safe for untrusted callers and data. The CLSID key
 * path comes from the GuidAttribute on ActiveXSigner, so it follows whatever GUID the class
 * declares. Listing writes the certificate list as returned; signing selects a certificate, sets
 * the hash name, signs the file's text and writes the signed XML. Exit codes are 0 on success, 1
 * when the safety check or the selection fails, and 2 for unrecognised arguments.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Selvadex.ActiveX.Example
{
    /// <summary>
    /// Example host: does what regasm, the browser and the web page do with the control, from the
    /// command line.
    ///   register | unregister
    ///   list
    ///   sign &lt;thumbprint or -&gt; &lt;sha1|sha256|sha384|sha512&gt; &lt;file.xml&gt; [xades]
    /// </summary>
    internal static class Program
    {
        private const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
        private const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;

        private static int Main(string[] args)
        {
            // The CLSID\{...} form is the key relative to HKEY_CLASSES_ROOT; RegisterClass and
            // UnregisterClass are handed it with the hive name in front, as regasm passes it.
            string clsid = @"CLSID\{" + ((GuidAttribute)Attribute.GetCustomAttribute(typeof(ActiveXSigner), typeof(GuidAttribute))).Value + "}";
            if (args.Length == 1 && args[0] == "register")
            {
                // As regasm does before it calls the class's registration function
                Registry.ClassesRoot.CreateSubKey(clsid + @"\InprocServer32").Close();
                ActiveXSigner.RegisterClass(@"HKEY_CLASSES_ROOT\" + clsid);
                return 0;
            }
            if (args.Length == 1 && args[0] == "unregister")
            {
                ActiveXSigner.UnregisterClass(@"HKEY_CLASSES_ROOT\" + clsid);
                return 0;
            }

            // As the browser does before a page may script the control
            ActiveXSigner signer = new ActiveXSigner();
            Guid iid = new Guid("00020400-0000-0000-C000-000000000046"); // IID_IDispatch
            int supported, enabled;
            const int safe = INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA;
            // A nonzero HRESULT stops here, and so does a missing bit in either flag; for example,
            // enabled = 1 fails because 1 & 3 = 1, not 3.
            if (signer.GetInterfaceSafetyOptions(ref iid, out supported, out enabled) != 0 || (enabled & safe) != safe)
            {
                Console.Error.WriteLine("The control is not safe for untrusted callers and data.");
                return 1;
            }
            if (args.Length == 1 && args[0] == "list")
            {
                Console.Write(signer.GetCertificatesList());
                return 0;
            }
            if ((args.Length == 4 || args.Length == 5) && args[0] == "sign")
            {
                // A thumbprint argument of - opens the certificate dialog instead of matching a
                // thumbprint.
                bool selected = (args[1] == "-") ? signer.SelectCertificate() : signer.SelectCertificateByThumbprint(args[1]);
                if (!selected)
                {
                    Console.Error.WriteLine("No certificate selected.");
                    return 1;
                }
                signer.SigningAlgorithm = args[2];
                // Any fifth argument other than xades gives a plain signature.
                signer.Sign(File.ReadAllText(args[3]), args.Length == 5 && args[4] == "xades");
                Console.Write(signer.SignedXml);
                return 0;
            }
            Console.Error.WriteLine("usage: register | unregister | list | sign <thumbprint or -> <sha1|sha256|sha384|sha512> <file.xml> [xades]");
            return 2;
        }
    }
}
