using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Selvadex.ActiveX.Tests
{
    /// <summary>
    /// Gives the test process a certificate store of its own, under a new XDG_CONFIG_HOME, holding
    /// the test certificates as a user would import them (made once with openssl):
    /// signer.pfx, valid over a long span, with private key, its root trusted;
    /// expired.pfx, valid in 2000 only, with private key; nokey.cer, without private key.
    /// </summary>
    public sealed class StoreFixture : IDisposable
    {
        private const string Password = "test";

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "activexsigner-" + Guid.NewGuid().ToString("N"));
        public readonly X509Certificate2 Signer;
        public readonly X509Certificate2 Expired;
        public readonly X509Certificate2 NoKey;

        public StoreFixture()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            Signer = Load("signer.pfx");
            Expired = Load("expired.pfx");
            NoKey = Load("nokey.cer");
            Run("certmgr", "-add -c -p " + Password + " My " + TestFile("signer.pfx"));
            Run("certmgr", "-add -c -p " + Password + " My " + TestFile("expired.pfx"));
            Run("certmgr", "-add -c My " + TestFile("nokey.cer"));
            string rootPem = Path.Combine(Folder, "root.pem");
            File.WriteAllText(rootPem, "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(Signer.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
            Run("cert-sync", "--user " + rootPem);
        }

        private static string TestFile(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        private static X509Certificate2 Load(string name)
        {
            return new X509Certificate2(TestFile(name), Password);
        }

        private static void Run(string program, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(program + " " + arguments + " exited with " + process.ExitCode);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
