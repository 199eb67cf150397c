// Stand-in for the Windows certificate dialog (X509Certificate2UI), which Mono has but does not
// implement. It does what a person at the dialog does who accepts the highlighted entry: it hands
// back the first certificate offered. Compiled only where the build does not run on Windows.
namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection selected = new X509Certificate2Collection();
            if (certificates.Count > 0)
                selected.Add(certificates[0]);
            return selected;
        }
    }
}
