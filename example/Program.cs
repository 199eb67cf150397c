using System;
using System.IO;
using Selvadex.ActiveX;

namespace Selvadex.ActiveX.Example
{
    /// <summary>
    /// Example host: does what the web page does with the control, from the command line.
    ///   list
    ///   sign &lt;thumbprint or -&gt; &lt;sha1|sha256|sha384|sha512&gt; &lt;file.xml&gt; [xades]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            ActiveXSigner signer = new ActiveXSigner();
            if (args.Length == 1 && args[0] == "list")
            {
                Console.Write(signer.GetCertificatesList());
                return 0;
            }
            if ((args.Length == 4 || args.Length == 5) && args[0] == "sign")
            {
                bool selected = (args[1] == "-") ? signer.SelectCertificate() : signer.SelectCertificateByThumbprint(args[1]);
                if (!selected)
                {
                    Console.Error.WriteLine("No certificate selected.");
                    return 1;
                }
                signer.SigningAlgorithm = args[2];
                signer.Sign(File.ReadAllText(args[3]), args.Length == 5 && args[4] == "xades");
                Console.Write(signer.SignedXml);
                return 0;
            }
            Console.Error.WriteLine("usage: list | sign <thumbprint or -> <sha1|sha256|sha384|sha512> <file.xml> [xades]");
            return 2;
        }
    }
}
