/*
 * Calls the registration functions and the IObjectSafety method directly, as regasm and the
 * browser would. The registry test works on a throwaway CLSID whose InprocServer32 key it creates
 * first, as regasm does. It deletes that whole tree afterwards even when an assertion fails, and
 * passes false so a missing tree does not throw.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace Selvadex.ActiveX.Tests
{
    /// <summary>
    /// What the host, not the page, calls: regasm's registration functions and the browser's
    /// IObjectSafety question.
    /// </summary>
    public class ComHostTests
    {
        [Fact]
        public void RegisterAddsControlAndCodeBaseAndUnregisterRemovesThem()
        {
            // A fresh GUID keeps the test away from the real control's registration.
            string clsid = @"CLSID\{" + Guid.NewGuid().ToString().ToUpper() + "}";
            Registry.ClassesRoot.CreateSubKey(clsid + @"\InprocServer32").Close();
            try
            {
                ActiveXSigner.RegisterClass(@"HKEY_CLASSES_ROOT\" + clsid);
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(clsid))
                {
                    Assert.NotNull(key.OpenSubKey("Control"));
                    Assert.Equal(typeof(ActiveXSigner).Assembly.CodeBase, key.OpenSubKey("InprocServer32").GetValue("CodeBase"));
                }

                ActiveXSigner.UnregisterClass(@"HKEY_CLASSES_ROOT\" + clsid);
                // After unregistering, the CLSID and InprocServer32 keys still exist, since the
                // assertions open them; only the Control subkey and the CodeBase value are gone.
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(clsid))
                {
                    Assert.Null(key.OpenSubKey("Control"));
                    Assert.Null(key.OpenSubKey("InprocServer32").GetValue("CodeBase"));
                }
            }
            finally
            {
                Registry.ClassesRoot.DeleteSubKeyTree(clsid, false);
            }
        }

        [Fact]
        public void SafeForUntrustedCallersAndData()
        {
            Guid iid = new Guid("00020400-0000-0000-C000-000000000046"); // IID_IDispatch
            int supported, enabled;
            const int safe = 0x1 | 0x2; // INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA

            Assert.Equal(0, new ActiveXSigner().GetInterfaceSafetyOptions(ref iid, out supported, out enabled));

            // Masking with the two bits ignores any other options the control reports in either
            // flag.
            Assert.Equal(safe, supported & safe);
            Assert.Equal(safe, enabled & safe);
        }
    }
}
